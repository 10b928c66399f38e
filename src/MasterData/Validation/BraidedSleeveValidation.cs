/*
 * Validation rules for braided sleeves, added after those of SurfProtectionValidation because the
 * base constructor runs first. The cross section is marked NotEmpty and must be positive. The
 * overlap values accept zero, and the max and nominal overlap get a 0 to 100 Range in distance
 * units.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class BraidedSleeveValidation : SurfProtectionValidation
  {
    public BraidedSleeveValidation()
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.WireCrossSection)
      {
				NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.FlexAreaOverlapMax)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
				Range = new Range<double>(0D, 100D),
    		UnitClass = UNIT_CLASS.DISTANCE
			});
      // FlexAreaOverlapMin has only a sign check here: no Range, no unit class and no NotEmpty
      // flag.
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.FlexAreaOverlapMin)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.FlexAreaOverlap)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.PositiveWithZero,
				Range = new Range<double>(0D, 100D),
				UnitClass = UNIT_CLASS.DISTANCE
			});
    }
  }
}
