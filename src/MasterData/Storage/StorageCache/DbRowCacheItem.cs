/*
 * Holds the database rows loaded for one cached item, grouped into seven lists of SqlData by kind,
 * such as templates, properties, links and tags. The constructor gives every list an empty
 * instance, so callers can add or enumerate without a null check unless they assign null through a
 * setter.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageCache
{
    using System.Collections.Generic;
    using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

    public class DbRowCacheItem
    {
        public List<SqlData> FuncTemplates { get; set; }

        public List<SqlData> MappingInfoRecord { get; set; }

        public List<SqlData> Properties { get; set; }

        public List<SqlData> FreeProperties { get; set; }

        public List<SqlData> HpdLinks { get; set; }

        public List<SqlData> CpmLinks { get; set; }

        public List<SqlData> Tags { get; set; }

        public DbRowCacheItem()
        {
            this.FuncTemplates = new List<SqlData>();
            this.MappingInfoRecord = new List<SqlData>();
            this.Properties = new List<SqlData>();
            this.FreeProperties = new List<SqlData>();
            this.HpdLinks = new List<SqlData>();
            this.CpmLinks = new List<SqlData>();
            this.Tags = new List<SqlData>();
        }
    }
}
