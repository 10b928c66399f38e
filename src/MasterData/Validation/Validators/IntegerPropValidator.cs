/*
 * Adds a whole-number test on top of the numeric checks. The base runs the shared property checks
 * and the unit, range and sign limits, and only when all of these pass is the value tested for a
 * fractional part.
 */
using System;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.MathLib.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    ///<summary>Provides validation for Integer properties.</summary>
    public class IntegerPropValidator : NumericPropValidator {
        
        public IntegerPropValidator(FLEX_PROPERTY property) : base (property) { }

        public override Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
          var result = base.Validate(part);
            if(result != null) return result;

            var property = part.Properties[_property];
            var valueHolder = property.ValueHolder;

            double epsilon = property.GetEpsilon();

            // && binds tighter than ||, so the lower bound NumVal_Lower is tested only when
            // IsRangeProperty is true. With a small epsilon, 3.0 passes and 3.4 fails with
            // WrongIntegerFormat.
            if (!valueHolder.IsStrValEmpty() &&
                (!valueHolder.NumVal.EqualsWithEps((int) valueHolder.NumVal, epsilon) ||
                IsRangeProperty.HasValue && IsRangeProperty.Value &&
                (!valueHolder.NumVal_Lower.EqualsWithEps((int)valueHolder.NumVal_Lower, epsilon)))) {
                part.ValidationState = PartValidationState.CanNotUpdate;
                result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.WrongIntegerFormat);
            }

            return result;
        }
    }
}
