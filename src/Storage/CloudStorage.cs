/*
 * Read-only storage whose parts come from a cloud API. The first access to an open fid fetches the
 * part XML through ApiHelper, parses it into an HdzPart and caches it per fid. Chunk bytes come
 * from BinaryDataConverter, which is built on a CloudMemoryStorage that also caches single chunks.
 * Open and close are mirrored into that memory storage, and the fid from the base open is later
 * used with it too, so both must hand out matching fids.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders.Cloud;
using QUADATO.Harness.StdProviders.Cloud.Conversion.Converters;
using QUADATO.Harness.StdProviders.Interfaces;
using QUADATO.Harness.StdProviders.MasterData;
using BinaryDataConverter = QUADATO.Harness.StdProviders.Cloud.Conversion.Converters.BinaryDataConverter;
using QUADATO.Harness.Core.Library.ImportExport.HdzImport;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.Storage
{
    public class CloudStorage : StorageRead<IStorageIdentifiable<GUIDVer>, GUIDVer>
    {
        private readonly ApiHelper _apiHelper;
        private readonly BinaryDataConverter _dataConverter;
        private readonly Dictionary<int, HdzPart> _partCache;
        private readonly CloudMemoryStorage _memoryStorage;

        public CloudStorage(Connection connection, ApiHelper apiHelper = null) : base(connection)
        {
            // The memory storage has to exist before the converter, which is constructed with it.
            _apiHelper = apiHelper ?? new ApiHelper(connection);
            _memoryStorage = new CloudMemoryStorage(connection);
            _dataConverter = new BinaryDataConverter(_memoryStorage);
            _partCache = new Dictionary<int, HdzPart>();
        }

        protected override IStorageIdentifiable<GUIDVer> GetPartId(GUIDVer guidVer)
        {
            return new FilePartId(guidVer);
        }

        public override int StorageOpenRead(GUIDVer guidVer)
        {
            int returnValue = base.StorageOpenRead(guidVer);
            // The memory storage's own fid result is discarded; only the base fid is returned.
            _memoryStorage.StorageOpenRead(guidVer);

            return returnValue;
        }

        public override void StorageClose(int fid, bool fileChanged)
        {
            // A fid of -1 returns at once, closing neither storage.
            if (fid == -1)
            {
                return;
            }

            base.StorageClose(fid, fileChanged);
            _memoryStorage.StorageClose(fid, fileChanged);
        }

        public override void StorageFillAllChunks(int fid, out FlexMemoryStream buffer, out Dictionary<string, PositionInfo> index)
        {
            var guidVer = GetCurrentFid(fid).Id;
            buffer = new FlexMemoryStream();
            index = new Dictionary<string, PositionInfo>();

            if (!guidVer.isValid())
            {
                return;
            }

            var part = GetPart(fid, guidVer);
            // Chunks are laid end to end: a 10-byte chunk then a 4-byte one get positions 0 and
            // 10, and the buffer ends at 14 bytes. Chunks with null data get no index entry.
            var position = 0;
            foreach (var chunk in _dataConverter.GetAllChunks(part, fid, this).Where(chunk => chunk.Value != null))
            {
                var chunkData = chunk.Value;
                index.Add(chunk.Key, new PositionInfo
                {
                    Length = chunkData.Length,
                    Position = position
                });

                buffer.Write(chunkData, 0, chunkData.Length);
                position += chunkData.Length;
            }
        }

        public override byte[] StorageGetDataBuffer(int fid, string name, bool onlyQuickAccess)
        {
            var guidVer = GetCurrentFid(fid).Id;

            if (!guidVer.isValid())
            {
                return null;
            }

            // The memory cache is checked first. A null or empty chunk counts as a miss, is
            // fetched from the parsed part and saved into memory, so later reads skip the
            // converter. onlyQuickAccess is not consulted.
            var chunk = _memoryStorage.StorageGetDataBuffer(fid, name);
            if (chunk == null || chunk.IsEmpty())
            {
                chunk = _dataConverter.GetChunk(GetPart(fid, guidVer), fid, name);
                _memoryStorage.StorageSaveImmediately(fid, name, chunk, false);
            }

            return chunk;
        }

        protected override List<string> GetAllChunks(IStorageIdentifiable<GUIDVer> partId, bool fastAccess)
        {
            if (!partId.IsValid())
            {
                return new List<string>(0);
            }

            if (fastAccess)
            {
                // With fastAccess the list is always empty, even for an open part.
                return new List<string>();
            }

            // The part must already be open for read; otherwise no fid exists to look up its
            // cached HdzPart.
            if (!_fidReadDictionary.TryGetBySecond(partId, out var fid))
            {
                return new List<string>(0);
            }

            return _dataConverter.GetAllChunkNames(GetPart(fid, partId.Id), fid, this).ToList();
        }

        protected override void AfterStorageClose(int fid, IStorageIdentifiable<GUIDVer> partId)
        {
            // Drops the parsed part, so this fid no longer maps to any cached HdzPart.
            _partCache.Remove(fid);
        }

        private HdzPart GetPart(int fid, GUIDVer guidVer)
        {
            _partCache.TryGetValue(fid, out var cachedPart);
            if (cachedPart != null)
            {
                return cachedPart;
            }

            var part = HdzPartParser.ParsePart(_apiHelper?.GetXmlPart(guidVer), guidVer);
            _partCache.Add(fid, part);
            return part;
        }
    }
}
