/*
 * Connectable object rules added after those of ConnectableObjectBaseValidation: a positive pole
 * count and a contact gender checked against Gender, both marked NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class ConnectableObjectValidation : ConnectableObjectBaseValidation
	{
		public ConnectableObjectValidation()
		{
      _validationRules.Add(new IntegerPropValidator(FLEX_PROPERTY.NoPole)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        ValidationRule = gp =>
        {
          // The lambda always returns true. A pole count near zero is recorded as
          // ConnectableObjectMustHaveNoPoleGreater0 in the part's FailedRules.
          if (gp.Properties[FLEX_PROPERTY.NoPole].ValueHolder.NumVal.IsCloseToZero())
          {
            gp.FailedRules.Add(PartValidationRule.ConnectableObjectMustHaveNoPoleGreater0);
          }

          return true;
        }
      });
      _validationRules.Add(new EnumPropValidator<Gender>(FLEX_PROPERTY.ContactGender) { NotEmpty = true });
		}
	}
}
