/*
 * Keeps the CPM function-template rows of one part in step with a list of harness parts of type T.
 * Rows and parts are joined by a MappingLinkData that pairs each row's HpdLink with part Guids; it
 * is kept as the "FT_map" buffer in MasterDataStorage. UpdateCPMFunctionTemplate updates mapped
 * rows, inserts rows for unmapped parts and deletes rows left over, all inside one serializable
 * transaction. With no usable map it rewrites all rows and builds a fresh map. GetMasterDataRows
 * and MergeFuncTemplates go the other way: they read rows, hand out HpdLinks that are missing and
 * rebuild the map by part name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;

using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using QUADATO.Harness.PlatformCore.FunctionDefinitions.Abstractions;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionTemplates;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public abstract class StorageLogicFuncTemplate<T> : StorageLogic<T>
    {
        internal abstract SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position,
            int hpdLink, T part);
        internal abstract SqlData UpdateCpmRow(IDbTransaction transaction,
            MappingInfoRecord mir, int position, T part);

        protected abstract Dictionary<FuncDefCategory, List<FuncDefId>> FunctionRowID { get; }
        protected abstract string GetHpdName(T part);

        /// <summary>
        /// Turns raw rows into MasterDataFuncTemplateRows and fills in the mapping. A row whose
        /// HpdLink is null or 0 gets the next free link. For example, if the map maximum is 5 and
        /// the largest stored link is 8, new links start at 9, then 10. changed is true when any
        /// link was newly added to the map.
        /// </summary>
        private List<MasterDataRow> GetCpmFunctionData(List<SqlData> records, MappingLinkData mappingLinkData,
            out bool changed)
        {
            var ftRows = new List<MasterDataRow>();

            var availableHpdLink = GetAvailableHpdLink(records, mappingLinkData);
            changed = false;
            var noHpdLinkPositions = new List<int>();

            foreach (var record in records)
            {
                var storedHpdLink = (int?) SqlHelper.SafeCastValue<short>(record[Cpm.FunctionTemplate.HpdLink]);
                var hpdLink = storedHpdLink.HasValue && storedHpdLink.Value != 0
                    ? storedHpdLink.Value
                    : availableHpdLink++;
                // Every link the records use, stored or newly given, goes into this list; map
                // entries that are not in it are removed after the loop.
                noHpdLinkPositions.Add(hpdLink);
                var newRow = false;
                List<string> hpdIds;
                if (mappingLinkData.TryAddPosition(hpdLink, out hpdIds))
                {
                    changed = true;
                    newRow = true;
                }

                MasterDataFuncTemplateRow ftRow = null;
                if (typeof(T) == typeof(PinInfo))
                {
                    // A missing or non-short column value becomes the MinusOne constant, which is
                    // then passed to the definition lookup.
                    var funcCategory = record[Cpm.FunctionTemplate.FunctionDefCategory] as short? ?? Constant.Common.IntProperty.MinusOne;
                    var funcGroup = record[Cpm.FunctionTemplate.FunctionDefGroup] as short? ?? Constant.Common.IntProperty.MinusOne;
                    var funcId = record[Cpm.FunctionTemplate.FunctionDefId] as short? ?? Constant.Common.IntProperty.MinusOne;
                    var func = FunctionDefinitionFactory.GetFunctionDefinition(funcCategory, funcGroup, funcId, true);
                    // When no function definition matches, the class's own GetMasterDataRow builds
                    // the row, just as it does for any T other than PinInfo.
                    if (func == null)
                        ftRow = (MasterDataFuncTemplateRow) GetMasterDataRow(record, hpdIds);
                    else
                        ftRow = (MasterDataFuncTemplateRow) FunctionTemplateFactory.GetFunctionTemplateUpdater(func)
                            .GetMasterDataRow(record, hpdIds);
                }
                else
                    ftRow = (MasterDataFuncTemplateRow) GetMasterDataRow(record, hpdIds);

                if (ftRow != null)
                {
                    ftRow.NewRow = newRow;
                    ftRow.HpdLink = hpdLink;
                    // An unboxing cast, so the Position column must hold a boxed short or this
                    // throws.
                    ftRow.Position = (short) record[Cpm.FunctionTemplate.Position];
                    ftRows.Add(ftRow);
                }
            }

            // ToArray takes a snapshot first, so entries can be removed from the map while the
            // query is still being enumerated.
            mappingLinkData.GetAllPositions()
                .ToArray()
                .Except(noHpdLinkPositions)
                .ForEach(mappingLinkData.RemoveByFirst);

            return ftRows;
        }

        /// <summary>
        /// Returns the larger of the map's MaximumHpdLink + 1 and the largest stored link + 1. Rows
        /// whose link is null are ignored, and with no non-null links the stored side becomes 1.
        /// For example, a map maximum of 3 and stored links {2, null} give max(4, 3) = 4.
        /// </summary>
        private static int GetAvailableHpdLink(IEnumerable<SqlData> records, MappingLinkData cpmHpdMap)
        {
            var availableHpdLink = cpmHpdMap.MaximumHpdLink + 1;
            int noHpdLinkMax = records.Max(r => SqlHelper.SafeCastValue<short>(r[Cpm.FunctionTemplate.HpdLink])) + 1 ?? 1;
            if (noHpdLinkMax < availableHpdLink)
                return availableHpdLink;

            return noHpdLinkMax;
        }

        /// <summary>
        /// Keys rows by HpdLink, using the Zero constant when the link is missing. ToDictionary
        /// throws if two rows end up with the same key.
        /// </summary>
        protected Dictionary<int, MasterDataRow> GetCpmFunctionDataByHpdLink(IEnumerable<SqlData> records)
        {
            return records.ToDictionary(record =>
                SqlHelper.SafeCastValue<short>(record[Cpm.FunctionTemplate.HpdLink]) ?? Constant.Common.IntProperty.Zero,
                record => GetMasterDataRow(record, null));
        }

        /// <summary>
        /// Does nothing and returns an empty list unless currentFid is greater than the MinusOne
        /// constant. saveMapWires is set to whether the mapping changed. Unless readOnly is set,
        /// newly given links are written back to the CPM rows.
        /// </summary>
        protected override List<MasterDataRow> GetMasterDataRows(int currentFid, IDbTransaction transaction,
            ref bool saveMapWires,
            bool readOnly = false, MappingLinkData mld = null, MappingInfoRecord mir = null)
        {
            var data = new List<MasterDataRow>();
            if (currentFid > Constant.Common.IntProperty.MinusOne)
            {
                if (mir == null)
                    mir = GetIdentifiers(transaction, currentFid);

                var select = SelectFTForSpecificRows(transaction, mir, FunctionRowID);
                FillDefaultValuesForFT(transaction, mir.CpmPartId, mir.CpmVariantId);

                data = GetCpmFunctionData(select.ToList(), mld, out saveMapWires);
                if (!readOnly)
                    SaveNewPositionsToCpm(data, transaction, mir);
            }

            return data;
        }

        /// <summary>
        /// Writes HpdLink back only for rows flagged NewRow, finding each by part id, variant and
        /// position. The foreach casts each element, so a row of any other type throws.
        /// </summary>
        protected void SaveNewPositionsToCpm(List<MasterDataRow> cpmParts, System.Data.IDbTransaction transaction,
            MappingInfoRecord mir)
        {
            foreach (MasterDataFuncTemplateRow ftPart in cpmParts)
            {
                if (ftPart.NewRow)
                {
                    var overwriteWireData = new SqlData();
                    overwriteWireData.Add(Cpm.FunctionTemplate.HpdLink, ftPart.HpdLink);
                    new Update(Cpm.FunctionTemplate.TableName, overwriteWireData)
                    {
                        Where = (Cpm.FunctionTemplate.Id == mir.CpmPartId) &
                                (Cpm.FunctionTemplate.VariantId == mir.CpmVariantId) &
                                (Cpm.FunctionTemplate.Position == ftPart.Position)
                    }.Execute(transaction);
                }
            }
        }

        protected virtual void FillMissingDataFromCpm(MasterDataFuncTemplateRow row, T part) { }

        protected virtual void BeforeUpdate(IDbTransaction transaction, MappingInfoRecord mir,
            List<T> parts) { }

        protected virtual void ProcessMasterDataRows(List<MasterDataRow> masterDataRows) { }

        protected virtual void FillDefaultValuesForFT(IDbTransaction transaction, int cpmPartId, string cpmVariantId) { }

        /// <summary>
        /// Rebuilds the link mapping for a part by matching CPM row names to harness part names. An
        /// hpdPartId below the MinusOne constant clears hpdParts and returns an empty map. Rows
        /// whose name has no harness part are dropped from the map. For each mapped row, the old
        /// Guids are replaced with those of every part of that name, and each part is passed to
        /// FillMissingDataFromCpm. Because GetMasterDataRows runs with readOnly false, newly given
        /// links are saved to CPM here.
        /// </summary>
        internal MappingLinkData MergeFuncTemplates(IDbTransaction transaction,
            int hpdPartId, List<T> hpdParts)
        {
            var mapData = new MappingLinkData();
            if (hpdPartId < Constant.Common.IntProperty.MinusOne)
            {
                hpdParts.Clear();
                return mapData;
            }

            var changed = false;
            var mir = GetIdentifiers(transaction, hpdPartId);
            var masterDataRows = GetMasterDataRows(hpdPartId, transaction, ref changed, false, mapData, mir);
            ProcessMasterDataRows(masterDataRows);
            var pinByName = hpdParts.ToLookup(GetHpdName, p => p);

            foreach (var masterDataRow in masterDataRows)
            {
                var fr = masterDataRow as MasterDataFuncTemplateRow;
                if (fr == null)
                    continue;

                if (!pinByName.Contains(fr.Name))
                {
                    mapData.RemoveByFirst(fr.HpdLink);
                    continue;
                }

                List<string> hpdGuids;
                // Rows whose link is not in the map are neither remapped nor removed.
                if (mapData.TryGetByFirst(fr.HpdLink, out hpdGuids))
                {
                    mapData.ClearSecond(fr.HpdLink);

                    foreach (var hpdPart in pinByName[fr.Name].ToList())
                    {
                        mapData.Add(fr.HpdLink, GetGuid(hpdPart));
                        FillMissingDataFromCpm(fr, hpdPart);
                    }
                }
            }

            return mapData;
        }

        /// <summary>
        /// Deletes each given row by HpdLink, part id and variant, then drops its link from the map
        /// so the saved map names no deleted row.
        /// </summary>
        protected void RemoveOldFTRowsFromCpm(IDbTransaction transaction,
           Dictionary<int, MasterDataRow> p8Rows, MappingInfoRecord mir, MappingLinkData mappingLinkData)
        {
            foreach (var p8Row in p8Rows)
            {
                new Delete(Cpm.FunctionTemplate.TableName)
                {
                    Where = (Cpm.FunctionTemplate.HpdLink == p8Row.Key) &
                            (Cpm.FunctionTemplate.Id == mir.CpmPartId) &
                            (Cpm.FunctionTemplate.VariantId == mir.CpmVariantId)
                }.Execute(transaction);
                mappingLinkData.RemoveByFirst(p8Row.Key);
            }
        }

        /// <summary>
        /// Drops map entries whose link is not among the current CPM rows; ToList takes a snapshot
        /// so removal during the loop is allowed.
        /// </summary>
        protected static void ClearMappingLinkData(MappingLinkData mappingLinkData, Dictionary<int, MasterDataRow> p8Parts)
        {
            mappingLinkData.GetAllPositions().ToList().ForEach(
                p =>
                {
                    if (!p8Parts.ContainsKey(p))
                        mappingLinkData.RemoveByFirst(p);
                });
        }

        /// <summary>
        /// Deletes the selected rows first and only then reads the maximum position and link, so
        /// the new rows continue after whatever rows are left. Returns the serialized mapping of
        /// the new rows.
        /// </summary>
        protected byte[] OverwriteFTWithNewRows(IDbTransaction transaction,
            IEnumerable<T> parts, MappingInfoRecord mir)
        {
            new Delete(Cpm.FunctionTemplate.TableName)
            {
                Where = GetExprForSpecificRowsOfFT(mir, FunctionRowID)
            }.Execute(transaction);
            var availablePosition = GetMaximumPosition(transaction, mir.CpmPartId, mir.CpmVariantId) + 1;
            var availableHpdLink = GetMaximumHpdLink(transaction, mir.CpmPartId, mir.CpmVariantId) + 1;
            var mappingLinkData = new MappingLinkData();
            IterateParts(transaction, parts, mir, availablePosition, availableHpdLink, mappingLinkData);
            return FileManager.SerializeObject(mappingLinkData);
        }

        /// <summary>
        /// Inserts one default row per part and maps its link to the part's Guid. Position and link
        /// both rise by one for each part; for example, a start of position 7 and link 3 gives
        /// (7,3), then (8,4).
        /// </summary>
        protected virtual void IterateParts(IDbTransaction transaction,
            IEnumerable<T> parts, MappingInfoRecord mir, int availablePosition, int availableHpdLink,
            MappingLinkData mappingLinkData)
        {
            foreach (var partsItem in parts)
            {
                var cpmRowData = GetDefaultCpmRow(mir.CpmPartId, mir.CpmVariantId, availablePosition, availableHpdLink,
                    partsItem);
                mappingLinkData.Add(availableHpdLink, GetGuid(partsItem));
                new Insert(Cpm.FunctionTemplate.TableName, cpmRowData).Execute(transaction);
                availablePosition++;
                availableHpdLink++;
            }
        }

        protected override void SaveDataToCpm(MasterDataStorage storage, int fid, bool fastAccess, int currentFid,
            Connection connection, List<T> parts)
        {
            // Runs the whole update in one serializable transaction and commits once it returns,
            // whatever bool it returns.
            using (var transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
            {
                UpdateCPMFunctionTemplate(storage, fid, fastAccess, currentFid, transaction, parts);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns false, writing nothing, when the part's identifiers are not found. Otherwise it
        /// always saves a map under "FT_map" and returns true.
        /// </summary>
        internal virtual bool UpdateCPMFunctionTemplate(MasterDataStorage storage, int fid,
            bool fastAccess, int currentFid,
            IDbTransaction transaction, List<T> parts)
        {
            var mir = GetIdentifiers(transaction, currentFid);
            if (mir == null)
                return false;

            var select = SelectFTForSpecificRows(transaction, mir, FunctionRowID);
            var currentCpmParts = GetCpmFunctionDataByHpdLink(select);
            var availablePosition = GetMaximumPosition(transaction, mir.CpmPartId, mir.CpmVariantId) + 1;
            var availableHpdLink = GetMaximumHpdLink(transaction, mir.CpmPartId, mir.CpmVariantId) + 1;
            // The hook runs after the current rows and the next free position and link have been
            // read.
            BeforeUpdate(transaction, mir, parts);

            var currentData = storage.GetDataBuffer(fid, "FT_map", false);
            // A usable stored map allows an update in place; otherwise every selected row is
            // replaced.
            if (IsDataBufferOK(currentData))
            {
                var mappingLinkData = (MappingLinkData) FileManager.DeserializeObject(currentData);
                ClearMappingLinkData(mappingLinkData, currentCpmParts);

                foreach (var partsItem in parts)
                {
                    int cpmPos;
                    // The value found is the link half of the map pair, the same key that
                    // currentCpmParts uses, so the matched row can be taken out of the delete set
                    // below.
                    if (mappingLinkData.TryGetBySecond(GetGuid(partsItem), out cpmPos))
                    {
                        new Update(GetCpmTable().TableName,
                            UpdateCpmRow(transaction, mir, cpmPos, partsItem))
                        {
                            Where = GetExprForSpecificRowsOfFT(mir, FunctionRowID, cpmPos)
                        }.Execute(transaction);

                        // Removing the row here keeps it from being deleted by
                        // RemoveOldFTRowsFromCpm.
                        currentCpmParts.Remove(cpmPos);
                    }
                    else
                    {
                        // An unmapped part gets a new row with the next position and link, and the
                        // map pairing is recorded before the insert.
                        mappingLinkData.Add(availableHpdLink, GetGuid(partsItem));
                        new Insert(GetCpmTable().TableName,
                                GetDefaultCpmRow(mir.CpmPartId, mir.CpmVariantId, availablePosition, availableHpdLink, partsItem))
                            .Execute(transaction);

                        availablePosition++;
                        availableHpdLink++;
                    }
                }

                // Rows still in currentCpmParts matched no part, so they are deleted along with
                // their map entries.
                RemoveOldFTRowsFromCpm(transaction, currentCpmParts, mir, mappingLinkData);

                currentData = FileManager.SerializeObject(mappingLinkData);
            }
            else
                currentData = OverwriteFTWithNewRows(transaction, parts, mir);

            storage.StorageSaveImmediately(fid, "FT_map", currentData, fastAccess);

            return true;
        }

        protected override Table GetCpmTable()
        {
            return Cpm.FunctionTemplate;
        }
    }
}
