/*
 * Represents a SQL null test that chooses between two expressions, rendered as "( CASE WHEN expr
 * IS NULL THEN nullBranch ELSE nonNullBranch END )". All three parts are set once in the
 * constructor and never reassigned. Equality compares the parts pairwise, and the hash code
 * combines them.
 */
using System;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  //---------------------------------------------------------------------------------------------------
  internal class CaseNull : SqlExpr, IEquatable<CaseNull>
  {
    /// <summary>
    /// The tested expression is rendered directly before IS NULL, so it can be any SqlExpr, not
    /// only a column.
    /// </summary>
    private readonly SqlExpr _expr;
    private readonly SqlExpr _nullBranch;
    private readonly SqlExpr _nonNullBranch;

    //---------------------------------------------------------------------------------------------------
    public CaseNull(SqlExpr expr, SqlExpr nullBranch, SqlExpr nonNullBranch)
    {
      _expr = expr;
      _nullBranch = nullBranch;
      _nonNullBranch = nonNullBranch;
    }

    //---------------------------------------------------------------------------------------------------
    public override StringBuilder ToStringBuilder()
    {
      // Each of the three parts is rendered without a null check, so every part must be set before
      // ToStringBuilder is called.
      var result = new StringBuilder();
      result.Append("( CASE WHEN ");
      result.Append(_expr.ToStringBuilder());
      result.Append(" IS NULL THEN ");
      result.Append(_nullBranch.ToStringBuilder());
      result.Append(" ELSE ");
      result.Append(_nonNullBranch.ToStringBuilder());
      result.Append(" END )");
      return result;
    }

    //---------------------------------------------------------------------------------------------------
    public override bool Equals(SqlExpr other)
    {
      // A SqlExpr that is not a CaseNull becomes null through the as cast and compares false.
      return Equals(other as CaseNull);
    }

    //---------------------------------------------------------------------------------------------------
    public bool Equals(CaseNull other)
    {
      if (other is null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      // The object casts make these reference null tests rather than SqlExpr operator calls. A
      // null part on this instance makes the result false.
      return (object)_expr != null && _expr.Equals(other._expr)
        && (object)_nullBranch != null && _nullBranch.Equals(other._nullBranch)
        && (object)_nonNullBranch != null && _nonNullBranch.Equals(other._nonNullBranch);
    }

    //---------------------------------------------------------------------------------------------------
    public override bool Equals(object obj)
    {
      if (obj is null)
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      // Requires the exact runtime type, so an instance of a subclass never equals a plain
      // CaseNull.
      if (obj.GetType() != this.GetType())
        return false;

      return Equals((CaseNull)obj);
    }

    //---------------------------------------------------------------------------------------------------
    public override int GetHashCode()
    {
      // unchecked lets the multiply-by-397 steps wrap on overflow, and a null part contributes 0.
      unchecked
      {
        var hashCode = base.GetHashCode();
        hashCode = (hashCode * 397) ^ ((object)_expr != null ? _expr.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ ((object)_nullBranch != null ? _nullBranch.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ ((object)_nonNullBranch != null ? _nonNullBranch.GetHashCode() : 0);
        return hashCode;
      }
    }
  }
}
