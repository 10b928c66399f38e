/*
 * Builds SQL expression trees out of columns, identifiers, literal values and strings, which
 * subclasses render through ToStringBuilder. The factories and overloaded operators combine these
 * into SqlExprBinary nodes. Comparison operators such as == and < return new nodes rather than
 * bool, so col == 5 describes SQL and cannot test references; code here casts to object for its
 * null checks. And and Or drop a null side, which lets callers fold optional conditions starting
 * from null. Equality between expressions is structural and is decided by each subclass's
 * Equals(SqlExpr).
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using System;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
	public abstract class SqlExpr : IEquatable<SqlExpr>
	{
		public static SqlExprTableColumn Column(TableColumnKey key)
		{
			return new SqlExprTableColumn(key);
		}

		public static SqlExprTableColumn From(TableColumnKey key)
		{
			return Column(key);
		}

		public static SqlExprIdentifier Column(string column)
		{
			return new SqlExprIdentifier(column);
		}

		public static SqlExprIdentifier Expression(string expr)
		{
			return new SqlExprIdentifier(expr);
		}

		/// <summary>
		/// Passes the case flag with the Latin1_General collation to SqlExprString; the
		/// EqualsCaseSensitive overload that takes a collation lets callers choose another one.
		/// </summary>
		public static SqlExprString StringValue(string value, bool caseSensitive)
		{
			return new SqlExprString(value, caseSensitive, "Latin1_General");
		}

		public static SqlExprValue Value(object value)
		{
			return new SqlExprValue(value);
		}

		/// <summary>
		/// Wraps text as a SqlExprValue, so it is treated as a value and not as an identifier the
		/// way Column(string) would treat it.
		/// </summary>
		public static SqlExprBinary Equals(SqlExpr left, string text)
		{
			return Equals(left, (SqlExpr)Value(text));
		}

		public static SqlExprBinary Equals(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "=", right);
		}

		/// <summary>
		/// Even with caseSensistive false this builds a SqlExprString with Latin1_General, unlike
		/// Equals(left, text), which uses a plain SqlExprValue.
		/// </summary>
		public static SqlExprBinary EqualsCaseSensitive(SqlExpr left, string text, bool caseSensistive = true)
		{
			return new SqlExprBinary(left, "=", new SqlExprString(text, caseSensistive, "Latin1_General"));
		}

		public static SqlExprBinary EqualsCaseSensitive(SqlExpr left, string text, string collation)
		{
			return new SqlExprBinary(left, "=", new SqlExprString(text, collation));
		}

		public static SqlExprBinary NotEquals(SqlExpr left, string text)
		{
			return NotEquals(left, (SqlExpr)Value(text));
		}

		public static SqlExprBinary NotEquals(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "<>", right);
		}

		public static SqlExprBinary Like(SqlExpr left, string text)
		{
			return Like(left, (SqlExpr)Value(text));
		}

		public static SqlExprBinary Like(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "LIKE", right);
		}

		public static SqlExprBinary NotLike(SqlExpr left, string text)
		{
			return NotLike(left, (SqlExpr)Value(text));
		}

		public static SqlExprBinary NotLike(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "NOT LIKE", right);
		}

		/// <summary>
		/// The right operand is an And node of the two bounds. If one bound is null, And returns
		/// the other bound alone.
		/// </summary>
		public static SqlExprBinary Between(SqlExpr what, SqlExpr lowerBound, SqlExpr upperBound)
		{
			return new SqlExprBinary(what, "BETWEEN", And(lowerBound, upperBound));
		}

		public static SqlExprBinary In(SqlExpr what, SqlExprIdentifier[] identifiers)
		{
			return new SqlExprBinary(what, "IN", new SqlExprIdentifierList(identifiers));
		}

		public static SqlExprBinary In(SqlExpr what, object[] values)
		{
			return new SqlExprBinary(what, "IN", new SqlExprValueList(values));
		}

		public static SqlExprBinary NotIn(SqlExpr what, SqlExprIdentifier[] identifiers)
		{
			return new SqlExprBinary(what, "NOT IN", new SqlExprIdentifierList(identifiers));
		}

		public static SqlExprBinary NotIn(SqlExpr what, string[] identifiers)
		{
			return new SqlExprBinary(what, "NOT IN", new SqlExprIdentifierList(identifiers));
		}

		public static SqlExprBinary NotIn(SqlExpr what, object[] values)
		{
			return new SqlExprBinary(what, "NOT IN", new SqlExprValueList(values));
		}

		public static SqlExprBinary Lesser(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "<", right);
		}

		public static SqlExprBinary LesserOrEqual(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "<=", right);
		}

		public static SqlExprBinary Greater(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, ">", right);
		}

		public static SqlExprBinary GreaterOrEqual(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, ">=", right);
		}

		/// <summary>
		/// Uses IS against a SqlExprValue holding null, because SQL's = never matches NULL.
		/// </summary>
		public static SqlExprBinary IsNull(SqlExpr left)
		{
			return new SqlExprBinary(left, "IS", new SqlExprValue(null));
		}

		public static SqlExprBinary IsNotNull(SqlExpr left)
		{
			return new SqlExprBinary(left, "IS NOT", new SqlExprValue(null));
		}

		public SqlExprBinary IsNull()
		{
			return IsNull(this);
		}

		public SqlExprBinary IsNotNull()
		{
			return IsNotNull(this);
		}

		/// <summary>
		/// Example: folding c1 and c2 from a null start gives And(null, c1) = c1, then And(c1, c2)
		/// = c1 AND c2. The object casts keep these null tests from calling the overloaded ==,
		/// which would build a node instead of comparing.
		/// </summary>
		public static SqlExpr And(SqlExpr left, SqlExpr right)
		{
			if ((object)left == null)
			{
				return right;
			}
			if ((object)right == null)
			{
				return left;
			}
			return new SqlExprBinary(left, "AND", right);
		}

		public static SqlExpr Or(SqlExpr left, SqlExpr right)
		{
			if ((object)left == null)
			{
				return right;
			}
			if ((object)right == null)
			{
				return left;
			}
			return new SqlExprBinary(left, "OR", right);
		}

		public static SqlExpr Add(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "+", right);
		}

		public static SqlExpr Substract(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "-", right);
		}

		public static SqlExpr Multiply(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "*", right);
		}

		public static SqlExpr Divide(SqlExpr left, SqlExpr right)
		{
			return new SqlExprBinary(left, "/", right);
		}

		public static SqlExpr operator &(SqlExpr left, SqlExpr right)
		{
			return And(left, right);
		}

		public static SqlExpr operator |(SqlExpr left, SqlExpr right)
		{
			return Or(left, right);
		}

		/// <summary>
		/// Returns a node, not bool, so reference tests on SqlExpr need a cast to object, as in And
		/// and ExprEquals.
		/// </summary>
		public static SqlExprBinary operator ==(SqlExpr left, SqlExpr right)
		{
			return Equals(left, right);
		}

		/// <summary>
		/// A right operand that is not an expression is wrapped in Value, so col == 5 compares the
		/// column with the literal 5.
		/// </summary>
		public static SqlExprBinary operator ==(SqlExpr left, object right)
		{
			return Equals(left, (SqlExpr)Value(right));
		}

		public static SqlExprBinary operator !=(SqlExpr left, SqlExpr right)
		{
			return NotEquals(left, right);
		}

		public static SqlExprBinary operator !=(SqlExpr left, object right)
		{
			return NotEquals(left, (SqlExpr)Value(right));
		}

		public static SqlExprBinary operator <(SqlExpr left, SqlExpr right)
		{
			return Lesser(left, right);
		}

		public static SqlExprBinary operator <(SqlExpr left, object right)
		{
			return Lesser(left, Value(right));
		}

		public static SqlExprBinary operator <=(SqlExpr left, SqlExpr right)
		{
			return LesserOrEqual(left, right);
		}

		public static SqlExprBinary operator <=(SqlExpr left, object right)
		{
			return LesserOrEqual(left, Value(right));
		}

		public static SqlExprBinary operator >(SqlExpr left, SqlExpr right)
		{
			return Greater(left, right);
		}

		public static SqlExprBinary operator >(SqlExpr left, object right)
		{
			return Greater(left, Value(right));
		}

		public static SqlExprBinary operator >=(SqlExpr left, SqlExpr right)
		{
			return GreaterOrEqual(left, right);
		}

		public static SqlExprBinary operator >=(SqlExpr left, object right)
		{
			return GreaterOrEqual(left, Value(right));
		}

		/// <summary>
		/// An explicit cast from string yields an identifier: (SqlExpr)"Name" is a column
		/// reference, not a string literal.
		/// </summary>
		public static explicit operator SqlExpr(string column)
		{
			return Column(column);
		}

		public SqlExpr As(string alias)
		{
			return new SqlExprAlias(this, alias);
		}

		public abstract StringBuilder ToStringBuilder();

		public override string ToString()
		{
			return ToStringBuilder().ToString();
		}

		public override bool Equals(object obj)
		{
			return ExprEquals(this, (SqlExpr)obj);
		}

		/// <summary>
		/// Null equals only null, and the same reference is always equal. Differing runtime types
		/// are unequal. Otherwise exp1's typed Equals(SqlExpr) decides, so that override can rely
		/// on other having its own type.
		/// </summary>
		protected static bool ExprEquals(SqlExpr exp1, SqlExpr exp2)
		{
			if ((object)exp1 == null)
			{
				return (object)exp2 == null;
			}
			if ((object)exp1 == (object)exp2)
			{
				return true;
			}
			if (exp1.GetType() != exp2.GetType())
			{
				return false;
			}
			return exp1.Equals(exp2);
		}

		/// <summary>
		/// A constant hash keeps equal expressions in the same bucket, whatever fields a subclass
		/// compares in Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}

		/// <summary>
		/// Subclasses compare their own fields here. When this is reached through Equals(object),
		/// ExprEquals has already handled null and type mismatch.
		/// </summary>
		public abstract bool Equals(SqlExpr other);
	}
}
