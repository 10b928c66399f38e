/*
 * Identifies a database column by table and column name, with value equality and hashing so it can
 * serve as a dictionary key. It also stands in for that column when SqlExpr conditions are built.
 * Because of that, its == and != build SQL expressions instead of comparing keys, so use Equals to
 * test whether two keys are the same.
 */
using System.Diagnostics;
using System.Text;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    /// <summary>
    /// Shows the virtual DebuggerDisplay property, so a subclass can add parts to the display.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay}")]
    public class TableColumnKey : DataKey, IDebuggerDisplayable
    {
        protected readonly string _table;
        protected readonly string _column;

        public string Table => _table;

        public string Column => _column;

        public TableColumnKey(string table, string column)
        {
            _table = table;
            _column = column;
        }

        public virtual string DebuggerDisplay => StringExtension.FormatMe("{0}.{1}", _table, _column);

        public override bool Equals(DataKey dataKey)
        {
            if (!(dataKey is TableColumnKey tableColumnNameKey))
                return false;

            // Matches any TableColumnKey, including a subclass, on ordinal-equal table and column;
            // two null names count as equal.
            return _table == tableColumnNameKey._table && _column == tableColumnNameKey._column;
        }

        public override int GetHashCode()
        {
            // A null table counts as 1, and a null column makes the whole hash 1. For example, a
            // null table with column "A" gives hash("A") ^ 37.
            int num1 = (_table?.GetHashCode() ?? 1) * 37;
            int? nullable = _column?.GetHashCode();
            return !nullable.HasValue
                ? 1
                : nullable.GetValueOrDefault() ^ num1;
        }

        /// <summary>
        /// The inner key does not override this, so a TableColumnInnerKey prints only table.column
        /// here, unlike its debugger display.
        /// </summary>
        public override string ToString()
        {
            return ToStringBuilder().ToString();
        }

        #region Keys as SQL expressions

        // A key stands for its column wherever a SqlExpr is expected. Compared with another key or
        // an expression it gives "column = column"; with any other value, "column = value".
        // Compared with the null literal it stays a null test (the NullLiteral overloads).
        public static implicit operator SqlExpr(TableColumnKey key) => SqlExpr.Column(key);
        /// <summary>
        /// The cast makes SqlExpr's operator apply; without it, this overload would call itself.
        /// </summary>
        public static SqlExprBinary operator ==(TableColumnKey key, SqlExpr right) => (SqlExpr)key == right;
        public static SqlExprBinary operator !=(TableColumnKey key, SqlExpr right) => (SqlExpr)key != right;
        public static SqlExprBinary operator ==(TableColumnKey key, object value) => (SqlExpr)key == value;
        public static SqlExprBinary operator !=(TableColumnKey key, object value) => (SqlExpr)key != value;
        public static SqlExprBinary operator <(TableColumnKey key, SqlExpr right) => (SqlExpr)key < right;
        public static SqlExprBinary operator >(TableColumnKey key, SqlExpr right) => (SqlExpr)key > right;
        public static SqlExprBinary operator <=(TableColumnKey key, SqlExpr right) => (SqlExpr)key <= right;
        public static SqlExprBinary operator >=(TableColumnKey key, SqlExpr right) => (SqlExpr)key >= right;
        public static SqlExprBinary operator <(TableColumnKey key, object value) => (SqlExpr)key < value;
        public static SqlExprBinary operator >(TableColumnKey key, object value) => (SqlExpr)key > value;
        public static SqlExprBinary operator <=(TableColumnKey key, object value) => (SqlExpr)key <= value;
        public static SqlExprBinary operator >=(TableColumnKey key, object value) => (SqlExpr)key >= value;
        /// <summary>
        /// ReferenceEquals is needed here, because writing key == null inside this operator would
        /// bind to this same overload and recurse.
        /// </summary>
        public static bool operator ==(TableColumnKey key, NullLiteral none) => ReferenceEquals(key, null);
        public static bool operator !=(TableColumnKey key, NullLiteral none) => !ReferenceEquals(key, null);
        /// <summary>
        /// These build SQL null tests, unlike key == null, which is a plain C# reference check.
        /// </summary>
        public SqlExprBinary IsNull() => SqlExpr.IsNull(this);
        public SqlExprBinary IsNotNull() => SqlExpr.IsNotNull(this);

        /// <summary>
        /// Never created: the null literal converts to it better than to SqlExpr or object, so
        /// `key == null` picks the bool overloads.
        /// </summary>
        public sealed class NullLiteral : SqlExpr
        {
            /// <summary>
            /// The private constructor has no factory, so the type can never be created and the
            /// none argument is always null.
            /// </summary>
            private NullLiteral() { }
            public override StringBuilder ToStringBuilder() => new StringBuilder("NULL");
            public override bool Equals(SqlExpr other) => other is NullLiteral;
        }

        #endregion

        public StringBuilder ToStringBuilder()
        {
            // A null name appends nothing, so a key with both names null renders as ".".
            var str = new StringBuilder();
            str.Append(_table);
            str.Append('.');
            str.Append(_column);
            return str;
        }
    }
}
