/*
 * Rejects a Date property whose text is non-empty but whose date value is DateTime.MinValue, after
 * the base property checks pass.
 */
using System;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    ///<summary>Provides validation for Date properties.</summary>
    public class DatePropValidator : PropertyValidator {
        public DatePropValidator(FLEX_PROPERTY property) : base(property) { }

        public override Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            var result = base.Validate(part);
            if(result != null) return result;

            var valueHolder = part.Properties[_property].ValueHolder;

            // MinValue is taken as the sign that the text gave no usable date; empty text
            // short-circuits the test and is allowed.
            if(!valueHolder.IsStrValEmpty() && valueHolder.DateTime == System.DateTime.MinValue) {
                part.ValidationState = PartValidationState.CanNotUpdate;
                result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongDateFormat);
            }

            return result;
        }
    }
}
