/*
 * Reconciles an assembly's stored composition buffer with the rows of the Cpm.Assembly table for a
 * parent part. GetChunk reads the buffer, loads table rows via GetMasterDataRows, trims or pads
 * the stored parts per guid to match the summed row quantities, then writes the rebuilt buffer
 * back under "compositions". SavePart goes the other way: through SaveDataToCpm and UpdateTable it
 * updates counts, inserts new positions and deletes unmatched rows. Every table row needs a
 * mapping entry whose category type passes ValidateCategoryType before it is used. Table work runs
 * inside serializable transactions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.StdProviders.Storage;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.Common.LrsSystem;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
	public class StorageLogicForAssembly
		:StorageLogic<AsmInfoPart>
	{
		/// <summary>
		/// Category types accepted by ValidateCategoryType, built from the connector, part and
		/// leading part group predicates.
		/// </summary>
		public static IEnumerable<CategoryType> CategoryTypesForValidation =
			CategoryTypeExtension.GetTypes(ct => ct.IsInConnectorGroup(),
				ct => ct.IsInPartGroup(),
				ct => ct.IsInLeadingPartGroup());

		/// <summary>
		/// Appended to the part number when naming a default part; for example, part number "A100"
		/// gives the name "A100:20".
		/// </summary>
		private int sufix = 20;

		/// <summary>
		/// Creates a part for a table row that has no matching stored part. It copies the row's
		/// guid, version and variant, gets a fresh R_GUID and is placed at the origin.
		/// </summary>
		protected override AsmInfoPart GetDefaultHpdPart(MasterDataRow p8PartData)
		{
			var asmRow = (AssemblyRow)p8PartData;
			var part = new AsmInfoPart();
			part.P_GUID = asmRow.Guid;
			part.Name = asmRow.PartNumber + ":" + sufix;
			part.R_GUID = Utils.NewGuidStr();
			part.Version = asmRow.Version;
			part.Pos = new MathLib.Point3(0, 0, 0);
			part.Variant = asmRow.Variant;
			return part;
		}

		/// <summary>
		/// Only Name is refreshed from the row; every other property of the existing part is kept.
		/// </summary>
		protected override void UpdatePartProperties(AsmInfoPart updatedPart, MasterDataRow p8Part)
		{
			var asmRow = (AssemblyRow)p8Part;
			updatedPart.Name = asmRow.Name;
		}

		public override Byte[] GetChunk(MasterDataStorage storage, Int32 fid, String name, Boolean onlyQuickAccess, Int32 currentFid, Int32 fakeFid,
			Connection connection)
		{
			// The table reads run inside this transaction, which commits only after the rebuilt
			// buffer is saved. If anything throws, the transaction is disposed without a commit.
			using (IDbTransaction transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
			{
				//Get data from composition (CPM) data
				var data = storage.GetDataBuffer(fid, name, onlyQuickAccess);
				CompositionList cl;
				// A missing or unusable buffer starts from an empty list. A buffer that
				// deserializes to another type yields null, and the method then returns null.
				if (IsDataBufferOK(data))
					cl = FileManager.DeserializeObject(data) as CompositionList;
				else
					cl = new CompositionList();
				if (cl == null)
				{
					return null;
				}

				var saveMappingInfo = false;
				var p8Rows = GetMasterDataRows(currentFid, transaction, ref saveMappingInfo, onlyQuickAccess);
				// Only the first composition is used; any others in the list are dropped when the
				// list is rebuilt below.
				var comp =
					GetDefaultComposition(cl);

				// Null parts are dropped before grouping. A part with no P_GUID groups under the
				// empty string, as GetGuid defines.
				var dictHpdParts = comp.Parts
				.WhereNotNull()
				.ToLookup(GetGuid, p => p);

				var byP8Positions = p8Rows.ToLookup
					(p => p.Guid, p=>p);
				// The parts list is rebuilt from scratch, so stored parts whose guid has no table
				// row are not carried over.
				comp.Parts = new AsminfoListPart();

				var newP8Rows = new List<MasterDataRow>();

				foreach (var p8Part in byP8Positions)
				{
					// Example: two rows share a guid with Quantity 2 and 3, giving 5. If 7 parts
					// are stored, the last two are removed. If 3 are stored, two copies of the
					// first row are queued for new default parts.
					var numberOfSameParts = GetNumberOfSameParts(p8Part);
					if (dictHpdParts.Contains(p8Part.Key))
					{
						var hpdParts = dictHpdParts[p8Part.Key].ToList();
						var countOfHpdParts = hpdParts.Count;
						if (countOfHpdParts > numberOfSameParts)
						{
							for(int i = countOfHpdParts - numberOfSameParts;i > 0; i--)
							{
								if (hpdParts.Last() != null)
								{
									hpdParts.RemoveAt(hpdParts.Count - 1);
								}
							}
						}else if (countOfHpdParts < numberOfSameParts)
						{
							for(int i = 0; i < numberOfSameParts - countOfHpdParts; i++)
							{
								newP8Rows.Add(p8Part.First());
							}
						}
						hpdParts.ForEach(comp.Parts.Add);
					}
					else
					{

						for (int i = 0; i < numberOfSameParts; i++)
						{
							newP8Rows.Add(p8Part.First());
						}
					}
				}

				// Default parts for queued rows are appended after all kept parts.
				foreach (var row in newP8Rows)
				{
					comp.Parts.Add(GetDefaultHpdPart(row));
				}

				cl = new CompositionList
				{
					comp
				};
				data = FileManager.SerializeObject(cl);

				// Written under fakeFid, not fid.
				storage.SaveDataBuffer(fakeFid, "compositions", data, onlyQuickAccess);
				transaction.Commit();
				return data;
			}
		}


		/// <summary>
		/// A null or empty list falls back to a new composition built from the LRS
		/// "Default","Default" entry.
		/// </summary>
		private Composition GetDefaultComposition(CompositionList compositionList)
		{
			if (compositionList == null || compositionList.Count == 0)
			{
				var def = Singleton<LRS>.Instance["Default", "Default"];
				return new Composition(def);
			}

			return compositionList[0];
		}

		/// <summary>
		/// An unusable buffer is ignored and nothing is written to the table.
		/// </summary>
		internal override void SavePart(MasterDataStorage storage, Int32 fid, ref Byte[] data, Boolean fastAccess, Int32 currentFid, Connection connection)
		{
			if (IsDataBufferOK(data))
			{
				var cl = FileManager.DeserializeObject(data) as CompositionList;
				var comp = GetDefaultComposition(cl);

				SaveDataToCpm(storage, fid, fastAccess, currentFid, connection, comp.Parts);
			}
		}

		protected override void SaveDataToCpm(MasterDataStorage storage, Int32 fid, bool fastAccess, Int32 currentFid, Connection connection, List<AsmInfoPart> parts)
		{
			using (IDbTransaction transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
			{

				UpdateTable(storage, fid, fastAccess, currentFid, transaction, parts);

				transaction.Commit();
			}
		}

		/// <summary>
		/// Returns without changes when no mapping identifiers exist for currentFid.
		/// </summary>
		internal void UpdateTable(MasterDataStorage storage, Int32 fid, Boolean fastAccess, Int32 currentFid, IDbTransaction transaction, List<AsmInfoPart> parts)
		{
			//Get parts from parent connection
			var ids = GetIdentifiers(transaction, currentFid);
			if (ids == null)
			{
				return;
			}

			var saveMappingInfo = false;
			var p8Rows = GetMasterDataRows(currentFid, transaction, ref saveMappingInfo);
			// Indexed by Position; ToDictionary throws if two rows share a position. Entries still
			// here after the loop are deleted.
			var dictCpmPositions = p8Rows.ToDictionary(a => ((AssemblyRow)a).Position, a => a);
			// Existing rows are keyed by part number and variant, so incoming parts are matched by
			// name, not by guid.
			var byP8Ids = p8Rows.ToLookup(a => new PartNameVariant(((AssemblyRow)a).PartNumber, ((AssemblyRow)a).Variant), a => a);

			// Incoming parts are grouped by guid and variant. The size of each group becomes the
			// Count column.
			var byHpdIds = parts.ToLookup(a => new PartGuidVariant(a.P_GUID, a.Variant), a => a);

			// New rows follow the current highest position; if the maximum is 4, inserts get
			// positions 5, 6, and so on.
			var position = GetMaximumPosition(transaction, ids.CpmPartId, ids.CpmVariantId, GetCpmTable().TableName) + 1;
			foreach (var part in byHpdIds)
			{
				var variant = byHpdIds[part.Key].First().Variant;
				var name = GetPartName(transaction, part.Key.Guid, variant);
				// Parts with no resolvable name are skipped. Any table row for them stays in
				// dictCpmPositions and is deleted at the end.
				if (name.IsNullOrEmpty()) continue;
				var key3 = new PartNameVariant(name, variant);
				if (byP8Ids.Contains(key3)) //Update
				{
					var updateValue = new SqlData
					{
						{Cpm.Assembly.Count, part.Count()}
					};
					// When several rows share a name and variant, only the first is updated; the
					// others remain in dictCpmPositions and are deleted.
					var existingPosition = ((AssemblyRow)byP8Ids[key3].First()).Position;
					var result = new Update(GetCpmTable().TableName, updateValue)
					{
						Where = Cpm.Assembly.Id == ids.CpmPartId
							& Cpm.Assembly.ParentVariant == ids.CpmVariantId
							& Cpm.Assembly.Position == existingPosition
					}.Execute(transaction);
					dictCpmPositions.Remove(existingPosition);
				}
				else //Insert
				{
					var insertValue = new SqlData
					{
						{Cpm.Assembly.Count, part.Count()},
						{Cpm.Assembly.Id, ids.CpmPartId},
						{Cpm.Assembly.ParentVariant, ids.CpmVariantId},
						{Cpm.Assembly.PartNumber, name},
						{Cpm.Assembly.Position, position },
						{Cpm.Assembly.VariantId, variant}
					};
					new Insert(GetCpmTable().TableName, insertValue).Execute(transaction);

					position++;
				}
			}
			// Deletes every existing row that no incoming part matched.
			RemoveOldRowsFromCpm(transaction, dictCpmPositions, ids);
		}

		/// <summary>
		/// Each delete matches position, parent part, parent variant and row variant.
		/// </summary>
		protected void RemoveOldRowsFromCpm(IDbTransaction transaction, Dictionary<int, MasterDataRow> p8Rows, MappingInfoRecord mir)
		{
			foreach (var iterator in p8Rows)
			{
				var delete = new Delete(GetCpmTable().TableName)
				{
					Where = Cpm.Assembly.Position == ((AssemblyRow)iterator.Value).Position
					& Cpm.Assembly.Id == mir.CpmPartId
					& Cpm.Assembly.ParentVariant == mir.CpmVariantId
					& Cpm.Assembly.VariantId == ((AssemblyRow)iterator.Value).Variant
				};
				delete.Execute(transaction);
			}
		}

		protected override MasterDataRow GetMasterDataRow(SqlData record, List<String> guids, MasterDataRow createdConcreteInstance = null)
		{
			var partName = record[Cpm.Assembly.PartNumber].ToString();
			// A null count defaults to 1. A row with a count below 1 yields null, and callers skip
			// it.
			var count = (int)SqlHelper.SafeCastValue<short>(record[Cpm.Assembly.Count]).GetValueOrDefault(1);
			if (count < 1) return null;

			var genPos = (int)SqlHelper.SafeCastValue<short>(record[Cpm.Assembly.Position]).GetValueOrDefault(1);
			var variant = record[Cpm.Assembly.VariantId].ToString();

			if (createdConcreteInstance == null)
			{
				createdConcreteInstance = new AssemblyRow(guids);
			}

			if (createdConcreteInstance is AssemblyRow asmRow)
			{
				asmRow.PartNumber = partName;
				asmRow.Quantity = count;
				// Every row gets the fixed version 1000000, and default parts inherit it.
				asmRow.Version = 1000000;
				asmRow.Position = genPos;
				asmRow.Variant = variant;
			}

			return createdConcreteInstance;
		}


		/// <summary>
		/// Returns an empty list when currentFid is negative or when the parent has no mapping
		/// identifiers.
		/// </summary>
		protected override List<MasterDataRow> GetMasterDataRows(Int32 currentFid, IDbTransaction transaction, ref Boolean saveMappingInfo,
			Boolean readOnly = false, MappingLinkData mld = null, MappingInfoRecord mir = null)
		{
			var types = new List<MasterDataRow>();
			//Get parts from parent connection
			if (currentFid > -1)
			{
				if (mir == null)
				{
					mir = GetIdentifiers(transaction, currentFid);
				}
				if (mir == null)
				{
					return types;
				}
				var rows = new Select
				{
					From = GetCpmTable().TableName,
					Where = Cpm.Assembly.Id == mir.CpmPartId
						& Cpm.Assembly.ParentVariant == mir.CpmVariantId
				}.GetRows(transaction);

				foreach (var row in rows)
				{
					// Each row gets a throwaway guid here, which is replaced below by the guid
					// from its mapping entry.
					var rec = (AssemblyRow)GetMasterDataRow(row, new List<string>{Utils.NewGuidStr()});
					if (rec == null) continue;
					var mappingInfoRecord = GetIdentifiers(transaction, mir.CpmPartId, rec.Variant, rec.PartNumber);
					if (mappingInfoRecord == null) continue;
					// Rows without a mapping entry, or whose category type is not accepted, are
					// left out.
					if (!ValidateCategoryType(mappingInfoRecord.CategoryType)) continue;
					rec.Guid = GuidUtils.GUIDtoString(mappingInfoRecord.Guid);
					types.Add(rec);
				}
			}
			return types;
		}

		protected override Table GetCpmTable()
		{
			return Cpm.Assembly;
		}

		/// <summary>
		/// Looks up the first mapping entry joined to a part with this part number and mapping
		/// variant. The returned record takes cpmPartId and cpmVariantId from the arguments, not
		/// from the row.
		/// </summary>
		private MappingInfoRecord GetIdentifiers(IDbTransaction transaction, Int32 cpmPartId, String cpmVariantId, String partName)
		{
			var row = new Select
			{
				Top = 1,
				From = Cpm.Part.TableName,
				Join = new Join(Hpd.Mapping.TableName, Cpm.Part.Id,
					Hpd.Mapping.CpmPartId),
				Where = Cpm.Part.PartNumber == partName& Hpd.Mapping.CpmVariantId == cpmVariantId
			}.GetRow(transaction);

			if (row == null)
				return null;

			var mir = new MappingInfoRecord
			{
				Guid = new Guid((String)row[Hpd.Mapping.Guid]),
				CpmPartId = cpmPartId,
				CpmVariantId = cpmVariantId,
				PartType = MasterDataPartType.FromSqlRecordHpdMappingTable(row),
				CategoryType = (CategoryType)(Int32)row[Hpd.Mapping.CategoryType]
			};
			return mir;
		}

		private String GetPartName(IDbTransaction transaction, String guid, String variant)
		{
			// An empty variant is treated as "1".
			if (String.IsNullOrEmpty(variant))
			{
				variant = "1";
			}
			var row = new Select(Cpm.Part.PartNumber)
			{
				Top = 1,
				From = Cpm.Part.TableName,
				Join = new Join(Hpd.Mapping.TableName,  Cpm.Part.Id,
					Hpd.Mapping.CpmPartId).JoinTo(new Join(Cpm.Variant.TableName, Cpm.Part.Id, Cpm.Variant.Id)),
				Where = Hpd.Mapping.Guid == guid & Cpm.Variant.VariantId == variant
			}.GetRow(transaction);
			// Returns "" when no row matches and null when the part number column is null.
			// UpdateTable skips the part in both cases.
			if (row == null)
				return "";
			if (row[Cpm.Part.PartNumber] is DBNull || row[Cpm.Part.PartNumber] == null)
				return null;

			return row[Cpm.Part.PartNumber].ToString();
		}

		private Int32 GetNumberOfSameParts(IEnumerable<MasterDataRow> cpmParts)
		{
			// The expected part count for a guid is the sum of Quantity over all its rows.
			return cpmParts.Sum(masterDataRow => ((AssemblyRow)masterDataRow).Quantity);
		}

		private bool ValidateCategoryType(CategoryType categoryType)
		{
			return CategoryTypesForValidation.Contains(categoryType);
		}

		internal override String GetGuid(AsmInfoPart part)
		{
			// A null part or a null P_GUID both map to the empty string.
			return part?.P_GUID ?? String.Empty;
		}
	}
}
