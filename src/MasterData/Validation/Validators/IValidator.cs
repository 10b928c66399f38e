using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using System;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.MasterData.Mapping;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators
{
    /// <summary>
    /// Interface for general part validation.
    /// Distinguish it from <see cref="IMapping"/> used while mapping <see cref="MasterDataProcessorDict"/>.
    /// </summary>
    public interface IValidator
    {
        /// <summary>
        /// Validates the specified part physically.
        /// </summary>
        /// <param name="part">The part.</param>
        /// <returns>
        /// Null if the validation is successfull.
        /// Otherwise <see cref="FLEX_PROPERTY"/> and corresponding issue.
        /// </returns>
        Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part);
    }
}
