/*
 * Base for the fuse, light, resistor and capacitor validations, with rules added after
 * PinBaseValidation's: a wire colour code and a strictly positive wire cross section, both marked
 * NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class SpecialComponentValidation : PinBaseValidation
	{
		public SpecialComponentValidation()
		{
      _validationRules.Add(new ColorPropValidator(FLEX_PROPERTY.WireColorCode) { NotEmpty = true });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.WireCrossSection) 
      {
				NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION
    });
		}
	}
}
