/*
 * Enforces configurable limits on a numeric property after the base property checks: an expected
 * unit class, an allowed range and a sign rule. Each setting is a plain property set where the
 * validator is built, and a setting left unset skips its check. Only the first failing check is
 * reported, any failure marks the part as not updatable, and subclasses call this first before
 * adding format tests.
 */
using System;
using QUADATO.Harness.Common;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {

    ///<summary>Provides validation for all numeric property values.</summary>
    public class NumericPropValidator : PropertyValidator {
        /// <summary>
        /// The constructor sets All, which none of the branches below tests, so by default no sign
        /// limit applies.
        /// </summary>
        public AllowedNumbers AllowedNumbers { get; set; }
        public UNIT_CLASS? UnitClass { get; set; }
        public Range<double>? Range { get; set; }
        /// <summary>
        /// When true, NumVal_Lower is held to the same range and sign rules as NumVal; null counts
        /// as false.
        /// </summary>
        public bool? IsRangeProperty { get; set; }

        public NumericPropValidator(FLEX_PROPERTY property) : base(property) {
            AllowedNumbers = AllowedNumbers.All;
        }

        public override Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            var result = base.Validate(part);
            if(result != null) return result;

            var property = part.Properties[_property];
            var valueHolder = property.ValueHolder;
            
            // Empty text means no value, so every limit is skipped.
            if(!valueHolder.IsStrValEmpty()) {
                bool isRangeProperty = IsRangeProperty.HasValue && IsRangeProperty.Value;

                // The configured unit class must equal the property definition's unit class, and
                // the value's unit must be one of that class's units in the shared
                // UnitClassHolder.
                if(UnitClass != null &&
                    (UnitClass != property.PropDef.Unit_Class ||
                    !Singleton<UnitClassHolder>.Instance.Classes[UnitClass.Value].Units.ContainsKey(valueHolder.UNIT))) {
                    result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongUnit);
                } else if(Range.HasValue &&
                    (!Range.Value.ContainsValue(valueHolder.NumVal) || (isRangeProperty && !Range.Value.ContainsValue(valueHolder.NumVal_Lower)))) {
                    // This is reached only when the unit check passed; for a range property, both
                    // NumVal and NumVal_Lower must lie inside Range.
                    result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.ValueOutOfRange);
                } else if(AllowedNumbers == AllowedNumbers.PositiveWithZero) {
                    // PositiveWithZero allows zero and above: 0 passes and -0.5 fails.
                    if(valueHolder.NumVal < 0 || (isRangeProperty && valueHolder.NumVal_Lower < 0)) {
                        result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.PositiveZeroValueRequired);
                    }
                } else if(AllowedNumbers == AllowedNumbers.Positive) {
                    // Positive excludes zero, so 0 fails here although it passes PositiveWithZero.
                    if(valueHolder.NumVal <= 0 || (isRangeProperty && valueHolder.NumVal_Lower <= 0)) {
                        result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.PositiveValueRequired);
                    }
                } else if(AllowedNumbers == AllowedNumbers.NegativeWithZero) {
                    if(valueHolder.NumVal > 0 || (isRangeProperty && valueHolder.NumVal_Lower > 0)) {
                        result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.NegativeZeroValueRequired);
                    }
                } else if(AllowedNumbers == AllowedNumbers.Negative) {
                    // Negative likewise excludes zero, which NegativeWithZero allows.
                    if(valueHolder.NumVal >= 0 || (isRangeProperty && valueHolder.NumVal_Lower >= 0)) {
                        result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.NegativeValueRequired);
                    }
                }
            }

            if (result != null) part.ValidationState = PartValidationState.CanNotUpdate;
            return result;
        }
    }
}
