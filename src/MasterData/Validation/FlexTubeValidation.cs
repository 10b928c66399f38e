/*
 * Flexible tube rules added after those of SurfProtectionValidation. Cross section and OuterDiaMax
 * must be positive and are marked NotEmpty. The cross-section equivalent may be zero. Overlap is
 * positive, marked NotEmpty and given a 0 to 100 Range in distance units.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class FlexTubeValidation : SurfProtectionValidation
  {
    public FlexTubeValidation()
    {
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.WireCrossSection)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION,
        ValidationRule = gp =>
        {
          Property outerDiaMin = gp.Properties[FLEX_PROPERTY.WireCrossSection];
          Property outerDiaMax = gp.Properties[FLEX_PROPERTY.OuterDiaMax];

          // If either WireCrossSection or OuterDiaMax is absent from the part's properties, this
          // rule fails outright.
          if (outerDiaMin == null || outerDiaMax == null)
          {
            return false;
          }
          
          // Passes only when the WireCrossSection value does not exceed the OuterDiaMax value: 4
          // against 6 passes, 6 against 6 passes, 8 against 6 fails.
          bool bValid = (outerDiaMin.ValueHolder.NumVal <= outerDiaMax.ValueHolder.NumVal);
					
          return bValid;
        }
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.OuterDiaMax)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
        UnitClass = UNIT_CLASS.WIRE_CROSS_SECTION
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.WireCrossSectionEquivalent)
      {
        AllowedNumbers = AllowedNumbers.PositiveWithZero
      });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Overlap)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive,
				Range = new Range<double>(0D, 100D),
				UnitClass = UNIT_CLASS.DISTANCE
			});
    }
  }
}
