/*
 * Stores part chunks as table rows keyed by part id and chunk name, reading and writing them in
 * transactions on the shared connection. Parts with no database id get temporary negative ids,
 * counting down from -2. On an immediate save the code looks the part up by GUID and version and
 * swaps in the real id if it finds one. Streamed saves buffer chunk bytes in memory between
 * StorageBeginSave and StorageEndSave. StorageEndSave then writes each buffered chunk through
 * StorageSaveImmediately and discards the buffers. Reads treat temporary ids as having no data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.Interfaces;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.Storage
{
	public class SqlStorage : StorageReadWrite<IStorageIdentifiable<int>, Int32>
	{
		/// <summary>
		/// Per-fid buffers of chunks being streamed, keyed by chunk name; StorageBeginSave creates
		/// them and ClearChunkData disposes them.
		/// </summary>
		protected readonly Dictionary<int, Dictionary<string, MemoryStream>> _chunkDataStreaming;
		/// <summary>
		/// Maps each temporary id to its GUID and version, so ChangeTemporaryPartId can look up the
		/// real part later.
		/// </summary>
		protected readonly Dictionary<Int32, GUIDVer> _temporaryPartID;

		/// <summary>
		/// Next temporary id; it starts at -2 so that every temporary id stays below the invalid id
		/// -1.
		/// </summary>
		private int _partIDCounter;
		protected virtual Hpd Hpd { get { return TableList.HpdSql; } }

		public SqlStorage(Connection connection) : base(connection)
		{
			_chunkDataStreaming = new Dictionary<int, Dictionary<string, MemoryStream>>();
			_partIDCounter = -2;
			_temporaryPartID = new Dictionary<int, GUIDVer>();
		}

		public override void StorageFlush(int fid) { }

		public override void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess)
		{
			// An unknown fid yields id -1 from GetInvalidPartId, which is not below -1, so no swap
			// is tried.
			var partId = CheckFidForWriting(fid).Id;
			// If the part still has no database row, the temporary id is kept and used in the
			// statements below.
			if(partId < -1) partId = ChangeTemporaryPartId(fid);
			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable, "")) {
				var expr = Hpd.Data.IdPart == partId & Hpd.Data.Name == name;
				// Null data deletes the chunk's row instead of writing one.
				if(data == null) {
					new Delete(Hpd.Data.TableName) { Where = expr }.Execute(trans);
				}else {
					var buffParam = new SqlParameter("@" + Hpd.Data.Value.Column, SqlDbType.Image, data.Length) { Value = data };
					string query;
					// The existence check and the write run in one serializable transaction: an
					// existing row is updated, otherwise a row is inserted.
					if(new Select(Hpd.Data.IdPart) { From = Hpd.Data.TableName, Where = expr }.GetFirstRecord<int>(trans).HasValue)
						query =
							new Update(Hpd.Data.TableName, new SqlData { {Hpd.Data.Value, buffParam} }) { Where = expr }.ToString();
					else
						query = new Insert(Hpd.Data.TableName, new SqlData { {Hpd.Data.IdPart, partId}, { Hpd.Data.Name, name },
																			{Hpd.Data.Value, buffParam} }).ToString();
					// The blob is sent as an Image parameter instead of being put into the query
					// text.
					SqlHelper.ExecuteNonQuery(trans, query, new[] { buffParam });
				}
				trans.Commit();
			}
		}

		public override void StorageSave(int fid, string name, byte[] data, int validDataCount)
		{
			CheckFidForWriting(fid);
			// Bytes are appended, so a chunk may arrive in pieces; for example, writes of 100 and
			// then 50 valid bytes build a 150-byte buffer.
			if(!_chunkDataStreaming.ContainsKey(fid)) throw new IOException("StorageBeginSave method was not called.");
			var allChunks = _chunkDataStreaming[fid];
			if(!allChunks.ContainsKey(name)) allChunks.Add(name, new MemoryStream());
			allChunks[name].Write(data, 0, validDataCount);
		}

		public override void StorageBeginSave(int fid, string name, int chunkLen)
		{
			CheckFidForWriting(fid);
			// The name is not used here; one buffer dictionary serves all chunks of the fid.
			if(!_chunkDataStreaming.ContainsKey(fid)) _chunkDataStreaming.Add(fid, new Dictionary<string, MemoryStream>());
		}

		public override void StorageEndSave(int fid, string name)
		{
			CheckFidForWriting(fid);
			if(!_chunkDataStreaming.ContainsKey(fid)) throw new IOException("StorageBeginSave method was not called.");
			foreach(var chunk in _chunkDataStreaming[fid]) 
				StorageSaveImmediately(fid, chunk.Key, chunk.Value.ToArray(), false);
			// After writing, the fid's buffers are disposed and dropped, so another
			// StorageBeginSave is needed before further StorageSave calls.
			ClearChunkData(fid);
		}

		public override void StorageFillAllChunks(int fid, out FlexMemoryStream buffer, out Dictionary<string, PositionInfo> index)
		{
			var partId = GetCurrentFid(fid).Id;
			buffer = new FlexMemoryStream();
			index = new Dictionary<string, PositionInfo>();
			// Temporary ids leave the buffer and index empty.
			if(partId < -1) return;

			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable, "")) {
				var pos = 0;

				foreach (var record in new Select(Hpd.Data.Name, Hpd.Data.Value) { 
					From = Hpd.Data.TableName, 
					Where = SqlExpr.From(Hpd.Data.IdPart) == partId
				}.GetRecords(trans)) {
					var name = record.GetString(0);
					// GetChunkBytes is the override point; a null result skips the chunk without
					// indexing it.
					var chunkData = GetChunkBytes(fid, name, record);
					if(chunkData != null) MemoryHelper.AddNewChunk(name, chunkData, ref buffer, ref index, ref pos);
				}
				trans.Commit();
			}
		}

		public override byte[] StorageGetDataBuffer(int fid, string name, bool onlyQuickAccess)
		{
			var partId = GetCurrentFid(fid).Id;
			if(partId < -1) return null;
			// ReadUncommitted lets this read see rows that other transactions have not yet
			// committed.
			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.ReadUncommitted, "")) {
				var row = new Select(Hpd.Data.Value) {
					 Top = 1, 
					 From = Hpd.Data.TableName, 
					 Where = (SqlExpr.From(Hpd.Data.IdPart) == partId) & (SqlExpr.From(Hpd.Data.Name) == name)
				}.GetRow(trans);
				trans.Commit();
				// With no matching row the result is null.
				return (byte[]) row?[Hpd.Data.Value];
			}
		}

		public override Dictionary<string, byte[]> StorageGetDataBuffers(int fid, List<string> names)
		{
			var partId = GetCurrentFid(fid).Id;
			if(partId < -1)
				return null;
			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.ReadUncommitted, "")) {
				var expr = new Select(Hpd.Data.Name, Hpd.Data.Value) { 
					From = Hpd.Data.TableName, 
					Where = SqlExpr.From(Hpd.Data.IdPart) == partId
				};
				// A null or empty name list fetches every chunk of the part.
				if(names.IsNotNullOrEmpty()) expr.Where &= SqlExpr.In(SqlExpr.From(Hpd.Data.Name), names.ToArray());
				var rows = expr.GetRows(trans);
				trans.Commit();
				// Rows missing a name or a value are skipped; a repeated name keeps the last
				// value.
				var data = new Dictionary<string, byte[]>(rows.Count);
				foreach (var row in rows) {
					var bytes = row?[Hpd.Data.Value] as byte[];
					var key = row?[Hpd.Data.Name] as string;
					if(bytes != null && key != null)
						data[key] = bytes;
				}
				return data;
			}
		}

		protected override List<string> GetAllChunks(IStorageIdentifiable<int> partId, bool fastAccess)
		{
			if(partId.Id < -1) return new List<string>(0);
			// Fast access returns an empty list without querying the database.
			if(fastAccess) return new List<string>();
			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable, "")) {
				var sqlResult = new Select(Hpd.Data.Name) { 
					From = Hpd.Data.TableName, 
					Where = SqlExpr.From(Hpd.Data.IdPart) == partId.Id
				}.GetRecords(trans);
				var ret = sqlResult.Select(r=> r.GetString(0)).ToList();
				trans.Commit();
				return ret;
			}
		}

		protected override IStorageIdentifiable<int> GetPartId(GUIDVer guidVer)
		{
			int? id;
			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.ReadUncommitted, "")) {
				id = Hpd.GetHpdPartId(trans, guidVer);
				trans.Commit();
			}
			// Null when no part row exists for the GUID and version.
			return id != null ? new SqlPartId(id.Value) : null;
		}

		protected override IStorageIdentifiable<int> CreateTemporaryPartId(GUIDVer guidVer)
		{
			// Post-decrement: the first call returns -2, the next -3.
			var partId = _partIDCounter--;
			_temporaryPartID.Add(partId, guidVer);
			return new SqlPartId(partId);
		}

		protected override void AfterStorageClose(int fid, IStorageIdentifiable<int> partId)
		{
			ClearChunkData(fid);
			// Removing a real, non-temporary id from the temporary map has no effect.
			_temporaryPartID.Remove(partId.Id);
		}

		protected override IStorageIdentifiable<int> GetInvalidPartId()
		{
			return new SqlPartId(-1);
		}

		protected virtual byte[] GetChunkBytes(int fid, string name, SqlData record)
		{
			// Index 1 is the value column, second in the Select of StorageFillAllChunks.
			return (byte[]) record.GetValue(1);
		}

		protected int ChangeTemporaryPartId(int fid)
		{
			var partId = GetCurrentFid(fid);
			GUIDVer guidVer;
			_temporaryPartID.TryGetValue(partId.Id, out guidVer);
			using(var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable, "")) {
				var newPartId = new Select(Hpd.Part.Id) {
					Top = 1, 
					From = Hpd.Part.TableName, 
					Where = (Hpd.Part.Guid == guidVer.GUID) & (Hpd.Part.Version == guidVer.Version)
				}.GetFirstRecord<int>(trans);
				// When the part is found, the temporary mapping is dropped and the write map is
				// repointed, so later calls for this fid use the real id.
				if(newPartId != null) {
					_temporaryPartID.Remove(partId.Id);
					partId = new SqlPartId(newPartId.Value);
					_fidWriteDictionary.UpdateByFirst(fid, partId);
				}
				trans.Commit();
			}
			return partId.Id;
		}

		private void ClearChunkData(int fid)
		{
			// Does nothing for fids that have no buffers.
			if(_chunkDataStreaming.ContainsKey(fid)) {
				foreach(var ms in _chunkDataStreaming[fid].Values) ms.Dispose();
				_chunkDataStreaming.Remove(fid);
			}
		}
	}
}
