using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.StdProviders
{
	/// <summary>
	/// Hands out integer file ids for open readers and writers; concrete storages supply the actual
	/// file operations.
	/// </summary>
	public abstract class StorageBase : IStorage, IStorageRead
	{
		/// <summary>
		/// Shared static copy buffer, so StorageFillAllChunks is not safe to run concurrently, even
		/// across instances.
		/// </summary>
		private static readonly byte[] Buffer = new byte[100000];

		/// <summary>
		/// Ids start at 1 and only grow; -1 means failure, so 0 is never a valid id.
		/// </summary>
		private readonly Dictionary<int, IFlexFile> _files = new Dictionary<int, IFlexFile>();
		private int _idx;
		private int _lastWriterFid;
		private IFlexWriter _lastWriter;

		public abstract bool StorageContains(GUIDVer gv);
		public abstract bool StorageCopyData(GUIDVer source, GUIDVer target);
		protected abstract long GetFileLength(GUIDVer gv);
		public abstract IEnumerable<int> GetAllVersions(string guid);
		internal abstract void RenameFile(GUIDVer orig, int newver);
		public abstract void DeleteFile(GUIDVer gv);
		protected abstract void DeleteFile(string path, bool force);
		protected abstract IFlexReader OpenReader(GUIDVer gv);
		protected abstract IFlexWriter OpenUpdate(GUIDVer gv, FlexStreamFileType type, bool compressed, int wndSize);
		protected abstract void FinalizeReader(IFlexReader fx);
		protected abstract void FinalizeWriterStream(IFlexWriter fx, bool changed);
		public abstract void RepairCompressLib();
		public abstract IEnumerable<string> GetAllFiles();

		public bool Compressed { get; set; }

		/// <summary>
		/// Returns -1 when the item is absent or opening throws; the exception is logged.
		/// </summary>
		public int StorageOpenRead(GUIDVer guidVer)
		{
			if (!StorageContains(guidVer))
			{
				return -1;
			}
			try
			{
				var reader = OpenReader(guidVer);
				_idx++;
				_files[_idx] = reader;
				return _idx;
			}
			catch (Exception e)
			{
				Log.WriteException(e, true);
				return -1;
			}
		}

		public int StorageOpenWrite(GUIDVer guidVer)
		{
			try
			{
				var writer = OpenUpdate(guidVer, FlexStreamFileType.Library, Compressed, 128);
				_idx++;
				_files[_idx] = writer;
				return _idx;
			}
			catch (EndOfStreamException e)
			{
				// A truncated small file is recreated from scratch.
				if (GetFileLength(guidVer) < 1024)
				{
					DeleteFile(guidVer);
					var writer = OpenUpdate(guidVer, FlexStreamFileType.Library, Compressed, 128);
					_idx++;
					_files[_idx] = writer;
					return _idx;
				}
				Log.WriteException(e, true);
				return -1;
			}
			catch (Exception e)
			{
				Log.WriteException(e, true);
				return -1;
			}
		}

		/// <summary>
		/// Unknown ids are ignored. A writer left with no header entries after finalizing has its
		/// file deleted.
		/// </summary>
		public void StorageClose(int fid, bool changed = false)
		{
			if (!_files.ContainsKey(fid))
			{
				return;
			}
			var file = _files[fid];
			if (file != null)
			{
				if (file.ReadOnlyAccess)
				{
					FinalizeReader((IFlexReader)file);
				}
				else
				{
					FinalizeWriterStream((IFlexWriter)file, changed);
					if (file.GetHeaderCount(false) == 0)
					{
						DeleteFile(file.FilePath, true);
					}
				}
			}
			_files.Remove(fid);
		}

		public void StorageFlush(int fid)
		{
			GetWriter(fid).Flush();
		}

		public byte[] StorageGetDataBuffer(int fid, string name)
		{
			return StorageGetDataBuffer(fid, name, false);
		}

		/// <summary>
		/// The target stream is emptied first, so it holds only this chunk.
		/// </summary>
		public void StorageGetDataBuffer(int fid, string name, Stream streamToFill)
		{
			var reader = GetReader(fid);
			if (reader == null)
			{
				return;
			}
			streamToFill.Position = 0;
			streamToFill.SetLength(0);
			var data = reader.ReadChunk(name, false);
			streamToFill.Write(data, 0, data.Length);
		}

		public byte[] StorageGetDataBuffer(int fid, string name, bool fastAccess)
		{
			return GetReader(fid)?.ReadChunk(name, fastAccess);
		}

		public Dictionary<string, byte[]> StorageGetDataBuffers(int fid, List<string> names)
		{
			var result = new Dictionary<string, byte[]>(names.Count);
			foreach (var name in names)
			{
				result[name] = StorageGetDataBuffer(fid, name);
			}
			return result;
		}

		public List<string> StorageGetAllParts(int fid, bool fastAccess)
		{
			return GetAllPartsEnumerable(fid, fastAccess).ToList();
		}

		public void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess = false)
		{
			GetWriter(fid)?.Write(name, data, fastAccess);
		}

		public void StorageBeginSave(int fid, string name, int chunkLen)
		{
			GetWriter(fid).BeginUpdateChunk(name, chunkLen);
		}

		public void StorageSave(int fid, string name, byte[] buffer, int validDataCount)
		{
			GetWriter(fid).UpdateChunk(name, buffer, validDataCount);
		}

		public void StorageEndSave(int fid, string name)
		{
			GetWriter(fid).EndUpdateChunk(name);
		}

		/// <summary>
		/// Flushes first so the reader sees what was just written, then reads every chunk in both
		/// header sets; the first failure's message is returned.
		/// </summary>
		public bool StorageValidateData(int fid, out string errorMessage)
		{
			StorageFlush(fid);
			errorMessage = null;
			var reader = GetReader(fid);
			try
			{
				foreach (var name in GetAllPartsEnumerable(fid, false))
				{
					if (!name.StartsWith("@"))
					{
						reader.ReadChunk(name);
					}
				}
				foreach (var name in GetAllPartsEnumerable(fid, true))
				{
					if (!name.StartsWith("@"))
					{
						reader.ReadChunk(name);
					}
				}
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
			}
			return errorMessage == null;
		}

		/// <summary>
		/// Copies all chunks into one stream and records each offset; for example, chunks of 10 and
		/// 20 bytes get positions 0 and 10.
		/// </summary>
		public void StorageFillAllChunks(int fid, out FlexMemoryStream streamItem, out Dictionary<string, PositionInfo> index)
		{
			index = new Dictionary<string, PositionInfo>();
			streamItem = new FlexMemoryStream();
			var reader = GetReader(fid);
			int position = 0;
			if (reader == null)
			{
				RedPillMod.FailByPET("XML: FillAllChunks has invalid source stream.");
				return;
			}
			// Fast-access entries come first, then normal ones; names starting with "@" and unused
			// entries are skipped.
			foreach (var entry in reader.GetFlexHeaderEntries(true).Concat(reader.GetFlexHeaderEntries(false)))
			{
				var name = entry.Key;
				if (!entry.Value.IsUnused && !name.StartsWith("@"))
				{
					int length = reader.BeginReadBuffer(name);
					index[name] = new PositionInfo { Position = position, Length = length };
					position += length;
					int read;
					while (reader.ReadBuffer(name, Buffer, out read))
					{
						streamItem.Write(Buffer, 0, read);
					}
					reader.EndReadBuffer();
				}
			}
		}

		public int BeginLoadData(int fid, string name)
		{
			var reader = GetReader(fid);
			if (reader == null)
			{
				return -1;
			}
			return reader.BeginReadBuffer(name);
		}

		public bool LoadData(int fid, string name, byte[] buffer, out int length)
		{
			length = -1;
			var reader = GetReader(fid);
			if (reader == null)
			{
				return false;
			}
			return reader.ReadBuffer(name, buffer, out length);
		}

		public void EndLoadData(int fid)
		{
			GetReader(fid)?.EndReadBuffer();
		}

		private IFlexReader GetReader(int fid)
		{
			if (!_files.ContainsKey(fid))
			{
				Log.WriteVerbose("Calling GetReader on nonexisting FID");
				return null;
			}
			return _files[fid] as IFlexReader;
		}

		/// <summary>
		/// Caches the last requested writer. The cache is not cleared when a file closes, so a
		/// closed id can still return its old writer; ids are never reused.
		/// </summary>
		private IFlexWriter GetWriter(int fid)
		{
			if (_lastWriterFid != 0 && fid == _lastWriterFid && fid != -1)
			{
				return _lastWriter;
			}
			_lastWriterFid = fid;
			if (!_files.ContainsKey(fid))
			{
				return null;
			}
			var writer = _files[fid] as IFlexWriter;
			_lastWriter = writer;
			return writer;
		}

		/// <summary>
		/// Skips unused entries and names starting with "@".
		/// </summary>
		private IEnumerable<string> GetAllPartsEnumerable(int fid, bool fastAccess)
		{
			var reader = GetReader(fid);
			if (reader == null)
			{
				yield break;
			}
			foreach (var entry in reader.GetFlexHeaderEntries(fastAccess))
			{
				if (!entry.Value.IsUnused && !entry.Key.StartsWith("@"))
				{
					yield return entry.Key;
				}
			}
		}
	}
}
