using System.Collections.Generic;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    /// <summary>
    /// Compares only the table and column, whatever the runtime type, so inner keys on the same
    /// column count as equal here.
    /// </summary>
    public class TableColumnKeyComparer : IEqualityComparer<TableColumnKey>
    {
        public bool Equals(TableColumnKey x, TableColumnKey y)
        {
            // Two null keys are equal. A null key against a key whose table and column are both
            // null is also equal.
            if (x?.Table == y?.Table)
                return x?.Column == y?.Column;
            return false;
        }

        public int GetHashCode(TableColumnKey x)
        {
            // Uses only the table and column, matching Equals, and throws on a null key.
            return unchecked(((x.Table?.GetHashCode() ?? 0) * 397) ^ (x.Column?.GetHashCode() ?? 0));
        }
    }
}
