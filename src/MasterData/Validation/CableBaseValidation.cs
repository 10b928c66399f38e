/*
 * Cable part rules added after the ManufacturingValidation rules: a positive core count marked
 * NotEmpty, a wire colour code marked NotEmpty, and an outer diameter in length units that is not
 * marked NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class CableBaseValidation : ManufacturingValidation
  {
    public CableBaseValidation() : base(true)
    {
    _validationRules.Add(new IntegerPropValidator(FLEX_PROPERTY.CableNumberOfCores)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        ValidationRule = gp =>
        {
					// The lambda returns true in every case. A core count near zero is recorded by
					// adding CableBaseMustHaveNumberOfCoresGreater0 to the part's FailedRules.
					if (gp.Properties[FLEX_PROPERTY.CableNumberOfCores].ValueHolder.NumVal.IsCloseToZero())
					{
						gp.FailedRules.Add(PartValidationRule.CableBaseMustHaveNumberOfCoresGreater0);
					}

          return true;
        }
      });
			_validationRules.Add(new ColorPropValidator(FLEX_PROPERTY.WireColorCode) { NotEmpty = true });
			_validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.DiameterOuter)
			{
				UnitClass = UNIT_CLASS.LENGTH
			});
		}
	}
}
