/*
 * Fuse rules added after those of SpecialComponentValidation: current rating and nominal voltage
 * may be zero but not negative, use current and voltage unit classes, and neither is marked
 * NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class FuseValidation : SpecialComponentValidation
	{
		public FuseValidation()
		{
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.CurrentRating)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.CURRENT
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.NominalVoltage)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.VOLTAGE
      });
		}
	}
}
