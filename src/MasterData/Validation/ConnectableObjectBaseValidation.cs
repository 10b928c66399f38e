/*
 * Adds one connector type check, marked NotEmpty, after all PinBaseValidation rules, because the
 * base constructor runs first.
 */
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class ConnectableObjectBaseValidation : PinBaseValidation
  {
    public ConnectableObjectBaseValidation()
		{
      // The connector type value must parse as a ConnectorType.
      _validationRules.Add(new EnumPropValidator<ConnectorType>(FLEX_PROPERTY.connectortype) { NotEmpty = true });
		}
	}
}
