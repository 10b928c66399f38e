/*
 * Resistor rules added after those of SpecialComponentValidation: maximum resistance and power
 * dissipation may be zero but not negative, use resistance and active-power unit classes, and
 * neither is marked NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class ResistorValidation : SpecialComponentValidation
  {
    public ResistorValidation()
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.ResistanceMax)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.ELECTRICAL_RESISTANCE
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.PowerDiss)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
        UnitClass = UNIT_CLASS.ACTIVE_POWER
      });
    }
  }
}
