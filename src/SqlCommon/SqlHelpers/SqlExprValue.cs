namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Text;
   using QUADATO.Harness.Common.Extensions;

   /// <summary>
   /// Represents a simple value SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprValue : SqlExprUnary
   {
      #region Fields
      /// <summary>
      /// The value.
      /// </summary>
      private readonly object _value;
      #endregion

      #region Properties
      /// <summary>
      /// Exposes the raw value so that list rendering can format each value without any per-value
      /// extras such as a collation.
      /// </summary>
      public object InternalValue
      {
         get { return this._value; }
      }
      #endregion

      #region Constructors
      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprValue"/> class.
      /// </summary>
      /// <param name="value">The value.</param>
      public SqlExprValue(object value)
      {
         this._value = value;
      }
      #endregion

      #region Overrides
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
         // Quoting and escaping of the value are left to SqlHelper.FormatValue.
         return new StringBuilder(SqlHelper.FormatValue(_value));
      }

      /// <summary>
      /// Creates a SQL value <see cref="in"/> SQL identifier list expression.
      /// </summary>
      /// <remarks>
      /// That is <code>this IN(identifiers)</code>.
      /// </remarks>
      /// <param name="identifiers">The identifiers.</param>
      /// <returns>New instance of SQL expression.</returns>
      public SqlExprBinary In(params SqlExprIdentifier[] identifiers)
      {
         return SqlExpr.In(this, identifiers);
      }

      /// <summary>
      /// Creates a SQL value <see cref="NOT"/><see cref="IN"/> SQL identifier list expression.
      /// </summary>
      /// <remarks>
      /// That is <code>this NOT IN(identifiers)</code>.
      /// </remarks>
      /// <param name="identifiers">The identifiers.</param>
      /// <returns>New instance of SQL expression.</returns>
      public SqlExprBinary NotIn(params SqlExprIdentifier[] identifiers)
      {
         return SqlExpr.NotIn(this, identifiers);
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
         SqlExprString otherString = other as SqlExprString;
         if ((object)otherString != null)
         {
            // Comparison against a string expression is handed to SqlExprString, so its collation
            // is taken into account.
            return otherString.Equals(this);
         }

         SqlExprValue otherValue = other as SqlExprValue;
         return ValueExprEquals(this, otherValue);
      }

      /// <summary>
      /// Value expression equals.
      /// </summary>
      /// <param name="thisSEV">The current value expression.</param>
      /// <param name="otherSEV">Other value expression.</param>
      /// <returns><c>True</c> if expressions are equal; otherwise <c>false</c>.</returns>
      protected static bool ValueExprEquals(SqlExprValue thisSEV, SqlExprValue otherSEV)
      {
         bool thisIsNull = (object)thisSEV == null;
         bool otherIsNull = (object)otherSEV == null;
         // Two missing expressions are equal. Otherwise both must exist and hold equal values,
         // or both hold null.
         return (thisIsNull && otherIsNull
            || (!thisIsNull && !otherIsNull && (otherSEV._value != null && otherSEV._value.Equals(thisSEV._value)
            || thisSEV._value == null && otherSEV._value == null)));
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         // The hash covers only the base hash and the value. A boxed 1 and 1L are unequal but may
         // hash alike.
         return (base.GetHashCode() * 397) ^ (_value != null ? _value.GetHashCode() : 0);
      }
      #endregion
   }

   /// <summary>
   /// Represents a string SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class (e.g. <see cref="SqlExpr.String"/>).
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprString : SqlExprValue
   {
      #region Fields
      /// <summary>
      /// The default character set.
      /// </summary>
      private const string DefaultCharSet = "Latin1_General";
      /// <summary>
      /// The collation suffix.
      /// </summary>
      private readonly string _collation;
      #endregion

      #region Constructors
      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprString"/> class.
      /// </summary>
      /// <param name="value">The value.</param>
      /// <param name="caseSensitive">if set to <c>true</c> search is case sensitive.</param>
      /// <param name="collationDesignator">Specifies the SQL collation designator. See <c>http://technet.microsoft.com/en-us/library/ms144250.aspx#CD</c> for more details.</param>
      public SqlExprString(string value, bool caseSensitive, string collationDesignator = "Latin1_General")
         : this(value, "{0}_{1}".FormatMe(collationDesignator, caseSensitive ? "CS_AS" : "CI_AI"))
      {
      }
      #endregion

      #region Overrides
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
         StringBuilder s = base.ToStringBuilder();
         // A null or blank collation leaves the plain formatted value with no COLLATE clause.
         if (_collation.IsNullOrWhiteSpace())
         {
            return s;
         }

         s.Append(" COLLATE ");
         s.Append(_collation);
         return s;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprString"/> class.
      /// </summary>
      /// <param name="value">The value.</param>
      /// <param name="collation">The SQL collation suffix.</param>
      public SqlExprString(string value, string collation)
         : base(value)
      {
         this._collation = collation;
      }
      #endregion

      #region Overrides
      /// <summary>
      /// Determines whether the specified <see cref="SqlExpr" /> is equal to this instance. 
      /// </summary>
      /// <param name="other">Another <see cref="SqlExpr" />.</param>
      /// <returns>
      /// <c>true</c> if the specified <see cref="SqlExpr" /> is equal to this instance; otherwise, <c>false</c>.
      /// </returns>
      public override bool Equals(SqlExpr other)
      {
         SqlExprString otherString = other as SqlExprString;
         // There are two paths. A plain value equals this only when this has no collation. Between
         // strings, the values must match and the collations match, or the other string has none.
         return ((object)otherString == null && base.Equals(other) && _collation.IsNullOrEmpty()
            || (object)otherString != null && ValueExprEquals(this, otherString) && (_collation != null && StringExtension.Match(_collation, otherString._collation, true, true, null) || otherString._collation == null));
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         return (base.GetHashCode() * 397) ^ (_collation != null ? _collation.GetHashCode() : 0);
      }
      #endregion
   }

   /// <summary>
   /// Represents a value list SQL expression. 
   /// </summary>
   /// <remarks>
   /// All expressions should be created by factory methods provided in <see cref="SqlExpr"/> class.
   /// It is preferred over using this class constructor directly.
   /// </remarks>
   public class SqlExprValueList : SqlExpr
   {
      /// <summary>
      /// The values.
      /// </summary>
      private readonly SqlExprValue[] _values;

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprValueList"/> class.
      /// </summary>
      /// <param name="values">The values.</param>
      public SqlExprValueList(params object[] values)
      {
         // Values that are already SqlExprValue are reused rather than wrapped again.
         this._values = new SqlExprValue[values.Length];
         int i = 0;
         foreach (var value in values)
         {
            var sev = value as SqlExprValue ?? new SqlExprValue(value);
            _values[i++] = sev;
         }
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SqlExprValueList"/> class.
      /// </summary>
      /// <param name="values">The values.</param>
      public SqlExprValueList(params SqlExprValue[] values)
      {
         this._values = values;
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
         StringBuilder valueList = new StringBuilder();
         valueList.Append('(');
         foreach (var value in _values)
         {
            // Only InternalValue is formatted, so the collation of a SqlExprString element is
            // dropped inside the list.
            valueList.Append(SqlHelper.FormatValue(value.InternalValue));
            valueList.Append(',');
         }

         // This removes the trailing comma. An empty list removes the "(" instead and renders as
         // ")".
         valueList.Remove(valueList.Length - 1, 1);
         valueList.Append(')');
         return valueList;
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
         SqlExprValueList otherValueList = other as SqlExprValueList;
         if ((object)otherValueList == null)
         {
            return false;
         }

         return _values.SequenceEqual(otherValueList._values);
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>
      /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
      /// </returns>
      public override int GetHashCode()
      {
         return _values.Aggregate(0, (hash, value) => unchecked(hash + value.GetHashCode()));
      }
   }
}
