/*
 * Extends the surface protection rules with numeric checks for wrap tape dimensions, appending
 * them to the inherited rule list in the constructor.
 */
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation {
    /// <summary> Provides validation for wrap tape parts. </summary>
    public class WrapTapeValidation : SurfProtectionValidation {
        public WrapTapeValidation() {
            // Width and dimension A may be zero but not negative, and they must use a unit of the
            // micrometer class; an empty value passes.
            _validationRules.Add(new NumericPropValidator(Core.Props.FLEX_PROPERTY.PROP_CABLECOVER_WIDTH) {
                AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = Common.UNIT_CLASS.Micrometer
            });

            _validationRules.Add(new NumericPropValidator(Core.Props.FLEX_PROPERTY.PROP_CABLECOVER_DIMENSION_A) {
                AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = Common.UNIT_CLASS.Micrometer
            });

            // Overlap is required, so an empty value fails in the base check with
            // EmptyRequiredProperty, and a value of 0 fails with PositiveValueRequired.
            _validationRules.Add(new NumericPropValidator(Core.Props.FLEX_PROPERTY.PROP_CABLECOVER_OVERLAP) {
                NotEmpty = true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = Common.UNIT_CLASS.Micrometer
            });
        }
    }
}
