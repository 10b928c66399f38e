/*
 * Light rules added after those of SpecialComponentValidation: maximum power consumption and
 * nominal voltage may be zero but not negative, in active-power and voltage units, and neither is
 * marked NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class LightValidation : SpecialComponentValidation
  {
    public LightValidation()
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.PowerConsMax)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.ACTIVE_POWER
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.NominalVoltage)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.VOLTAGE
      });
    }
  }
}
