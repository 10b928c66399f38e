/*
 * Adds write access on top of read storage. Fids opened for writing are tracked in a bidirectional
 * fid-to-part map next to the inherited read map, and lookup, existence checks and removal consult
 * both maps. A part can have only one write fid at a time. Subclasses supply the actual saving:
 * whole-chunk immediate saves and the begin, save and end streaming sequence.
 */
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders.Interfaces;

namespace QUADATO.Harness.StdProviders.Storage
{
	public abstract class StorageReadWrite<T,U> : StorageRead<T,U>,IStorage where T : IStorageIdentifiable<U>
	{
		/// <summary>
		/// Bidirectional, so both fid-to-part lookups and the check whether a part already has a
		/// write fid are direct.
		/// </summary>
		protected readonly DictionaryBidirectional<int, T> _fidWriteDictionary;
		protected StorageReadWrite(Connection connection) : base(connection)
		{
			_fidWriteDictionary = new DictionaryBidirectional<int, T>();
		}


		public virtual int StorageOpenWrite(GUIDVer guidVer)
		{
			int fid;
			T partId;
			// Returns -1 when the part already has a write fid.
			if(!StorageOpenForReadWrite(guidVer, out fid, out partId)) return -1;
			_fidWriteDictionary.Add(fid, partId);
			_fidGuidVerDictionary.Add(fid, guidVer);
			return fid;
		}

		public virtual bool StorageCopyData(GUIDVer source, GUIDVer target)
		{
			var sourceFid = StorageOpenRead(source);
			var targetFid = StorageOpenWrite(target);
			var copied = false;
			// Both fids are passed to StorageClose whether or not the copy ran.
			if(sourceFid != -1 && targetFid != -1) {
				copied = true;
				foreach(var chunk in GetChunksForCopy(sourceFid))
					StorageSaveImmediately(targetFid, chunk, StorageGetDataBuffer(sourceFid, chunk), false);
			}
			StorageClose(sourceFid);
			StorageClose(targetFid);
			return copied;
		}

		public virtual IEnumerable<string> GetChunksForCopy(int partFid)
		{
			return StorageGetAllParts(partFid);
		}

		public virtual bool IsFidOpenForWrite(int fid)
		{
			return _fidWriteDictionary?.ContainsFirst(fid) ?? false;
		}

		protected override bool IsFidExisting(int fid)
		{
			return base.IsFidExisting(fid) || _fidWriteDictionary.ContainsFirst(fid);
		}

		protected override T GetCurrentFid(int fid)
		{
			T partId, partIdWrite;
			var read = _fidReadDictionary.TryGetByFirst(fid, out partId);
			var write = _fidWriteDictionary.TryGetByFirst(fid, out partIdWrite);
			if(!read && !write) throw new IOException("This FID is not opened or is not opened for reading nor writing");
			// If a fid appears in both maps, the read mapping wins.
			return read ? partId : partIdWrite;
		}

		protected override bool RemoveFid(int fid, out T partId)
		{
			// Only one mapping is removed, with the read map checked first.
			if(_fidReadDictionary.TryGetByFirst(fid, out partId)) {
				_fidReadDictionary.RemoveByFirst(fid);
				_fidGuidVerDictionary.Remove(fid);
			} else if(_fidWriteDictionary.TryGetByFirst(fid, out partId)) {
				_fidWriteDictionary.RemoveByFirst(fid);
				_fidGuidVerDictionary.Remove(fid);
			} else return false;
			return true;
		}

		public abstract void StorageFlush(int fid);

		public abstract void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess);


		protected virtual T CheckFidForWriting(int fid)
		{
			// An unknown fid gives the invalid part id rather than throwing, while a fid open only
			// for reading throws.
			if(!IsFidExisting(fid)) return GetInvalidPartId();
			T partId;
			if(!_fidWriteDictionary.TryGetByFirst(fid, out partId))
				throw new IOException("This FID is not opened or is not opened for writing.");
			return partId;
		}

		protected bool StorageOpenForReadWrite(GUIDVer guidVer, out int fid, out T partId)
		{
			StorageOpenForRead(guidVer, out fid, out partId);
			int writeFid;
			// Refuses with fid -1 if the part is already mapped to a write fid.
			if(_fidWriteDictionary.TryGetBySecond(partId, out writeFid)) {
				fid = -1;
				return false;
			}
			return true;
		}

		public abstract void StorageEndSave(int fid, string name);
		public abstract void StorageBeginSave(int fid, string name, int chunkLen);

		public abstract void StorageSave(int fid, string name, byte[] data, int validDataCount);

		protected virtual T GetInvalidPartId()
		{
			// For a reference type this is null; SqlStorage overrides it to return id -1.
			return default(T);
		}
	}
}
