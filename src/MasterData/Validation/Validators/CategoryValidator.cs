/*
 * Checks a part's category in three steps and stops at the first failure. The category must be
 * present, its backslash-separated path must have no blank segments, and the path must fit the
 * part's type in the category list fetched from the library provider. Any failure marks the part
 * as not updatable.
 */
using System;
using System.Linq;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Validation.Validators {
    ///<summary>Provides validation for the category.</summary>
    public class CategoryValidator : IValidator {
        public Tuple<FLEX_PROPERTY, FailureReason> Validate(GenericPart part) {
            Tuple<FLEX_PROPERTY, FailureReason> result = null;

            if (part.Category == null) {
                
                result = new Tuple<FLEX_PROPERTY, FailureReason>(FLEX_PROPERTY.PROP_PART_CATEGORY, FailureReason.PropertyNotFound);
            
            } else if (!ValidateCatPath(part.Category.Path)) {
                
                result = new Tuple<FLEX_PROPERTY, FailureReason>(FLEX_PROPERTY.PROP_PART_CATEGORY, FailureReason.WrongStringFormat);
            
            } else {
                // The category list is loaded from the provider on each call, passing an empty
                // type array, and TestCatType then checks the path against it.
                var categoryList = new CategoryList();
                LibrarySystem.Provider.GetCategories(categoryList, new CategoryType[0]);

                if (!Category.TestCatType(categoryList, part.Category.Path, part.PartType))
                    result = new Tuple<FLEX_PROPERTY, FailureReason>(FLEX_PROPERTY.PROP_PART_CATEGORY, FailureReason.WrongCategory);
             }

            if (result != null) part.ValidationState = PartValidationState.CanNotUpdate;
            return result;
        }

        /// <summary>
        /// Leading and trailing backslashes and spaces are ignored, but every inner segment must be
        /// non-blank. "\Cables\Wires\" passes as "Cables\Wires", while "Cables\\Wires" gives an
        /// empty middle segment and fails.
        /// </summary>
        private bool ValidateCatPath(string cat) {
            if(cat.IsNullOrWhiteSpace()) return false;

            var trimmedCat = cat.Trim('\\', ' ');

            var hasEmptyParts = trimmedCat.Split('\\').Any(s => s.IsNullOrWhiteSpace());

            return !string.IsNullOrEmpty(trimmedCat) && !hasEmptyParts;
        }
    }
}
