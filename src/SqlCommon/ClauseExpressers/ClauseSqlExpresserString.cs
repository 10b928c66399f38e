/*
 * Expresses string clauses by taking the base class's string comparison for the given kind and
 * binding the condition's StrVal as its right operand. A kind that the base cannot express yields
 * null, which is returned unchanged.
 */
using QUADATO.Harness.Core.Logic;
using System;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
  //---------------------------------------------------------------------------------------------------
  internal class ClauseSqlExpresserString : ClauseSqlExpresserBase
  {
    public ClauseSqlExpresserString(Clause clause) : base(clause)
    {
    }

    //---------------------------------------------------------------------------------------------------
    protected override Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition)
    {
        var funcExpr = ExpressComparationForString(comp);
      if (funcExpr == null)
        return null;

      return col => funcExpr.Invoke(col, condition.StrVal);
    }
  }
}
