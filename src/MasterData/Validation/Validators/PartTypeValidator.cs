/*
 * Rejects any part whose type is MANUFACTURER and lets every other type through. The failure is
 * reported against PROP_ARTNUMBER31 as WrongCategory, and the part is marked not updatable.
 */
using System;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    /// <summary> This class is responsible for validating PartType on a part. </summary>
    internal class PartTypeValidator : IValidator {
        public Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            if(part.PartType != CategoryType.MANUFACTURER) return null;

            part.ValidationState = PartValidationState.CanNotUpdate;
            return Tuple.Create(FLEX_PROPERTY.PROP_ARTNUMBER31, FailureReason.WrongCategory);
        }
    }
}
