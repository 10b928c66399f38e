/*
 * Holds the checks shared by every property validator; subclasses run them before their own format
 * tests. It looks up one property on the part and reports the first of: the property missing, the
 * property tagged InvalidProperty, a required value empty, or a custom rule returning false. Any
 * failure marks the part as not updatable, and null means the property passed.
 */
using System;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {

    ///<summary>Provides validation for one property. It can be null if property does not exist,
    ///or can not be modified.</summary>
    public class PropertyValidator : IValidator {
        /// <summary>
        /// This is the key of the property read from part.Properties; subclasses use it for their
        /// own lookups and failure tuples.
        /// </summary>
        protected readonly FLEX_PROPERTY _property;
        /// <summary>
        /// Null behaves as false, so an empty value is allowed unless this is set to true.
        /// </summary>
        public bool? NotEmpty { get; set; }
        public ValidationRule ValidationRule { get; set; }
        
        public PropertyValidator(FLEX_PROPERTY property) {
            _property = property;
        }

        public virtual Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            var property = part.Properties[_property];

            Tuple<FLEX_PROPERTY, FailureReason> result = null;
 

            if (property == null) {
                result =  new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.PropertyNotFound);
            }else if (property.Tag.GetValue<bool>("InvalidProperty") == true) {
                result =  new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.InvalidProperty);
            }else if (NotEmpty == true && property.ValueHolder.IsStrValEmpty()) {
                result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.EmptyRequiredProperty);
            } else if (ValidationRule != null && !ValidationRule(part)) {
                // The rule receives the whole part and runs only when the earlier checks passed.
                result = new Tuple<FLEX_PROPERTY, FailureReason>(_property, FailureReason.ValidationRuleFailed);
            }

            if (result != null) part.ValidationState = PartValidationState.CanNotUpdate;
            return result;
        }
    }
}
