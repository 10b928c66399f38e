/*
 * Describes the data table, keyed by part id and name. Its Value key maps to the "val" column,
 * which the Hpd create script declares as IMAGE.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Data : Table
    {
        public Data(string prefix) : base(prefix, "data")
        {
            IdPart = new TableColumnKey(TableName, "id_part");
            Name = new TableColumnKey(TableName, "name");
            Value = new TableColumnKey(TableName, "val");
        }

        public TableColumnKey IdPart { get; }
        public TableColumnKey Name { get; }
        public TableColumnKey Value { get; }
    }
}
