/*
 * Expresses colour clauses as exact numeric tests on the stored colour number. LIKE and
 * case-sensitive LIKE are treated as equality, and NOT_LIKE as inequality, so pattern comparisons
 * become exact matches. Any comparison kind not listed in the switch yields null.
 */
using System;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
  //---------------------------------------------------------------------------------------------------
  internal class ClauseSqlExpresserFlexColor : ClauseSqlExpresserBase
  {
    /// <summary>
    /// Compares the stored colour number for equality or inequality only.
    /// </summary>
    public ClauseSqlExpresserFlexColor(Clause clause) : base(clause)
    {
    }

    protected override Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition)
    {
      switch (comp)
      {
        case Comparation.Equal: case Comparation.StricltyEqual: case Comparation.NotApplicable: case Comparation.LIKE: case Comparation.LIKE_CASE_SENS:
          // Both branches compare against condition.NumVal, which is read when the lambda runs,
          // not when it is built.
          return col => SqlExpr.Equals(col, new SqlExprValue(condition.NumVal));
        case Comparation.NotEqual: case Comparation.NOT_LIKE:
          return col => SqlExpr.NotEquals(col, new SqlExprValue(condition.NumVal));
        default:
          return null;
      }
    }
  }
}
