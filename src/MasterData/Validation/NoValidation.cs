/*
 * Adds no rules of its own, so only ValidationBase behaviour applies.
 */
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
  public class NoValidation : ValidationBase
  {
  }
}
