/*
 * Models a SQL simple CASE expression: a subject, an ordered list of WHEN/THEN pairs and an
 * optional ELSE. It is built fluently and rendered as "( CASE subject WHEN c THEN v ... ELSE e END
 * )". When and Else modify the same instance and return it for chaining, so a Case can still
 * change after it has been handed on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  //---------------------------------------------------------------------------------------------------
  internal class Case : SqlExpr, IEquatable<Case>
  {
    private readonly SqlExpr _expr;
    /// <summary>
    /// Insertion order is kept and becomes the order of the WHEN branches in the output.
    /// </summary>
    private readonly List<Tuple<SqlExpr, SqlExpr>> _whens;
    /// <summary>
    /// Stays null until Else is called, and a null value leaves the ELSE branch out.
    /// </summary>
    private SqlExpr _else;

    //---------------------------------------------------------------------------------------------------
    public Case(SqlExpr expr)
    {
      _expr = expr;
      _whens = new List<Tuple<SqlExpr, SqlExpr>>();
    }

    //---------------------------------------------------------------------------------------------------
    public Case When(SqlExpr condition, SqlExpr value)
    {
      // A repeated condition is added again as another branch, not merged with the earlier one.
      _whens.Add(Tuple.Create(condition, value));
      return this;
    }

    //---------------------------------------------------------------------------------------------------
    public Case Else(SqlExpr value)
    {
      _else = value;
      return this;
    }

    //---------------------------------------------------------------------------------------------------
    public override StringBuilder ToStringBuilder()
    {
      var result = new StringBuilder();
      result.Append("( CASE ");
      // The subject is rendered with no null check, so a null subject throws here.
      result.Append(_expr.ToStringBuilder());
      foreach (var when in _whens)
      {
        result.Append(" WHEN ");
        result.Append(when.Item1.ToStringBuilder());
        result.Append(" THEN ");
        result.Append(when.Item2.ToStringBuilder());
      }
      // The cast to object makes this a plain reference null test; SqlExpr overloads its
      // comparison operators to build expressions, as Join's constructors show with ==.
      if ((object)_else != null)
      {
        result.Append(" ELSE ");
        result.Append(_else.ToStringBuilder());
      }

      // Example: new Case(col).When(a, x).Else(y) renders "( CASE col WHEN a THEN x ELSE y END )".
      result.Append(" END )");
      return result;
    }

    //---------------------------------------------------------------------------------------------------
    public override bool Equals(SqlExpr other)
    {
      // A non-Case argument becomes null through the as cast and compares false.
      return Equals(other as Case);
    }

    //---------------------------------------------------------------------------------------------------
    public bool Equals(Case other)
    {
      if (other is null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      return (object)_expr != null && _expr.Equals(other._expr)
        && Equals(_whens, other._whens)
        && (object)_else != null && _else.Equals(other._else);
    }

    //---------------------------------------------------------------------------------------------------
    public override bool Equals(object obj)
    {
      if (obj is null)
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      if (obj.GetType() != this.GetType())
        return false;

      return Equals((Case)obj);
    }

    //---------------------------------------------------------------------------------------------------
    public override int GetHashCode()
    {
      // Combines the base hash with each field using the multiply-by-397 XOR pattern. Null fields
      // contribute 0, and unchecked lets the multiplication wrap on overflow.
      unchecked
      {
        var hashCode = base.GetHashCode();
        hashCode = (hashCode * 397) ^ ((object)_expr != null ? _expr.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ (_whens != null ? _whens.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ ((object)_else != null ? _else.GetHashCode() : 0);
        return hashCode;
      }
    }
  }
}
