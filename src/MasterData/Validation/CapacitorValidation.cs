/*
 * Capacitor rules added after those of SpecialComponentValidation: maximum capacitance and outer
 * diameter may be zero but not negative, checked in capacitance and length units, and neither is
 * marked NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
	public class CapacitorValidation : SpecialComponentValidation
	{
		public CapacitorValidation()
		{
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.CapacitanceMax)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.ELECTRICAL_CAPACITANCE
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.DiameterOuter)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.LENGTH
      });
		}
	}
}
