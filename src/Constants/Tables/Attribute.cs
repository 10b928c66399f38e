/*
 * Names the four columns of the Attribute table as keys built from the TableName set up by the
 * base constructor.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Attribute : Table
    {
        public Attribute(string prefix) : base(prefix, "Attribute")
        {
            Class = new TableColumnKey(TableName, "class");
            Id = new TableColumnKey(TableName, "id");
            Position = new TableColumnKey(TableName, "pos");
            // Value is stored in the column "val", not "value".
            Value = new TableColumnKey(TableName, "val");
        }
        public TableColumnKey Class { get; }
        public TableColumnKey Id { get; }
        public TableColumnKey Position { get; }
        public TableColumnKey Value { get; }
    }
}
