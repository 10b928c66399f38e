/*
 * Rules for a part's general properties, built on ValidationBase: text, date, numeric and enum
 * checks, plus dedicated part-name and part-type validators.
 */
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class CommonValidation : ValidationBase
	{

    public CommonValidation()
		{
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.PartTagName));
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.DescText) { NotEmpty = true });
      // Specification and release dates are marked NotEmpty and go through the date validator. The
      // release year must be a positive number.
      _validationRules.Add(new DatePropValidator(FLEX_PROPERTY.SpecDate) { NotEmpty = true });
      _validationRules.Add(new DatePropValidator(FLEX_PROPERTY.ReleaseDate) { NotEmpty = true });
      _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.YearOfRelease)
      {
        NotEmpty = true,
        AllowedNumbers = AllowedNumbers.Positive
      });
      _validationRules.Add(new PartnameValidator());
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.MasterPartNo));
			// Status is marked NotEmpty and is checked against the PartStatus enum.
			_validationRules.Add(new EnumPropValidator<PartStatus>(FLEX_PROPERTY.Status) { NotEmpty = true });
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.StandardISO));
      _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.SupplierInfo));
      _validationRules.Add(new PartTypeValidator());
    }
  }
}
