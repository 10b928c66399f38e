namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.Linq;
   using System.Text;
   using QUADATO.Harness.Common.Extensions;

   /// <summary>
   /// Represents a unary SQL expression with one operand. 
   /// </summary>
   public abstract class SqlExprUnary : SqlExpr
   {
   }

   /// <summary>
   /// Represents a raw SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprRaw : SqlExprUnary
   {
      /// <summary>
      /// The expression.
      /// </summary>
      private readonly string _expr;

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprRaw"/> class.
      /// </summary>
      /// <param name="expr">The expression.</param>
      public SqlExprRaw(string expr)
      {
         this._expr = expr;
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
         // The raw text is emitted exactly as given, with no quoting or escaping.
         return new StringBuilder(_expr);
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
         SqlExprRaw otherRaw = other as SqlExprRaw;
         // Raw expressions compare through StringExtension.Match, while GetHashCode uses the
         // ordinary string hash. If Match ignores case, two equal raw expressions can hash
         // differently.
         return (object)otherRaw != null
            && StringExtension.Match(otherRaw._expr, this._expr, true, true, null);
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         return (base.GetHashCode() * 397) ^ (_expr != null ? _expr.GetHashCode() : 0);
      }
   }

   /// <summary>
   /// Represents a named identifier SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprIdentifier : SqlExprUnary
   {
      /// <summary>
      /// The identifier.
      /// </summary>
      private readonly string _identifier;

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprIdentifier"/> class.
      /// </summary>
      /// <param name="identifier">The identifier.</param>
      public SqlExprIdentifier(string identifier)
      {
         this._identifier = identifier;
      }

      /// <summary>
      /// Gets the identifier.
      /// </summary>
      /// <value>
      /// The identifier.
      /// </value>
      public virtual string Identifier
      {
         get { return this._identifier; }
      }

      /// <summary>
      /// Creates a SQL identifier <see cref="in"/> SQL value list expression.
      /// </summary>
      /// <remarks>
      /// That is <code>this IN(values)</code> or <code>this IN(v1, ...)</code>.
      /// </remarks>
      /// <param name="values">The values.</param>
      /// <returns>
      /// New instance of SQL expression.
      /// </returns>
      public SqlExprBinary In(object[] values)
      {
         return SqlExpr.In(this, values);       
      }

      /// <summary>
      /// Creates a SQL identifier <see cref="NOT"/><see cref="IN"/> SQL value list expression.
      /// </summary>
      /// <remarks>
      /// That is <code>this NOT IN(values)</code> or <code>this NOT IN(v1, ...)</code>.
      /// </remarks>
      /// <param name="values">The values.</param>
      /// <returns>
      /// New instance of SQL expression.
      /// </returns>
      public SqlExprBinary NotIn(object[] values)
      {
         return SqlExpr.NotIn(this, values);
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
         // The Identifier property is used rather than the field, so subclasses such as
         // SqlExprTableColumn render their own key text.
         return SqlHelper.FormatIdentifier(this.Identifier);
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
         SqlExprIdentifier otherIdentifier = other as SqlExprIdentifier;
         // Equality reads the field rather than the Identifier property. Any override of that
         // property therefore takes no part here.
         return (object)otherIdentifier != null && StringExtension.Match(otherIdentifier._identifier, this._identifier, true, true, null);
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         return (base.GetHashCode() * 397) ^ (_identifier != null ? _identifier.GetHashCode() : 0);
      }
   }

   /// <summary>
   /// Represents a named identifier list SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprIdentifierList : SqlExpr
   {
      /// <summary>
      /// The identifiers.
      /// </summary>
      private readonly SqlExprIdentifier[] _identifiers;

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprIdentifierList"/> class.
      /// </summary>
      /// <param name="identifiers">The identifiers.</param>
      public SqlExprIdentifierList(params string[] identifiers)
      {
         // A null identifiers array throws here. An empty array is accepted, but ToStringBuilder
         // cannot render it.
         this._identifiers = new SqlExprIdentifier[identifiers.Length];
         int i = 0;
         foreach (string identifier in identifiers)
         {
            _identifiers[i++] = new SqlExprIdentifier(identifier);
         }
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprIdentifierList"/> class.
      /// </summary>
      /// <param name="identifiers">The identifiers.</param>
      public SqlExprIdentifierList(params SqlExprIdentifier[] identifiers)
      {
         // The caller's array is kept as is, not copied. Later changes to it change this
         // expression.
         this._identifiers = identifiers;
      }

      /// <summary>
      /// Creates a new instance of <see cref="StringBuilder"/> for SQL expression.
      /// </summary>
      /// <returns>An instance of <see cref="StringBuilder"/> for SQL expression.</returns>
      /// <remarks>
      /// Returned instance can be used for further expression building, where concatenation operation should be avoided during expression building.
      /// </remarks>
      public override StringBuilder ToStringBuilder()
      {
         StringBuilder idList = new StringBuilder();
         idList.Append('(');
         foreach (var identifier in _identifiers)
         {
            idList.Append(identifier);
            idList.Append(',');
         }

         // This drops the trailing comma. With no identifiers, it removes the opening parenthesis
         // instead and the output is just ")".
         idList.Remove(idList.Length - 1, 1);
         idList.Append(')');
         return idList;
      }

      /// <summary>
      /// Determines whether the specified <see cref="SqlExpr" /> is equal to this instance. 
      /// </summary>
      /// <param name="other">Another <see cref="SqlExpr" />.</param>
      /// <returns>
      ///   <c>true</c> if the specified <see cref="SqlExpr" /> is equal to this instance; otherwise, <c>false</c>.
      /// </returns>
      public override bool Equals(SqlExpr other)
      {
         SqlExprIdentifierList otherIdList = other as SqlExprIdentifierList;
         if ((object)otherIdList == null)
         {
            return false;
         }

         // Order matters: (a,b) and (b,a) are not equal.
         return _identifiers.SequenceEqual(otherIdList._identifiers);
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         // The sum ignores order, so permuted lists collide even though they are unequal. The
         // sum is unchecked arithmetic, so a large total wraps.
         return _identifiers.Aggregate(0, (hash, identifier) => unchecked(hash + identifier.GetHashCode()));
      }
   }

   /// <summary>
   /// Represents a table column SQL identifier expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprTableColumn : SqlExprIdentifier
   {
      #region Fields
      /// <summary>
      /// The table-column key (virtual column name).
      /// </summary>
      private readonly QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys.TableColumnKey _key;
      #endregion

      #region Constructors
      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprTableColumn"/> class.
      /// </summary>
      /// <param name="key">The table-column key.</param>
      public SqlExprTableColumn(QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys.TableColumnKey key)
         : base(key.Column)
      {
         // The base receives only key.Column, but rendering uses Identifier, which returns the
         // whole key's ToString().
         this._key = key;
      }
      #endregion

      #region Properties
      /// <summary>
      /// Gets the identifier.
      /// </summary>
      /// <value>
      /// The identifier.
      /// </value>
      public override string Identifier
      {
         get { return this._key.ToString(); }
      }
      #endregion

      #region Overrides
      /// <summary>
      /// Determines whether the specified <see cref="SqlExpr"/> is equal to this instance. 
      /// </summary>
      /// <param name="other">Another <see cref="SqlExpr"/>.</param>
      /// <returns>
      /// <c>true</c> if the specified <see cref="SqlExpr"/> is equal to this instance; otherwise, <c>false</c>.
      /// </returns>
      public override bool Equals(SqlExpr other)
      {
         SqlExprTableColumn otherColumn = other as SqlExprTableColumn;
         // A column with a null key equals every other SqlExprTableColumn. This is not symmetric
         // with a non-null key.
         return (object)otherColumn != null && ((otherColumn._key != null && otherColumn._key.Equals(_key)) || _key == null);
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         return (base.GetHashCode() * 397) ^ (_key != null ? _key.GetHashCode() : 0);
      }
      #endregion
   }
}
