namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
   using System.Linq;
   using System.Text;

   /// <summary>
   /// Represents a binary SQL expression with left and right operand. 
   /// </summary>
   public class SqlExprBinary : SqlExpr
   {
      /// <summary>
      /// The left operand.
      /// </summary>
      private readonly SqlExpr _left;
      /// <summary>
      /// The right operand.
      /// </summary>
      private readonly SqlExpr _right;
      /// <summary>
      /// The operator.
      /// </summary>
      private readonly string _operator;

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprBinary"/> class.
      /// </summary>
      /// <param name="left">The left operand.</param>
      /// <param name="operator">The operator.</param>
      /// <param name="right">The right operand.</param>
      public SqlExprBinary(SqlExpr left, string @operator, SqlExpr right)
      {
         this._left = left;
         this._right = right;
         this._operator = @operator;
      }

      /// <summary>
      /// Gets the left operand.
      /// </summary>
      /// <value>
      /// The left operand.
      /// </value>
      public SqlExpr Left
      {
         get { return this._left; }
      }

      /// <summary>
      /// Gets the right operand.
      /// </summary>
      /// <value>
      /// The right operand.
      /// </value>
      public SqlExpr Right
      {
         get { return this._right; }
      }

      /// <summary>
      /// Creates a new instance of <see cref="StringBuilder"/> for SQL expression.
      /// </summary>
      /// <returns>
      /// An instance of <see cref="StringBuilder"/> for SQL expression.
      /// </returns>
      /// <remarks>
      /// Returned instance can be used for further expression building, where concatenation operation should be avoided during expression building.
      /// </remarks>
      public override StringBuilder ToStringBuilder()
      {
         // The result is always wrapped in parentheses, so nested binary expressions keep their
         // grouping without the caller adding any. For example, "a = 1" joined by AND with "b = 2"
         // renders as ((a = 1) AND (b = 2)).
         StringBuilder s = new StringBuilder();
         s.Append('(');
         // Operands are appended as objects, which relies on their ToString producing the SQL
         // text.
         s.Append(this._left);
         s.Append(" ");
         s.Append(this._operator);
         s.Append(" ");
         s.Append(this._right);
         s.Append(')');
         return s;
      }

      /// <summary>
      /// Determines whether the specified <see cref="SqlExpr"/> is equal to this instance. 
      /// </summary>
      /// <param name="other">Another <see cref="SqlExpr"/>.</param>
      /// <returns>
      /// <c>true</c> if the specified <see cref="SqlExpr"/> is equal to this instance; otherwise, <c>false</c>.
      /// </returns>
      public override bool Equals(SqlExpr other)
      {
         SqlExprBinary otherBinary = other as SqlExprBinary;
         // The operator is compared by exact, case-sensitive string equality, so "and" and "AND"
         // are different expressions here. Operands are compared through SqlExpr.ExprEquals, so a
         // null operand is passed there rather than dereferenced.
         return (object)otherBinary != null
            && otherBinary._operator == this._operator
            && SqlExpr.ExprEquals(this.Left, otherBinary.Left)
            && SqlExpr.ExprEquals(this.Right, otherBinary.Right);
      }

      /// <summary>
      /// Determines whether operator of this instance is the equality operator.
      /// </summary>
      /// <returns>
      ///   <c>true</c> if expression is equality expression; otherwise, <c>false</c>.
      /// </returns>
      public bool IsEqualityExpression()
      {
         // Only the exact "=" counts as equality. "==" or a padded " = " do not.
         return _operator == "=";
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         // The value mixes the base hash with the left, right and operator hashes using the factor
         // 397. Swapping left and right therefore usually changes the hash, in line with Equals
         // being order-sensitive.
         return (((((base.GetHashCode() * 397) ^ ((object)_left != null ? _left.GetHashCode() : 0)) * 397) ^ ((object)_right != null ? _right.GetHashCode() : 0)) * 397) ^ (_operator != null ? _operator.GetHashCode() : 0);
      }
   }

}
