/*
 * Turns a numeric clause into a SQL comparison. It delegates to the base class's double comparison
 * with this instance's epsilon and binds the condition's NumVal as the right operand.
 */
using System;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
  //---------------------------------------------------------------------------------------------------
  internal class ClauseSqlExpresserDouble : ClauseSqlExpresserBase
  {
    private readonly double _epsilon;

    public ClauseSqlExpresserDouble(Clause clause, double epsilon) : base(clause)
    {
      _epsilon = epsilon;
    }

    //---------------------------------------------------------------------------------------------------
    protected override Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition)
    {
      var funcExpr = ExpressComparationForDouble(comp, _epsilon);
      // A null result means the base class has no double form for this comparison kind, and the
      // null is passed straight back.
      if (funcExpr == null)
        return null;

      return col => funcExpr.Invoke(col, condition.NumVal);
    }
  }
}
