/*
 * Cable rules added after all CableBaseValidation rules, since base constructors run first:
 * OuterDiameter in length units, a positive OuterDiaMax marked NotEmpty, and a cross-section
 * equivalent that may be zero.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class CableValidation : CableBaseValidation
	{
		public CableValidation()
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.OuterDiameter)
      {
        UnitClass = UNIT_CLASS.LENGTH
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.OuterDiaMax)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.LENGTH
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.WireCrossSectionEquivalent)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero
      });
    }
	}
}
