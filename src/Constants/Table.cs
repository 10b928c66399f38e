/*
 * Base for every table descriptor: stores the prefix and raw name, exposes TableName as their
 * concatenation, and builds AllColumns as a "*" key on that prefixed name.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants
{
    public abstract class Table
    {
        protected Table(string prefix, string tableName)
        {
            Prefix = prefix;
            TableNameRaw = tableName;
            AllColumns = new TableColumnKey(TableName, "*");
        }

        public TableColumnKey AllColumns { get; private set; }

        public string TableName => Prefix + TableNameRaw;
        public string TableNameRaw { get; }
        public string Prefix { get; }
    }
}
