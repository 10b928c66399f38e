/*
 * Names the FreeProperty table's columns, one key per column, each tied to the TableName that the
 * base constructor sets from the given prefix and table name.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class FreeProperty : Table
    {
        public FreeProperty(string prefix) : base(prefix, "FreeProperty")
        {
            Id = new TableColumnKey(TableName, "id");
            Position = new TableColumnKey(TableName, "pos");
            Description = new TableColumnKey(TableName, "description");
            // Value maps to "val", the same column name the Attribute table uses.
            Value = new TableColumnKey(TableName, "val");
            Unit = new TableColumnKey(TableName, "unit");
        }
        public TableColumnKey Id { get; }
        public TableColumnKey Position { get; }
        public TableColumnKey Description { get; }
        public TableColumnKey Value { get; }
        public TableColumnKey Unit { get; }
    }
}
