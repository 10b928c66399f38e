/*
 * Describes the dbconfig table with its version and lastupdate column keys; the Hpd create script
 * makes version the primary key and lastupdate a float.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class DbConfig : Table
    {
        public DbConfig(string prefix) : base(prefix, "dbconfig")
        {
            Version = new TableColumnKey(TableName, "version");
            LastUpdate = new TableColumnKey(TableName, "lastupdate");
        }

        public TableColumnKey Version { get; }
        public TableColumnKey LastUpdate { get; }
    }
}
