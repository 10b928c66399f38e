/*
 * Label rules added after those of ManufacturingValidation: only the label text, through the plain
 * property validator.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class LabelValidation : ManufacturingValidation
	{
		public LabelValidation() : base(false)
    {
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.LabelText));
		}
	}
}
