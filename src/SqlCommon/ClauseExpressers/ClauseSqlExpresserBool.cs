/*
 * Turns a boolean filter clause into a SQL comparison builder: it returns a function that wraps a
 * column expression in an equality or inequality test against the condition's Boolean. Equal,
 * StricltyEqual and NotApplicable all become equality, NotEqual becomes inequality, and every
 * other comparison kind yields null.
 */
using System;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
  //---------------------------------------------------------------------------------------------------
  internal class ClauseSqlExpresserBool : ClauseSqlExpresserBase
  {
    public ClauseSqlExpresserBool(Clause clause) : base(clause)
    {
    }

    //---------------------------------------------------------------------------------------------------
    protected override Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition)
    {
      switch (comp)
      {
        case Comparation.Equal:
        case Comparation.StricltyEqual:
        case Comparation.NotApplicable:
          // The lambda reads condition.Boolean when it is invoked, not when it is created.
          return col => SqlExpr.Equals(col, new SqlExprValue(condition.Boolean));

        case Comparation.NotEqual:
          return col => SqlExpr.NotEquals(col, new SqlExprValue(condition.Boolean));

        default:
          return null;
      }
    }
  }
}
