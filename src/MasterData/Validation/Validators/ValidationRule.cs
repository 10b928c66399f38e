using QUADATO.Harness.Core.Library;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators
{
    /// <summary>
    /// A validation function.
    /// </summary>
    public delegate bool ValidationRule(GenericPart part);
}
