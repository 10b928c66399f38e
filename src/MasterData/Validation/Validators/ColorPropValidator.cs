/*
 * Accepts a Color property only when its number is whole within the property's epsilon, and only
 * after the base property checks pass; empty values are accepted.
 */
using System;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.MathLib.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    ///<summary>Provides validation for Color properties.</summary>
    public class ColorPropValidator : PropertyValidator {

        public ColorPropValidator(FLEX_PROPERTY property) : base(property) { }

        public override Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            var result = base.Validate(part);
            if(result != null) return result;

            var property = part.Properties[_property];
            var valueHolder = property.ValueHolder;
            double epsilon = property.GetEpsilon();

            // The number is compared with its int truncation using the property's epsilon, so
            // 255.0 passes and 12.5 fails with WrongColorFormat; empty text skips the test.
            if(!valueHolder.IsStrValEmpty() && !valueHolder.NumVal.EqualsWithEps(((int) valueHolder.NumVal), epsilon)) {
                part.ValidationState = PartValidationState.CanNotUpdate;
                result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongColorFormat);
            }

            return result;
        }
    }
}
