/*
 * Builds SQL date comparisons by reusing the base class's integer comparison with a tolerance. The
 * condition's DateTime is turned into a Windows file-time number, and the column is compared
 * against that number.
 */
using QUADATO.Harness.Core.Logic;
using System;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
  //---------------------------------------------------------------------------------------------------
  internal class ClauseSqlExpresserDate : ClauseSqlExpresserBase
  {
    private readonly long _epsilon;

    public ClauseSqlExpresserDate(Clause clause, long epsilon) : base(clause)
    {
      _epsilon = epsilon;
    }

    //---------------------------------------------------------------------------------------------------
    protected override Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition)
    {
      // The epsilon is applied to the file-time value, so it is counted in 100-nanosecond ticks.
      var funcExpr = ExpressComparationForInteger(comp, _epsilon);
      if (funcExpr == null)
        return null;

      // ToFileTime is evaluated on each invocation of the returned function.
      return col => funcExpr.Invoke(col, condition.DateTime.ToFileTime());
    }
  }
}
