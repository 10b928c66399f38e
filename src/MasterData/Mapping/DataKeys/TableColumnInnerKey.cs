/*
 * Extends a table-column key with a third inner name, and the debugger shows it as
 * table.column.inner.
 */
using System;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    public sealed class TableColumnInnerKey : TableColumnKey
    {
        private readonly string _inner;

        public TableColumnInnerKey(string table, string column, string inner) : base(table, column)
        {
            _inner = inner;
        }

        public override string DebuggerDisplay => StringExtension.FormatMe("{0}.{1}.{2}", _table, _column, _inner);

        public override bool Equals(DataKey dataKey)
        {
            if (!(dataKey is TableColumnInnerKey tableColumnNameKey))
                return false;

            // The type test above lets base.Equals match, so table, column and inner are all
            // compared.
            return base.Equals(dataKey) && _inner == tableColumnNameKey._inner;
        }

        public override int GetHashCode()
        {
            int num1 = base.GetHashCode() * 53;
            int? nullable = _inner?.GetHashCode();
            // A null inner gives the fixed hash 1. All such keys collide, but the hash stays
            // consistent with Equals.
            return !nullable.HasValue
                ? 1
                : nullable.GetValueOrDefault() ^ num1;
        }
    }
}
