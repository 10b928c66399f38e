/*
 * Joins a subquery instead of a table. The Select passed to Select is copied with every column
 * re-aliased, rendered in parentheses where the table name would go, and always exposed under the
 * alias "table_" plus the suffix. Select must be called before rendering, because
 * GetJoinTableString reads the copy without a null check. On supplies the join condition, because
 * the constructor passes none.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  //---------------------------------------------------------------------------------------------------
  internal class JoinSelect : Join
  {
    //---------------------------------------------------------------------------------------------------
    private Select _select;

    //---------------------------------------------------------------------------------------------------
    internal static string GetTableFullAlias(string aliasSuffix, string aliasPrefix = "table", string separator = "_")
    {
      // Example: suffix "x" with the default arguments gives "table_x".
      return $"{aliasPrefix}{separator}{aliasSuffix}";
    }

    //---------------------------------------------------------------------------------------------------
    public JoinSelect(string aliasSuffix) : base(GetTableFullAlias(aliasSuffix), null)
    {
      // _alias holds only the suffix, so GetColAlias produces names like "id_x", while As returns
      // "table_x".
      _alias = aliasSuffix;
    }

    //---------------------------------------------------------------------------------------------------
    public override string As
    {
      get
      {
        return GetTableFullAlias(_alias);
      }
      // Assignments are ignored; the alias is always derived from the suffix.
      set { }
    }

    //---------------------------------------------------------------------------------------------------
    public IEnumerable<SqlExprAlias> SelectedColumnsAliased => _select == null
      ? Enumerable.Empty<SqlExprAlias>()
      : _select.Columns.Cast<SqlExprAlias>();

    //---------------------------------------------------------------------------------------------------
    public JoinSelect Select(Select sel)
    {
      // The copy leaves sel untouched. Wrapping every column through GetColumnId is what lets
      // SelectedColumnsAliased cast each column to SqlExprAlias.
      _select = new Select()
      {
        From = sel.From,
        Join = sel.Join,
        Where = sel.Where,
        Top = sel.Top,
        Distinct = sel.Distinct,
        Columns = sel.ColumnsExprs.Select(GetColumnId).ToArray()
      };
      return this;
    }

    //---------------------------------------------------------------------------------------------------
    public JoinSelect On(SqlExpr expr)
    {
      OnExpression = expr;
      return this;
    }

    //---------------------------------------------------------------------------------------------------
    protected override StringBuilder GetJoinTableString()
    {
      var result = new StringBuilder();
      result.Append("(");
      // Throws if Select was never called.
      result.Append(_select.ToString());
      result.Append(")");
      return result;
    }
  }
}
