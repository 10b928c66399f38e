/*
 * Lists the reasons a validation can fail, returned together with the offending property by
 * IValidator.Validate.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators
{
    /// <summary>
    /// An enumeration of validation failures.
    /// </summary>
    public enum FailureReason
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no named reason.
        /// </summary>
        PropertyNotFound = 1,
        EmptyRequiredProperty,
        ValidationRuleFailed,
        WrongDateFormat,
        WrongBooleanFormat,
        WrongEnumFormat,
        WrongUnit,
        ValueOutOfRange,
        PositiveZeroValueRequired,
        PositiveValueRequired,
        NegativeZeroValueRequired,
        NegativeValueRequired,
        WrongIntegerFormat,
        WrongStringFormat,
        WrongCategory,
        InvalidProperty,
        WrongColorFormat,
        ComplexValidationFailed
    }
}
