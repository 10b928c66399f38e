/*
 * Represents SQL JOIN clauses as a chain linked backwards: each Join holds its table, ON
 * expression, join type, optional alias and the Join before it. JoinTo links a successor after the
 * current join and returns that successor, so the last join is the handle for the whole chain, and
 * ToString renders all predecessors first. The nested JoinChain rebuilds a chain in a linked list
 * so that joins on a repeated table or alias merge their ON equalities instead of repeating the
 * table. Column-alias helpers combine a column name with a table alias.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  //---------------------------------------------------------------------------------------------------
  public class Join
  {
    //---------------------------------------------------------------------------------------------------
    private readonly string _table;
    private SqlExpr _expr;
    /// <summary>
    /// Null for the first join in a chain. JoinTo sets it, and JoinChain.RemoveJoin relinks or
    /// clears it.
    /// </summary>
    private Join _predecessor;
    /// <summary>
    /// Protected so that JoinSelect can store only its alias suffix here while deriving a different
    /// As.
    /// </summary>
    protected string _alias;

    //---------------------------------------------------------------------------------------------------
    public Join(string table, SqlExpr expr)
      : this(table, expr, JoinType.NotSet)
    {
    }

    //---------------------------------------------------------------------------------------------------
    public Join(string table, SqlExpr expr, JoinType type)
    {
      _table = table;
      _expr = expr;
      Type = type;
    }

    //---------------------------------------------------------------------------------------------------
    public Join(string table, TableColumnKey leftKey, TableColumnKey rightKey) : this(table, (SqlExpr)leftKey == (SqlExpr)rightKey)
    {

    }

    //---------------------------------------------------------------------------------------------------
    public Join(string table, TableColumnKey leftKey, TableColumnKey rightKey, JoinType type) : this(table, (SqlExpr)leftKey == (SqlExpr)rightKey, type)
    {

    }

    //---------------------------------------------------------------------------------------------------
    public JoinType Type
    {
      get;
      set;
    }

    //---------------------------------------------------------------------------------------------------
    public Join Predecessor
    {
      get { return _predecessor; }
    }

    //---------------------------------------------------------------------------------------------------
    public string TableName => _table;

    //---------------------------------------------------------------------------------------------------
    public SqlExpr OnExpression
    {
      get { return _expr; }
      protected set { _expr = value; }
    }

    //---------------------------------------------------------------------------------------------------
    public virtual string As
    {
      get
      {
        return _alias;
      }
      set
      {
        _alias = value;
      }
    }

    //---------------------------------------------------------------------------------------------------
    public Join JoinTo(string table, TableColumnKey leftKey, TableColumnKey rightKey, JoinType type = JoinType.NotSet)
    {
      // The casts select SqlExpr's overloaded == operator, which builds an equality expression
      // between the two keys rather than comparing them as objects.
      return JoinTo(table, (SqlExpr)leftKey == (SqlExpr)rightKey, type);
    }

    //---------------------------------------------------------------------------------------------------
    public Join JoinTo(string table, SqlExpr expr, JoinType type = JoinType.NotSet)
    {
      return JoinTo(new Join(table, expr, type));
    }

    //---------------------------------------------------------------------------------------------------
    public Join JoinTo(Join successor)
    {
      // A null successor leaves the chain unchanged and returns this join.
      if (successor == null)
        return this;
      // Overwrites any predecessor the successor already had, so a successor that had its own
      // predecessors is cut off from them.
      successor._predecessor = this;
      return successor;
    }

    //---------------------------------------------------------------------------------------------------
    public IEnumerable<Join> GetJoinChain()
    {
      // Recurses back to the first join, so the result runs from the first join to this one; the
      // recursion is as deep as the chain is long.
      if (_predecessor == null)
        return new[] { this };
      return _predecessor.GetJoinChain().Append(this);
    }

    //---------------------------------------------------------------------------------------------------
    public static Join operator +(Join j1, Join j2)
    {
      // Unlike JoinTo, + merges both whole chains through JoinToRecursive, so a table already
      // present in j1 is folded in rather than repeated; a null operand returns the other one.
      return j1.JoinToRecursive(j2);
    }

    //---------------------------------------------------------------------------------------------------
    private StringBuilder GetFormattedJoin(StringBuilder sb)
    {
      // format joined table
      if (Predecessor != null)
      {
        // Predecessors are rendered first, so a chain a→b prints a's JOIN, then a space, then b's
        // JOIN.
        Predecessor.GetFormattedJoin(sb);
        sb.Append(' ');
      }

      // format join type (left- right- inner- etc.)
      if (Type != JoinType.NotSet)
      {
        // The upper-cased enum member name is used as the SQL keyword in front of JOIN; NotSet
        // gives a bare JOIN.
        sb.Append(Type.ToString().ToUpper());
        sb.Append(' ');
      }

      sb.Append("JOIN ");
      sb.Append(GetJoinTableString());

      if (!As.IsNullOrWhiteSpace())
      {
        sb.Append(" AS ");
        sb.Append(As);
      }

      sb.Append(" ON ");
      sb.Append(_expr);
      return sb;
    }

    //---------------------------------------------------------------------------------------------------
    protected virtual StringBuilder GetJoinTableString()
    {
      // Virtual so that JoinSelect can put a parenthesised subquery where the table name goes.
      return SqlHelper.FormatIdentifier(TableName);
    }

    //---------------------------------------------------------------------------------------------------
    public override string ToString()
    {
      var result = new StringBuilder();
      return GetFormattedJoin(result).ToString();
    }

    //---------------------------------------------------------------------------------------------------
    protected SqlExpr GetColumnId(SqlExpr col)
    {
      // An already-aliased column is re-aliased from its underlying identifier, so aliases are not
      // nested.
      var idCol = col as SqlExprAlias;
      return new SqlExprAlias((object)idCol != null ? idCol.Identifier : col, GetColAlias(col));
    }

    //---------------------------------------------------------------------------------------------------
    public string GetColAlias(SqlExpr col)
    {
      return GetColAlias(_alias, col);
    }

    //---------------------------------------------------------------------------------------------------
    public static string GetColAlias(string tableAlias, SqlExpr col)
    {
      // Stays in use only when the column is neither an identifier nor an aliased expression.
      var colName = "unknownColumn";
      var idCol = col as SqlExprIdentifier;
      var aliasedCol = col as SqlExprAlias;
      // Keeps only the part after the last dot; for "orders.id" with table alias "o" the result is
      // "id_o", and with no alias it is "id".
      if ((object)idCol != null)
        colName = idCol.Identifier.Split(new[] { '.' }).Last();
      else if ((object)aliasedCol != null)
        colName = aliasedCol.Alias;
      else
        RedPillMod.FailByPET("Wrong usage of JoinSelect - Column has no alias");
      if (tableAlias.IsNullOrEmpty())
        return colName;
      return "{0}_{1}".FormatMe(colName, tableAlias);
    }

    /// <summary>
    /// Holds joins in first-to-last order and keeps each join's predecessor link consistent with
    /// its position in the list.
    /// </summary>
    internal class JoinChain : IEnumerable<Join>
    {
      private readonly LinkedList<Join> _chain;

      //---------------------------------------------------------------------------------------------------
      public JoinChain()
      {
        _chain = new LinkedList<Join>();
      }

      //---------------------------------------------------------------------------------------------------
      public JoinChain(IEnumerable<Join> chain)
      {
        _chain = new LinkedList<Join>();
        // Every join passes through AddJoin, so joins that repeat an earlier table identifier are
        // merged as the chain is built.
        chain.ForEach(AddJoin);
      }

      //---------------------------------------------------------------------------------------------------
      public Join LastJoin
      {
        // Null when the chain is empty.
        get { return _chain.Last?.Value; }
      }

      //---------------------------------------------------------------------------------------------------
      public void AddJoin(Join j)
      {
        if (j == null)
          return;
        // Joins are matched by their alias when one is set, otherwise by table name.
        var match = _chain.FindFirstNode(chainJoin => chainJoin != null && GetTableIdentifier(chainJoin).Match(GetTableIdentifier(j)));
        // A new table is linked after the current last join. For an empty chain, JoinToSafe
        // returns j itself and leaves its predecessor as it was.
        if (match == null)
          _chain.AddLast(LastJoin.JoinToSafe(j));
        // same table - need to merge 
        else
        {
          var matchedJoin = match.Value;
          SqlExpr onExpr = null;
            // Both ON expressions are broken down into their equality terms and concatenated, and
            // Distinct drops repeated terms using SqlExprBinary's equality.
            var lnks = GetEqualityExpressions(matchedJoin._expr).Concat(GetEqualityExpressions(j._expr));
            var links =
              lnks.Distinct();
            // Folds the remaining terms into one expression with the & operator.
            links.ForEach(ex => onExpr &= ex);
          // Only the existing join's ON expression changes; the incoming join is not added to the
          // chain.
          matchedJoin._expr = onExpr;
        }

      }

      //---------------------------------------------------------------------------------------------------
      public void RemoveJoin(Join j)
      {
        // LinkedList.Find compares by Join's equality. A join that is not in the chain gives null,
        // which the private overload ignores.
        RemoveJoin(_chain.Find(j));
      }

      //---------------------------------------------------------------------------------------------------
      public IEnumerator<Join> GetEnumerator()
      {
        return _chain.GetEnumerator();
      }

      //---------------------------------------------------------------------------------------------------
      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      //---------------------------------------------------------------------------------------------------
      private void RemoveJoin(LinkedListNode<Join> jNode)
      {
        // Ignores nodes that belong to some other list.
        if (jNode == null || jNode.List != _chain)
          return;
        var previousJoin = jNode.Previous?.Value;
        var nextJoin = jNode.Next?.Value;

        // Relinks the following join past the removed one, so rendering from the last join no
        // longer includes the removed join.
        if (nextJoin != null)
          nextJoin._predecessor = previousJoin;

        // Detaches the removed join from its predecessors.
        if (jNode.Value != null)
          jNode.Value._predecessor = null;

        _chain.Remove(jNode);
      }

      //---------------------------------------------------------------------------------------------------
      private IEnumerable<SqlExprBinary> GetEqualityExpressions(SqlExpr exp)
      {
        // Only binary expressions are searched; any other expression contributes no terms.
        var bexp = exp as SqlExprBinary;
        if ((object)bexp == null)
          return Enumerable.Empty<SqlExprBinary>();
        // Stops at the first equality node and does not search its operands.
        if (bexp.IsEqualityExpression())
          return new[] {bexp};
        // Example: for (a = b AND c > d) with plain operands, only a = b is collected.
        return GetEqualityExpressions(bexp.Left).Concat(GetEqualityExpressions(bexp.Right));
      }
      
      //---------------------------------------------------------------------------------------------------
      private string GetTableIdentifier(Join j)
      {
        // The alias takes precedence, so the same table joined under two different aliases stays
        // as two joins.
        if (!j.As.IsNullOrWhiteSpace())
          return j.As;
        return j.TableName;
      }
    }
  }
}
