/*
 * Accepts a Boolean property only when its number is 0 or 1, and only after the base property
 * checks pass; an empty value is accepted.
 */
using System;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using Pvs = QUADATO.Harness.Core.LibEntities.Enums.PartValidationState;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    ///<summary>Provides validation for Boolean properties.</summary>
    public class BooleanPropValidator : PropertyValidator {
        public BooleanPropValidator(FLEX_PROPERTY property) : base(property) { }

        public override Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
           var result = base.Validate(part);
            if(result != null) return result;

            var property = part.Properties[_property];
            var valueHolder = property.ValueHolder;

            // Empty text means no value was given, so the numeric test is skipped and null is
            // returned.
            if(valueHolder.IsStrValEmpty()) return result;

            // The number is cast to byte before the comparison, so 1.0 and 0.0 pass while 2 fails
            // with WrongBooleanFormat.
            if((byte) valueHolder.NumVal != 1 &&
                (byte) valueHolder.NumVal != 0) {
                part.ValidationState = Pvs.CanNotUpdate;
                result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongBooleanFormat);
            }

            return result;
        }
    }
}
