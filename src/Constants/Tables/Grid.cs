/*
 * Names the Grid table's seven columns as keys built against the TableName from the base
 * constructor.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Grid : Table
    {
        public Grid(string prefix) : base(prefix, "Grid")
        {
            // PartId reads the table's "id" column, so it plays the role that the Id keys play in
            // the other tables.
            PartId = new TableColumnKey(TableName, "id");
            PropertyId = new TableColumnKey(TableName, "propertyid");
            PropertyIndex = new TableColumnKey(TableName, "propertyindex");
            // There are two value columns, "str_val" and "text_val", exposed as StrVal and
            // TextVal.
            StrVal = new TableColumnKey(TableName, "str_val");
            TextVal = new TableColumnKey(TableName, "text_val");
            Variant = new TableColumnKey(TableName, "variant");
            // UniqueId keeps the leading underscore of "_uniqueid".
            UniqueId = new TableColumnKey(TableName, "_uniqueid");
        }
        public TableColumnKey PartId { get; }
        public TableColumnKey PropertyId { get; }
        public TableColumnKey PropertyIndex { get; }
        public TableColumnKey StrVal { get; }
        public TableColumnKey TextVal { get; }
        public TableColumnKey Variant { get; }
        public TableColumnKey UniqueId { get; }
    }
}
