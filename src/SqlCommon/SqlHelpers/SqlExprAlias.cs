namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
   using System;
   using System.Linq;
   using System.Text;

   /// <summary>
   /// Represents an aliased SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprAlias : SqlExpr
   {
      /// <summary>
      /// The identifier.
      /// </summary>
      private readonly SqlExpr _identifier;
      /// <summary>
      /// The alias.
      /// </summary>
      private readonly string _alias;

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprAlias"/> class.
      /// </summary>
      /// <param name="identifier">The identifier.</param>
      /// <param name="alias">The alias.</param>
      public SqlExprAlias(SqlExpr identifier, string alias)
      {
         this._identifier = identifier;
         this._alias = alias;
      }

      /// <summary>
      /// Gets the identifier.
      /// </summary>
      /// <value>
      /// The identifier.
      /// </value>
      public SqlExpr Identifier
      {
         get { return this._identifier; }
      }

      /// <summary>
      /// Gets the alias.
      /// </summary>
      /// <value>
      /// The alias.
      /// </value>
      public string Alias
      {
         get { return this._alias; }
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
         // This appends to the builder returned by the inner expression. That builder is assumed
         // to be a fresh one per call.
         StringBuilder s = _identifier.ToStringBuilder();
         s.Append(" AS ");
         // The alias is formatted as a column identifier, so it is quoted the same way as column
         // names.
         s.Append(SqlExpr.Column(_alias).ToStringBuilder());
         return s;
      }

      /// <summary>
      /// Determines whether the specified <see cref="SqlExpr"/> is equal to this instance. 
      /// </summary>
      /// <param name="other">Another expression.</param>
      /// <returns>
      /// <c>true</c> if the specified expression is equal to this instance; otherwise, <c>false</c>.
      /// </returns>
      public override bool Equals(SqlExpr other)
      {
         SqlExprAlias otherAlias = other as SqlExprAlias;
         if ((object)otherAlias == null)
         {
            return false;
         }

         // The alias is compared case-sensitively, unlike identifier equality.
         return this._identifier.Equals(otherAlias._identifier) && _alias == otherAlias._alias;
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         // This throws when the alias is null, even though Equals accepts a null alias.
         return this._identifier.GetHashCode() ^ (this._alias.GetHashCode() * 37);
      }
   }
}
