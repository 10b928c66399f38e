using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.MasterData.Mapping;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    /// <summary>
    /// Mapping ov values from a SQL result set - encapsulated in <see cref="MasterDataProcessorDict"/> - to a valid
    /// QUADATO <see cref="GenericPart"/>.
    /// </summary>
    public interface IMapping
    {
        /// <summary>
        /// Maps from a <see cref="MasterDataProcessorDict"/> to a <see cref="GenericPart"/>.
        /// </summary>
        /// <param name="dataDict">The data dictionary.</param>
        /// <param name="part">The part.</param>
        /// <returns><c>True</c> if successful, <c>false</c> otherwise.</returns>
        bool Map(MasterDataProcessorDict dataDict, GenericPart part);

        /// <summary>
        /// Maps from a <see cref="GenericPart"/> to a <see cref="MasterDataProcessorDict"/>.
        /// </summary>
        /// <param name="part">The part.</param>
        /// <param name="dataDict">The data dictionary.</param>
        /// <returns><c>True</c> if successful, <c>false</c> otherwise.</returns>
        bool RevMap(GenericPart part, MasterDataProcessorDict dataDict);
    }
}
