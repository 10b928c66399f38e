/*
 * Names the Address table's columns as read-only keys; each key pairs the TableName set by the
 * Table base constructor with a fixed column name.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Address : Table
    {
        public Address(string prefix) : base(prefix, "Address")
        {
            // TableName is ready here because the base constructor runs before this body.
            Id = new TableColumnKey(TableName, "id");
            ShortName = new TableColumnKey(TableName, "shortname");
            LongName = new TableColumnKey(TableName, "longname");
            Class = new TableColumnKey(TableName, "class");
        }
        public TableColumnKey Id { get; }
        public TableColumnKey ShortName { get; }
        public TableColumnKey LongName { get; }
        public TableColumnKey Class { get; }
    }
}
