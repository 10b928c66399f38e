/*
 * Crimp applicator rules added after those of ManufacturingValidation. Reference and type go
 * through the plain property validator. The range-from value is numeric, in mechanical-work units,
 * and is not marked NotEmpty.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class CrimpApplicatorValidation : ManufacturingValidation
	{
		public CrimpApplicatorValidation() : base(false)
    {
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.ApplicatorRefCrimp));
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.ApplicatorTypeCrimp));
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.ApplicatorRangeFromCrimp) 
      {
        UnitClass = UNIT_CLASS.MECH_WORK
			});
    }
	}
}
