/*
 * Requires a part name: Name must be set, and the first PartNames entry must hold more than
 * whitespace. Otherwise the part is marked not updatable with EmptyRequiredProperty.
 */
using System;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    ///<summary>Provides validation for the partname.</summary>
    public class PartnameValidator : IValidator {
        public Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            Tuple<FLEX_PROPERTY, FailureReason> result = null;

            // Only the first PartNames entry is tested, and a name made only of spaces trims to
            // empty and fails.
            if (part.Name == null || part.PartNames.Count <= 0 || string.IsNullOrEmpty(part.PartNames[0].Name.Trim())) {
                part.ValidationState = PartValidationState.CanNotUpdate;
                result = new Tuple<FLEX_PROPERTY, FailureReason>(FLEX_PROPERTY.PROP_PART_NAME, FailureReason.EmptyRequiredProperty);
            }

            return result;
        }
    }
}
