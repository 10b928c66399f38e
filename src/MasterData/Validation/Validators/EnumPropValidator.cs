/*
 * Checks that a property holding a value of enum type T stores a whole number that T can
 * represent, after the base property checks pass. Flags enums accept any mix of their defined
 * bits, and other enums must pass Enum<T>.IsDefined. Empty values are accepted, and any failure
 * marks the part as not updatable.
 */
using System;
using System.Linq;
using System.Reflection;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.MathLib.Extensions;
using QUADATO.Harness.Common.Utils;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    /// <summary> This class is responsible for validating fields of type Enum </summary>
    public class EnumPropValidator<T> : PropertyValidator {
        public EnumPropValidator(FLEX_PROPERTY property) : base(property) { }

        public override Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            var result = base.Validate(part);
            if(result != null) return result;

            var property = part.Properties[_property];
            var valueHolder = property.ValueHolder;

            if(!valueHolder.IsStrValEmpty()) {
                double epsilon = property.GetEpsilon();

                // A fractional number fails first, because the later tests work on the truncated
                // int.
                if(!valueHolder.NumVal.EqualsWithEps(((int) valueHolder.NumVal), epsilon)) {
                    result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongEnumFormat);
                } else if (typeof(T).GetCustomAttributes<FlagsAttribute>().Any()) {
                    // Every value of T is ORed into one mask, and (int)(object) unboxes each
                    // value, so T's underlying type must be int. With values 1, 2 and 4 the mask
                    // is 7: 5 passes, while 9 has bit 8 outside the mask and fails.
                    var combinedValues = Enum<T>.GetValues().Aggregate(0, (current, data) => current | ((int)(object)data));

                    if (((int) valueHolder.NumVal & ~combinedValues) != 0)
                        result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongEnumFormat);
                } else if (!Enum<T>.IsDefined((int) valueHolder.NumVal)) {
                    result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongEnumFormat);
                }
            }

            if (result != null) part.ValidationState = PartValidationState.CanNotUpdate;
            return result;
        }
    }
}
