/*
 * Describes the link table. Each row points from a parent id to a part given by name, variant,
 * version and category, and also holds type, count, unit and placement. The Hpd create script
 * defaults count and unit to 1.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Link : Table
    {
        public Link(string prefix) : base(prefix, "link")
        {
            Id = new TableColumnKey(TableName, "id");
            IdParent = new TableColumnKey(TableName, "id_parent");
            PartName = new TableColumnKey(TableName, "partname");
            Variant = new TableColumnKey(TableName, "variant");
            Version = new TableColumnKey(TableName, "version");
            Category = new TableColumnKey(TableName, "category");
            Type = new TableColumnKey(TableName, "type");
            Count = new TableColumnKey(TableName, "count");
            Unit = new TableColumnKey(TableName, "unit");
            Placement = new TableColumnKey(TableName, "placement");
        }

        /// <summary>
        /// Plain string constants, not column keys, so they carry no table prefix and are not tied
        /// to any catalog.
        /// </summary>
        public const string PrimaryKey = "PK_link";
        public const string IdChild_Removed = "id_child";

        public TableColumnKey Id { get; }
        public TableColumnKey IdParent { get; }
        public TableColumnKey PartName { get; }
        public TableColumnKey Variant { get; }
        public TableColumnKey Version { get; }
        public TableColumnKey Category { get; }
        public TableColumnKey Type { get; }
        public TableColumnKey Count { get; }
        public TableColumnKey Unit { get; }
        public TableColumnKey Placement { get; }
    }
}
