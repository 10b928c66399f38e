/*
 * Gives read access to stored parts through integer handles called fids. StorageOpenRead resolves
 * a GUIDVer to a part id through the subclass's GetPartId, falling back to CreateTemporaryPartId.
 * It then issues the next counter value as the fid and records the fid in two maps. Later reads
 * check the fid with CheckFidForReading. StorageClose removes both entries and then calls
 * AfterStorageClose. Subclasses supply the id lookup, the chunk listing and the raw buffer reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders.Interfaces;

namespace QUADATO.Harness.StdProviders.Storage
{
    public abstract class StorageRead<T, U> : IStorageRead
        where T : IStorageIdentifiable<U>
    {
        /// <summary>
        /// Maps fid to part id. A fid counts as open for reading only while it has an entry here.
        /// </summary>
        protected readonly DictionaryBidirectional<int, T> _fidReadDictionary;
        /// <summary>
        /// GUIDVer of each open fid, added and removed together with _fidReadDictionary.
        /// </summary>
        protected readonly Dictionary<int, GUIDVer> _fidGuidVerDictionary;
        protected readonly Connection _connection;
        /// <summary>
        /// Starts at 1 and rises by one on each open, and closed fids are never reused.
        /// </summary>
        private int _fidCounter;
        public abstract void StorageFillAllChunks(int fid, out FlexMemoryStream buffer,
            out Dictionary<string, PositionInfo> index);
        public abstract byte[] StorageGetDataBuffer(int fid, string name, bool onlyQuickAccess);

        protected StorageRead(Connection connection)
        {
            this._fidReadDictionary = new DictionaryBidirectional<int, T>();
            this._fidGuidVerDictionary = new Dictionary<int, GUIDVer>();
            this._connection = connection;
            this._fidCounter = 1;
        }

        public bool StorageContains(GUIDVer guidVer)
        {
            // True only when GetPartId finds a stored part. The temporary ids used by
            // StorageOpenRead do not count.
            return GetPartId(guidVer) != null;
        }
        public virtual int StorageOpenRead(GUIDVer guidVer)
        {
            int fid;
            T partId;
            if (!this.StorageOpenForRead(guidVer, out fid, out partId))
                return -1;

            // Add throws on a duplicate key, and the counter keeps each fid distinct.
            this._fidReadDictionary.Add(fid, partId);
            this._fidGuidVerDictionary.Add(fid, guidVer);

            return fid;
        }
        public virtual void StorageClose(int fid, bool fileChanged = false)
        {
            // A fid of -1 is ignored. Unknown fids also return quietly, so AfterStorageClose runs
            // only for fids that were actually removed.
            if (fid == -1)
                return;

            T partId;
            if (!RemoveFid(fid, out partId))
                return;

            this.AfterStorageClose(fid, partId);
        }

        public virtual List<string> StorageGetAllParts(int fid, bool fastAccess = false)
        {
            // GetCurrentFid throws IOException for a fid that is not open, before any chunk is
            // listed.
            return this.GetAllChunks(this.GetCurrentFid(fid), fastAccess);
        }

        public byte[] StorageGetDataBuffer(int fid, string name)
        {
            return this.StorageGetDataBuffer(fid, name, false);
        }

        public void StorageGetDataBuffer(int fid, string name, Stream streamtofill)
        {
            byte[] buffer = this.StorageGetDataBuffer(fid, name);
            // A null buffer leaves the stream untouched. Otherwise the whole buffer is written at
            // the stream's current position.
            if (buffer == null)
                return;
            
            streamtofill.Write(buffer, 0, buffer.Length);
        }

        public virtual bool StorageValidateData(int fid, out string errmsg)
        {
            // By default, any data passes validation with no message.
            errmsg = null;
            return true;
        }

        public virtual Dictionary<string, byte[]> StorageGetDataBuffers(int fid, List<string> names)
        {
            // Each name is read separately. A repeated name is read again and overwrites its
            // entry, and a null buffer is stored as a null value.
            Dictionary<string, byte[]> dictionary = new Dictionary<string, byte[]>(names.Count);
            foreach (string name in names)
            {
                byte[] buffer = this.StorageGetDataBuffer(fid, name);
                dictionary[name] = buffer;
            }
            return dictionary;
        }

        protected int GetFidId()
        {
            // Post-increment returns the current value: the first call gives 1, the next gives 2.
            return this._fidCounter++;
        }

        protected T CheckFidForReading(int fid)
        {
            T objectOfType;
            
            // Lookup by fid only. A missing fid throws IOException.
            if (!this._fidReadDictionary.TryGetByFirst(fid, out objectOfType))
                throw new IOException("This FID is not opened or is not opened for reading.");

            return objectOfType;
        }

        protected virtual T GetCurrentFid(int fid)
        {
            return this.CheckFidForReading(fid);
        }

        protected abstract T GetPartId(GUIDVer guidVer);

        protected abstract List<string> GetAllChunks(T partId, bool fastAccess);

        protected virtual bool IsFidExisting(int fid)
        {
            return this._fidReadDictionary.ContainsFirst(fid);
        }

        protected bool StorageOpenForRead(GUIDVer guidVer, out int fid, out T partId)
        {
            T part = GetPartId(guidVer);
            // When no stored part matches, the fid is bound to CreateTemporaryPartId's value,
            // which is default(T) unless overridden.
            partId = part == null ? CreateTemporaryPartId(guidVer) : part;
            fid = GetFidId();
            return true;
        }

        protected virtual T CreateTemporaryPartId(GUIDVer guidVer)
        {
            return default(T);
        }

        protected virtual void AfterStorageClose(int fid, T partId)
        {
            
        }

        protected virtual bool RemoveFid(int fid, out T partId)
        {
            // An unknown fid returns false and leaves both maps unchanged.
            if (!this._fidReadDictionary.TryGetByFirst(fid, out partId))
                return false;

            this._fidReadDictionary.RemoveByFirst(fid);
            this._fidGuidVerDictionary.Remove(fid);
            return true;
        }
    }
}
