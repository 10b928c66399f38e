/*
 * Cavity seal rules added after those of ManufacturingValidation. Wire cross section and mounted
 * outer diameter are both marked NotEmpty, must be strictly positive, and use the
 * wire-cross-section unit class.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class CavitySealValidation : ManufacturingValidation
  {
    public CavitySealValidation() : base(false)
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.WireCrossSection)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.OuterDiaMounted)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
				UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION
			});
    }
  }
}
