/*
 * Storage facade that forwards almost every storage, cache, geometry-import and fid-map call
 * unchanged to a MasterDataStorage. StorageCopyData is the one call that also uses the
 * MasterDataProvider: it loads the source part as a library entity and forces a load-save before
 * copying. The last group of members tolerates a null storage and returns fixed fallbacks; the
 * earlier ones call it directly.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.MasterData;
using QUADATO.Harness.StdProviders.Storage;

namespace QUADATO.Harness.StdProviders.Storage
{
    public class MasterDataProxyStorage : IStorage, IStorageRead, ICachedStorage, IStorageWithGeometryImport, IStorageWithFidMap
    {
        private readonly MasterDataProvider _provider;
        private readonly MasterDataStorage _storage;

        /// <summary>
        /// Neither argument is checked; provider is needed only by StorageCopyData.
        /// </summary>
        public MasterDataProxyStorage(MasterDataProvider provider, MasterDataStorage storage)
        {
            _provider = provider;
            _storage = storage;
        }

        /// <summary>
        /// Delegates the fid lookup, so callers holding the proxy see the same fids as the wrapped
        /// storage.
        /// </summary>
        public int GetCurrentFid(GUIDVer guidVer)
        {
            return _storage.GetCurrentFid(guidVer);
        }

        // IStorage Members
        public bool StorageContains(GUIDVer guidVer)
        {
            return _storage.StorageContains(guidVer);
        }

        /// <summary>
        /// Fids returned here are the wrapped storage's, so every fid-based call below passes them
        /// straight through.
        /// </summary>
        public int StorageOpenRead(GUIDVer guidVer)
        {
            return _storage.StorageOpenRead(guidVer);
        }

        public void StorageClose(int fid, bool fileChanged)
        {
            _storage.StorageClose(fid, fileChanged);
        }

        // IStorageRead Members
        public byte[] StorageGetDataBuffer(int fid, string name, bool onlyQuickAccess)
        {
            return _storage.StorageGetDataBuffer(fid, name, onlyQuickAccess);
        }

        public byte[] StorageGetDataBuffer(int fid, string name)
        {
            return _storage.StorageGetDataBuffer(fid, name);
        }

        /// <summary>
        /// Fills the caller's stream rather than returning a buffer.
        /// </summary>
        public void StorageGetDataBuffer(int fid, string name, System.IO.Stream streamtofill)
        {
            _storage.StorageGetDataBuffer(fid, name, streamtofill);
        }

        public List<string> StorageGetAllParts(int fid, bool fastAccess)
        {
            return _storage.StorageGetAllParts(fid, fastAccess);
        }

        public Dictionary<string, byte[]> StorageGetDataBuffers(int fid, List<string> names)
        {
            return _storage.StorageGetDataBuffers(fid, names);
        }

        public bool StorageValidateData(int fid, out string errmsg)
        {
            return _storage.StorageValidateData(fid, out errmsg);
        }

        public void StorageFillAllChunks(int fid, out FlexMemoryStream buffer, out Dictionary<string, PositionInfo> index)
        {
            _storage.StorageFillAllChunks(fid, out buffer, out index);
        }

        // ICachedStorage Members
        public int StorageOpenWrite(GUIDVer guidVer)
        {
            return _storage.StorageOpenWrite(guidVer);
        }

        public void StorageFlush(int fid)
        {
            _storage.StorageFlush(fid);
        }

        public void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess)
        {
            _storage.StorageSaveImmediately(fid, name, data, fastAccess);
        }

        public void StorageSave(int fid, string name, byte[] data, int validDataCount)
        {
            _storage.StorageSave(fid, name, data, validDataCount);
        }


        public void StorageBeginSave(int fid, string name, int chunkLen)
        {
            _storage.StorageBeginSave(fid, name, chunkLen);
        }

        public void StorageEndSave(int fid, string name)
        {
            _storage.StorageEndSave(fid, name);
        }

        /// <summary>
        /// The copy starts from originalPart.GuidVer, whatever GuidVer the entity built from the
        /// provider's part reports, not from the source argument itself.
        /// </summary>
        public bool StorageCopyData(GUIDVer source, GUIDVer target)
        {
            var part = _provider.GetPart(source);
            var originalPart = LibEntityFactory.CreateInstance(part);
            // Runs before the copy, so the storage copies the state left after
            // ForceLibEntityLoadSave with the provider.
            LibPartLoader.ForceLibEntityLoadSave(originalPart, _provider);

            return _storage.StorageCopyData(originalPart.GuidVer, target);
        }

        public bool IsChunkCached(int fid, string name)
        {
            return _storage.IsChunkCached(fid, name);
        }

        public bool IsChunkInPermanentStorage(int fid, string name)
        {
            return _storage.IsChunkInPermanentStorage(fid, name);
        }

        public GeometryImportStatus GetImportStatus(int currentFid)
        {
            return _storage.GetImportStatus(currentFid);
        }

        /// <summary>
        /// Forwarded as RemoveCachedValues for the same fid; no method named RemoveImportStatus is
        /// called on the storage.
        /// </summary>
        public void RemoveImportStatus(int currentFid)
        {
            _storage.RemoveCachedValues(currentFid);
        }

        /// <summary>
        /// With a null storage, this and IsFidOpenForWrite return false.
        /// </summary>
        public bool StorageIs3DGeometryImported(int fid)
        {
            return this._storage?.StorageIs3DGeometryImported(fid) ?? default;
        }

        public bool IsFidOpenForWrite(int fid)
        {
            return this._storage?.IsFidOpenForWrite(fid) ?? default;
        }

        /// <summary>
        /// A null storage yields this proxy's FidNotFound, which then falls back to int.MinValue.
        /// </summary>
        public int FidToFakeFid(int fid)
        {
            return this._storage?.FidToFakeFid(fid) ?? FidNotFound;
        }

        public int FakeFidToFid(int fakeFid)
        {
            return this._storage?.FakeFidToFid(fakeFid) ?? FidNotFound;
        }

        /// <summary>
        /// Sentinel for unmapped fids: the storage's own value, or int.MinValue without a storage.
        /// </summary>
        public int FidNotFound => this._storage?.FidNotFound ?? int.MinValue;

        /// <summary>
        /// Without a storage the result is GUIDVer.Empty rather than null.
        /// </summary>
        public GUIDVer GetGuidVerFromFid(int fid)
        {
            return this._storage?.GetGuidVerFromFid(fid) ?? GUIDVer.Empty;
        }
    }
}
