/*
 * Names the two columns of the Option table, "name" and "value", as keys tied to its TableName.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Option : Table
    {
        public Option(string prefix) : base(prefix, "Option")
        {
            Name = new TableColumnKey(TableName, "name");
            // Value maps to "value" here, not to "val" as it does in Attribute and FreeProperty.
            Value = new TableColumnKey(TableName, "value");
        }
        public TableColumnKey Name { get; }
        public TableColumnKey Value { get; }
    }
}
