/*
 * Keeps each part's chunks in memory per file id, each chunk as a MemoryStream under its name. A
 * save replaces the whole chunk at once. The begin, end and flush hooks do nothing, and
 * StorageSave just saves the first validDataCount bytes immediately. Reads copy the streams into
 * byte arrays, either one chunk alone or all of them packed into a single buffer with an offset
 * index through MemoryHelper. Mapping between fids and parts relies on the read and write
 * dictionaries inherited from the base classes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders.Interfaces;

namespace QUADATO.Harness.StdProviders.Storage
{
	public abstract class MemoryStorage<T,U> : StorageReadWrite<T,U> where T : IStorageIdentifiable<U>
	{
		/// <summary>
		/// The outer key is the fid and the inner key is the chunk name; a fid's inner dictionary
		/// is created on its first save.
		/// </summary>
		protected readonly Dictionary<int, Dictionary<string, MemoryStream>> _chunks;

		protected MemoryStorage(Connection connection)
			: base(connection) { _chunks = new Dictionary<int, Dictionary<string, MemoryStream>>(); }

		public override void StorageFillAllChunks(int fid, out FlexMemoryStream buffer, out Dictionary<string, PositionInfo> index)
		{
			var partId = GetCurrentFid(fid);
			buffer = new FlexMemoryStream();
			index = new Dictionary<string, PositionInfo>();

			var chunks = GetChunks(fid);
			// With an invalid part or no saved chunks, the caller still gets an empty buffer and
			// index rather than null.
			if(!partId.IsValid() || chunks == null) return;

			var pos = 0;
			// Chunks are packed in dictionary enumeration order; for example, chunks of 4 and 6
			// bytes land at positions 0 and 4, and pos ends at 10.
			foreach(var chunk in chunks) 
					MemoryHelper.AddNewChunk(chunk.Key, chunk.Value.ToArray(), ref buffer, ref index, ref pos);
		}

		public override byte[] StorageGetDataBuffer(int fid, string name, bool onlyQuickAccess)
		{
			var partId = GetCurrentFid(fid);
			if(!partId.IsValid()) return null;
			MemoryStream ms = null;
			var chunks = GetChunks(fid);
			// A missing fid or name leaves ms null, so the result is null.
			chunks?.TryGetValue(name, out ms);
			return ms?.ToArray();
		}

		protected override List<string> GetAllChunks(T partId, bool fastAccess)
		{
			// GetFid throws if the part is not open for reading or writing; a fid with no saved
			// chunks gives an empty list.
			return GetChunks(GetFid(partId)).EmptyIfNull().Select(chunk => chunk.Key).ToList();
		}

		public override void StorageFlush(int fid) { }

		public override void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess)
		{
			if(data == null) return;
			var chunks = GetChunks(fid);
			if(chunks == null) {
				chunks = new Dictionary<string, MemoryStream>();
				_chunks.Add(fid, chunks);
			}

			var ms = new MemoryStream(data);
			// Saving under an existing name replaces the stream rather than appending to it.
			if(!chunks.ContainsKey(name)) 
				chunks.Add(name, ms);
			else chunks[name] = ms;
		}

		public override void StorageEndSave(int fid, string name) { }
		public override void StorageBeginSave(int fid, string name, int chunkLen) { }

		public override void StorageSave(int fid, string name, byte[] data, int validDataCount) {
			// Repeated StorageSave calls for one name overwrite each other instead of
			// accumulating.
			StorageSaveImmediately(fid,name,data.Take(validDataCount).ToArray(), false);
		}

		public IEnumerable<KeyValuePair<string, byte[]>> GetAllChunks(int fid)
		{
			return GetChunks(fid).EmptyIfNull().Select(chunk=> new KeyValuePair<string,byte[]>(chunk.Key, chunk.Value.ToArray()));
		}

		protected abstract override T GetPartId(GUIDVer guidVer);

		protected Dictionary<string, MemoryStream> GetChunks(int fid)
		{
			Dictionary<string, MemoryStream> chunks;
			_chunks.TryGetValue(fid, out chunks);
			return chunks;
		}

		protected int GetFid(T identifier)
		{
			int fid;
			// Read mappings are checked before write mappings.
			if(_fidReadDictionary.TryGetBySecond(identifier, out fid)) return fid;
			if(_fidWriteDictionary.TryGetBySecond(identifier, out fid)) return fid;
			throw new IOException("This FID is not opened or is not opened for reading nor writing");
		}
	}
}
