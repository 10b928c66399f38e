/*
 * Cavity plug rules added after those of ManufacturingValidation: one mounted outer diameter,
 * marked NotEmpty, strictly positive, with the wire-cross-section unit class.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class CavityPlugValidation : ManufacturingValidation
  {
    public CavityPlugValidation() : base(false)
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.OuterDiaMounted)
      {
				NotEmpty = true,
				AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION
			});
    }
  }
}
