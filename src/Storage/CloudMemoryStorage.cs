/*
 * Memory-backed storage keyed by GUIDVer, which CloudStorage uses as its chunk cache. Both classes
 * map each GUIDVer to a FilePartId, whose validity is simply the GUIDVer's own isValid result.
 */
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.ModelData;
using QUADATO.Harness.StdProviders.Cloud;
using QUADATO.Harness.StdProviders.Cloud.Conversion.Converters;
using QUADATO.Harness.StdProviders.Interfaces;

namespace QUADATO.Harness.StdProviders.Storage
{
    public class CloudMemoryStorage : MemoryStorage<IStorageIdentifiable<GUIDVer>, GUIDVer>
    {
        public CloudMemoryStorage(Connection connection) : base(connection)
        {
        }

        protected override IStorageIdentifiable<GUIDVer> GetPartId(GUIDVer guidVer)
        {
            return new FilePartId(guidVer);
        }
    }

    /// <summary>
    /// Part key that wraps a GUIDVer unchanged; Id stays settable after construction.
    /// </summary>
    public class FilePartId : PartId<GUIDVer>
    {
        public FilePartId(GUIDVer id)
        {
            Id = id;
        }

        public override GUIDVer Id { get; set; }

        public override bool IsValid()
        {
            return Id.isValid();
        }
    }
}
