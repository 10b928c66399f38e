using QUADATO.Harness.Core.Logic;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
  //---------------------------------------------------------------------------------------------------
  internal class ClauseSqlExpresserFlexColor : ClauseSqlExpresserBase
  {
    /// <summary>
    /// Adds no comparison of its own, so every comparison comes from the base class.
    /// </summary>
    public ClauseSqlExpresserFlexColor(Clause clause) : base(clause)
    {
    }
  }
}
