/*
 * Reads and writes library parts in the master-data database. Each part spans two sets of tables:
 * the Cpm part, variant, attribute and accessory-position tables, and the Hpd part, mapping,
 * property-value and link tables that give a part its GUID and version. Loading runs from a
 * database row through GetPartFromMasterData into QueryPartFromDb, which chooses a MappingInfo
 * from the product groups, creates or repairs the Hpd records, maps the gathered rows into a
 * GenericPart, validates it and caches it. SavePartToMasterData runs the reverse mapping and
 * writes the tables back inside the caller's transaction. The constructor must run LoadProperties,
 * LoadSchemas and PrepareValidations first, because loading and saving read the property ids, the
 * Cpm column list and the validator table that they fill. MergePart folds an imported part into an
 * existing one and then copies the imported part's storage entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Common.EntityTreeTraversers;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Enums;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.MathLib.Extensions;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FuncDefs;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using static QUADATO.Harness.PlatformCore.GenderQuerrySupport;
using QUADATO.Harness.PlatformCore.Interfaces;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Storage;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageCache;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.MasterData.Validation;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
    /// <summary>
    /// Instances keep state that their methods share. _propertyDict pairs Hpd property ids with
    /// FLEX_PROPERTY values, _partVariantSchema lists the Cpm part and variant columns, and
    /// _validationDict holds one validator per category. _optionsCache, _dbRowCache and _partCache
    /// hold rows and parts loaded earlier, so a lazy load can return data that was read before
    /// rather than fresh rows.
    /// </summary>
    public class MasterDataPartProcessor : MasterDataProcessorBase
    {
        /// <summary>
        /// Read by ValidatePinFunctionDefinitions: the pin-gender comparison against the connector
        /// definition runs only when this is true.
        /// </summary>
        public static readonly bool ValidateGender;

        /// <summary>
        /// The three loaders run in this order on the caller's transaction. QueryPartFromDb reads
        /// _partVariantSchema and _propertyDict, and SavePartToMasterData resolves property ids
        /// through _propertyDict, so neither works before construction finishes. _connection is the
        /// connection on which the transaction-less GetPartFromMasterData overload opens its own
        /// transaction.
        /// </summary>
        public MasterDataPartProcessor(Connection connection, MasterDataProvider provider, IDbTransaction transaction)
        {
            _connection = connection;
            _provider = provider;
            LoadProperties(transaction);
            LoadSchemas(transaction);
            PrepareValidations();
        }

        internal LinkedList<GenericPart> GetAllParts(Category cat)
        {
            return new LinkedList<GenericPart>();
        }

        /// <summary>
        /// Projects every mapping registered for the category type to its part type.
        /// LoadAssemblyParts uses this to build the product-group filter for child parts.
        /// </summary>
        internal IEnumerable<MasterDataPartType> GetPartTypes(CategoryType categoryType)
        {
            return GetMappingInfoByCategoryType(categoryType).Select(mi => mi.PartType);
        }

        internal IEnumerable<MappingInfo> GetMappingInfoByCategoryType(CategoryType categoryType)
        {
            // _mappings is the lookup that both the load path and the save path use to turn Cpm
            // product groups and categories into MappingInfo entries.
            return _mappings.GetByCategoryType(categoryType);
        }

        internal IEnumerable<MappingInfo> GetMappingInfoByPartType(MasterDataPartType partType)
        {
            return _mappings.GetByPartType(partType);
        }

        /// <summary>
        /// Picks the mapping to use when nothing stored says which category a Cpm row belongs to. A
        /// null or empty list gives null. With a hint, the first entry whose CategoryType equals
        /// the hint wins; without one, or when none matches, the first entry is used. Example:
        /// candidates for N_CONNECTOR and ASSEMBLY give the ASSEMBLY entry for hint ASSEMBLY, and
        /// the N_CONNECTOR entry for hint N_CABLE.
        /// </summary>
        internal static MappingInfo GetDefaultMappingInfo(
            List<MappingInfo> mappingInfoList,
            CategoryType? categoryTypeHint = null)
        {
            if (mappingInfoList == null || mappingInfoList.Count == 0)
            {
                return null;
            }

            MappingInfo mapping = null;
            if (categoryTypeHint != null)
            {
                // List.Find returns null when no entry matches, which falls through to the
                // first-entry fallback below.
                mapping = mappingInfoList.Find(mi => mi.CategoryType == categoryTypeHint);
            }

            if (mapping == null)
            {
                mapping = mappingInfoList.FirstOrDefault();
            }

            return mapping;
        }

        /// <summary>
        /// Gets <see cref="GenericPart"/> from MasterData database.
        /// </summary>
        /// <param name="record">Row from database.</param>
        /// <returns><see cref="GenericPart"/>.</returns>
        /// <param name="categoryType">
        /// If not null, function is limited to <paramref name="categoryType"/> or else returns null.
        /// </param>
        internal GenericPart GetPartFromMasterData(SqlData record, CategoryType? categoryType = null)
        {
            // Entry point for callers that have no transaction. A cached part that
            // IsPartInCacheUpToDate accepts for this row is returned without database work.
            // Otherwise the row is loaded lazily inside a new serializable transaction on
            // _connection.
            if (record == null)
            {
                return null;
            }

            GenericPart genericPart;
            if (IsPartInCacheUpToDate(record, out genericPart))
            {
                return genericPart;
            }

            // A null result rolls the transaction back. This undoes any Hpd part, mapping or data
            // rows that QueryPartFromDb wrote before rejecting the row, for example after
            // HandleCategoryChange when the category filter then fails. A built part commits those
            // writes.
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                var result = QueryPartFromDb(transaction, record, categoryType, lazy: true);
                if (result == null)
                {
                    transaction.Rollback();
                }
                else
                {
                    transaction.Commit();
                }

                return result;
            }
        }

        /// <summary>
        /// Gets <see cref="GenericPart"/> from MasterData database.
        /// </summary>
        /// <param name="transaction">SQL transaction.</param>
        /// <param name="record">Row from database.</param>
        /// <param name="lazy">
        /// Whether to use faster method which uses cached database rows, if true, the persitence with database won't be guaranteed.
        /// </param>
        /// <param name="categoryType">Category type.</param>
        internal GenericPart GetPartFromMasterData(
            IDbTransaction transaction,
            SqlData record,
            bool lazy,
            CategoryType? categoryType = null)
        {
            // Runs in the caller's transaction and never commits or rolls back. The part cache is
            // consulted only when lazy is true. With lazy false, QueryPartFromDb also clears the
            // row cache, so the part is built from fresh queries.
            if (record == null)
            {
                return null;
            }

            GenericPart genericPart;
            if (lazy && IsPartInCacheUpToDate(record, out genericPart))
            {
                return genericPart;
            }

            var result = QueryPartFromDb(transaction, record, categoryType, lazy);

            return result;
        }

        /// <summary>
        /// Gets <see cref="GenericPart"/> from MasterData database.
        /// </summary>
        /// <param name="transaction">SQL transaction.</param>
        /// <param name="guid">GUID.</param>
        /// <param name="lazy">
        /// Whether to use faster method which uses cached database rows, if true, the persitence with database won't be guaranteed.
        /// </param>
        public GenericPart GetPartFromMasterData(IDbTransaction transaction, string guid, bool lazy = false)
        {
            // Resolves a GUID in three steps. The Hpd mapping row gives the Cpm part id and
            // variant id. All variant rows of that Cpm part are then read with their Hpd columns.
            // Finally the row of the stored variant is loaded. Each step that finds nothing
            // returns null.
            var mappingRecord = new Select(Hpd.Mapping.CpmPartId, Hpd.Mapping.CpmVariantId)
                                    {
                                        Top = 1,
                                        From = Hpd.Mapping.TableName,
                                        Where = Hpd.Mapping.Guid == guid
                                    }.GetRow(transaction);

            if (mappingRecord == null)
            {
                return null;
            }

            var cpmPartId = (int)mappingRecord[Hpd.Mapping.CpmPartId];
            var cpmVariantId = (string)mappingRecord[Hpd.Mapping.CpmVariantId];
            SqlExprBinary whereExpr = Cpm.Part.Id == cpmPartId;

            var rows = MasterDataSqlHelper.SelectCpmPartsWithHpd(whereExpr).GetRows(transaction);
            var variantRow = rows.FirstOrDefault(r => ((string)r[Cpm.Variant.VariantId]) == cpmVariantId);
            if (variantRow == null)
            {
                return null;
            }

            var gid = SqlHelper.SafeCastValue<int>(variantRow[Hpd.Part.Id]);
            // gid ?? -1 turns an id that SafeCastValue gives as null into -1, so both a missing id
            // and a stored -1 end the lookup.
            if ((gid ?? -1) == -1)
            {
                return null;
            }

            var part = GetPartFromMasterData(transaction, variantRow, lazy);
            // IsVariant is set only when the Cpm part has more than one variant row. For example,
            // rows for variants "1" and "2" mark the loaded part as a variant, while a single row
            // leaves the flag as loaded.
            if (rows.Count > 1 && part != null)
            {
                part.IsVariant = true;
            }

            return part;
        }

        /// <summary>
        /// Replaces the mapping row of a GUID. The delete followed by the insert leaves a single
        /// row from this call for the GUID, which is written in the "N" format: 32 hex digits
        /// without hyphens.
        /// </summary>
        internal void SaveMappingInfoRecord(IDbTransaction transaction, MappingInfoRecord mir)
        {
            MasterDataProcessorBase.LogMessage($"MasterDataProcessor.SaveMappingInfoRecord {mir.DebuggerDisplay}");
            new Delete(Hpd.Mapping.TableName) { Where = Hpd.Mapping.Guid == mir.Guid.ToString("N") }.Execute(transaction);
            new Insert(
                Hpd.Mapping.TableName,
                new SqlData
                    {
                        { Hpd.Mapping.Guid, mir.Guid.ToString("N") },
                        { Hpd.Mapping.CpmPartId, mir.CpmPartId },
                        { Hpd.Mapping.CpmVariantId, mir.CpmVariantId },
                        { Hpd.Mapping.ProductTopGroup, mir.PartType.ProductTopGroup },
                        { Hpd.Mapping.ProductGroup, mir.PartType.ProductGroup },
                        { Hpd.Mapping.ProductSubGroup, mir.PartType.ProductSubGroup },
                        { Hpd.Mapping.CategoryType, mir.CategoryType }
                    }).Execute(transaction);
        }

        /// <summary>
        /// Looks the mapping row up by GUID only; the version in guidVer is not used.
        /// CanUsePartNumber reads a null result as the part name belonging to another part.
        /// </summary>
        public MappingInfoRecord GetMappingInfoRecord(IDbTransaction transaction, GUIDVer guidVer)
        {
            return MasterDataSqlHelper.GetMappingInfoRecord(
                new Select { Top = 1, From = Hpd.Mapping.TableName, Where = Hpd.Mapping.Guid == guidVer.GUID }.GetRow(transaction));
        }

        public MappingInfoRecord GetMappingInfoRecord(IDbTransaction transaction, int cpmPartId, string cpmVariantId)
        {
            // Finds the mapping record of a Cpm part and variant pair, reading at most one row.
            return
                MasterDataSqlHelper.GetMappingInfoRecord(
                    MasterDataSqlHelper.SelectMappingInfoRecords(Hpd.Mapping.CpmPartId == cpmPartId & Hpd.Mapping.CpmVariantId == cpmVariantId, 1).GetRow(transaction));
        }

        public void CopyPartInternal(IDbTransaction transaction, GUIDVer originalPartGV, GenericPart copyPart)
        {
            //"empty" part doesnt have ProductGroup. Hence retrieve it from db according to mapping
            var cpmPartType = GetMappingInfoRecord(transaction, originalPartGV).PartType;
            // The copy's own Cpm row is found by its part number. Its three group columns are then
            // overwritten with the original's values, cast to short.
            var row = new Select(Cpm.Part.ProductGroup, Cpm.Part.ProductSubGroup, Cpm.Part.ProductTopGroup)
                          {
                              Top = 1,
                              From = Cpm.Part.TableName,
                              Where = Cpm.Part.PartNumber == copyPart.Name
                          }.GetRow(transaction);

            row[Cpm.Part.ProductGroup] = (short)cpmPartType.ProductGroup;
            row[Cpm.Part.ProductSubGroup] = (short)cpmPartType.ProductSubGroup;
            row[Cpm.Part.ProductTopGroup] = (short)cpmPartType.ProductTopGroup;
            // Removing the id keeps the key column out of the update's SET list. The WHERE clause
            // finds the row by part number instead.
            row.Remove(Cpm.Part.Id);
            new Update(Cpm.Part.TableName, row){Where = Cpm.Part.PartNumber == copyPart.Name }.Execute(transaction);
        }

        /// <summary>
        /// Writes a GenericPart back to the Cpm and Hpd tables in the caller's transaction. Returns
        /// true on success, and false for an accessory list or a category that has no mapping.
        /// Steps: look up the stored mapping by GUID, run RevMap into dataDict, and split
        /// table-column keys into Cpm part, Cpm variant and Hpd part data. Then update or insert
        /// those rows and rewrite the mapping record. Next save properties, free properties,
        /// function templates, options, part names, versions, tags, links and accessory positions.
        /// Finally stamp the last-update time and remove the part from the cache.
        /// </summary>
        public bool SavePartToMasterData(IDbTransaction transaction, GenericPart part)
        {
            // Accessory lists are refused here with a RedPillMod failure report and a false
            // result; this method does not write them.
            if (part.PartType == CategoryType.L_ACCESSORIELIST)
            {
                RedPillMod.Fail("dev.reviewer", "SavePartToMasterData method is used for part which is AccessoryList");
                return false;
            }

            // The first mapping of the category is the default. For an existing part it is
            // replaced below by the mapping whose part type equals the stored one.
            var mappingInfoList = _mappings.GetByCategoryType(part.PartType);
            if (mappingInfoList == null || mappingInfoList.IsEmpty())
            {
                return false;
            }

            var cpmPartId = 0;
            // An empty variant string becomes "1"; a null variant stays null. For an existing part
            // this value is replaced by the stored variant id.
            string variant = part.Variant == "" ? "1" : part.Variant;
            var hpdPartId = 0;
            var version = 0;
            MasterDataProcessorDict dataDict = new MasterDataProcessorDict();

            // Reads the Hpd part id and version together with the stored Cpm ids and product
            // groups for this GUID. A null row means the GUID has no mapping yet and sends the
            // method down the insert branch.
            var row = GetPartRowFromDb(
                part.ID,
                transaction);

            // For a variant, the Cpm id is looked up by part name. A new variant is then attached
            // to the Cpm part that already carries the name instead of a new Cpm row.
            if (part.IsVariant)
            {
                cpmPartId = GetCpmPartIdFromCpmPartName(part.Name, transaction);
            }

            var defaultMapping = mappingInfoList.First();
            var isExisting = row != null;
            if (isExisting)
            {
                // The stored product groups choose the mapping. When none of the category's
                // mappings has that part type, the default mapping's class and groups are added to
                // dataDict. The split below then copies them into the Cpm part update, moving the
                // row to groups the category knows.
                var cpmType = MasterDataPartType.FromSqlRecordHpdMappingTable(row);
                var mapping = mappingInfoList.Find(mi => mi.PartType.Equals(cpmType));
                hpdPartId = (int)row[Hpd.Part.Id];
                cpmPartId = (int)row[Hpd.Mapping.CpmPartId];
                variant = (string)row[Hpd.Mapping.CpmVariantId];
                version = (int)row[Hpd.Part.Version];
                if (mapping == null)
                {
                    SetMasterDataPartGroups(dataDict.Add, defaultMapping.PartType);
                }
                else
                {
                    defaultMapping = mapping;
                }

                // data must be presented in dictionary to match part properties realization of map/revMap functionality
                dataDict.Add(Cpm.Part.Id, cpmPartId);
                dataDict.Add(Cpm.Variant.VariantId, part.Variant);

                // The stored function template rows of this variant go into dataDict under the
                // FunctionTemplates meta key, which SaveFunctionTemplates reads back after RevMap.
                // The Cpm note is added the same way when the row exists.
                var funcTemplates = MasterDataSqlHelper.SelectFunctionTemplates(
                    Cpm.FunctionTemplate.Id == cpmPartId & Cpm.FunctionTemplate.VariantId == variant).GetRows(transaction);

                dataDict.Add(new MetaDataKey(MetaKey.FunctionTemplates), funcTemplates);

                var partNote = LoadPartNote(cpmPartId, transaction);
                if (partNote != null)
                {
                    dataDict.Add(Cpm.Part.Note, partNote[Cpm.Part.Note]);
                }
            }

            // An ERP number that another Cpm part already holds is cleared to an empty string
            // before mapping, so the save continues without copying the duplicate. For a new part,
            // cpmPartId is still 0 unless the IsVariant lookup set it, so any stored holder with a
            // different id counts as another part.
            if (!CanUseErp(transaction, cpmPartId, part.GetErp()))
            {
                part.Properties[FLEX_PROPERTY.erpnumber] =
                    new Property(FLEX_PROPERTY.erpnumber, new ValueHolder(string.Empty));
            }

            // RevMap fills dataDict from the part. The loops below read table-column keys,
            // property keys and the free-property, function-template, option and part-name meta
            // keys from it. A false result throws, leaving any earlier writes of this call in the
            // caller's transaction.
            if (!defaultMapping.Mapping.RevMap(part, dataDict))
            {
                throw new Exception("Reverse Mapping failed during saving part [" + part?.Name.ToStringEx("NULL") + "]");
            }

            // Every Data_Table in new Libary Schema should have CraftElectro = TRUE =  Objsubtype = 12 = CraftElectro in Old Libary Schema
            // In new harness, this value is not saved in file format and GetPartFromMasterData() method has no information about it, so another solutions, just write true DICT key here
            dataDict[Cpm.Part.CraftElectro] = true;

            SqlData dataCpm = new SqlData();
            SqlData dataHpd = new SqlData();
            SqlData dataVariant = new SqlData();

            // Splits dataDict by target table. Keys of other types, and table-column keys for any
            // other table, are not copied here; the later loops read only the property and meta
            // keys.
            foreach (var kvp in dataDict)
            {
                TableColumnKey tableColumnKey = kvp.Key as TableColumnKey;
                if (tableColumnKey != null)
                {
                    if (tableColumnKey.Table == Cpm.Part.TableName)
                    {
                        dataCpm[tableColumnKey] = kvp.Value;
                    }
                    else if (tableColumnKey.Table == Cpm.Variant.TableName)
                    {
                        dataVariant[tableColumnKey] = kvp.Value;
                    }
                    else if (tableColumnKey.Table == Hpd.Part.TableName)
                    {
                        dataHpd[tableColumnKey] = kvp.Value;
                    }
                }
            }

            // new Guid throws when part.ID is not a valid GUID string. It runs before this method
            // issues any insert, update or delete of its own.
            var parsedGuid = new Guid(part.ID);

            if (isExisting)
            {
                // dataVariant carries the part's own variant id, added to dataDict before RevMap.
                // The variant row is therefore matched by the stored id, and the id read back
                // afterwards is the one the mapping record and function templates use from here
                // on.
                dataCpm.Remove(Cpm.Part.Id);
                new Update(Cpm.Part.TableName, dataCpm) { Where = Cpm.Part.Id == cpmPartId }.Execute(transaction);
                new Update(Cpm.Variant.TableName, dataVariant)
                    {
                        Where = Cpm.Variant.Id == cpmPartId & Cpm.Variant.VariantId == variant
                    }.Execute(transaction);
                variant = dataVariant[Cpm.Variant.VariantId].ToString();

                new Update(Hpd.Part.TableName, dataHpd){ Where = Hpd.Part.Guid == part.ID }.Execute(transaction);
            }
            else
            {
                // Product groups go into the new Cpm row only for a non-variant part. A new
                // variant of an existing Cpm part keeps the groups already on that row.
                if (!part.IsVariant)
                {
                    SetMasterDataPartGroups(dataCpm.Add, defaultMapping.PartType);
                }

                int? insertId;
                // When a Cpm row with this part number already exists, it is updated rather than
                // adding a second row with the same number. Otherwise the inserted row's id comes
                // from GetLastInsertedId, and a null id throws below.
                if (!DoesTblPartExist(part.Name, transaction))
                {
                    new Insert(Cpm.Part.TableName, dataCpm).Execute(transaction);
                    insertId = SqlHelper.GetLastInsertedId(transaction);
                }
                else
                {
                    // cpmPartId comes from the IsVariant lookup above, or from the part number
                    // lookup here when it is still 0.
                    if (cpmPartId == 0)
                    {
                        cpmPartId = GetCpmPartIdFromCpmPartName(part.Name, transaction);
                    }

                    dataCpm.Remove(Cpm.Part.Id);
                    // Updating the existing Cpm row overwrites its columns with the mapped part
                    // data. Its id is then reused as the parent of the new variant row.
                    new Update(Cpm.Part.TableName, dataCpm){Where = Cpm.Part.Id == cpmPartId}.Execute(transaction);
                    insertId = cpmPartId;
                }

                if (insertId == null)
                {
                    throw new Exception("Can't get ID of created part.");
                }

                cpmPartId = insertId.Value;

                // A new variant row is inserted for every new part, keyed by the Cpm id and the
                // variant chosen above. CreateHpdPart then adds the Hpd part row for the GUID with
                // CategoryType.INVALID, and the following update fills it with the mapped Hpd
                // columns.
                dataVariant.Add(Cpm.Variant.Id, cpmPartId);
                dataVariant.Add(Cpm.Variant.VariantId, variant);
                new Insert(Cpm.Variant.TableName, dataVariant).Execute(transaction);
                variant = dataVariant[Cpm.Variant.VariantId].ToString();

                hpdPartId = CreateHpdPart(transaction, null, parsedGuid, CategoryType.INVALID);
                new Update(Hpd.Part.TableName, dataHpd){Where = Hpd.Part.Guid == part.ID}.Execute(transaction);
            }

            // The mapping record is rewritten with the final Cpm id, the variant id, and the
            // product groups and category of the chosen mapping. A part whose stored groups
            // matched no mapping is therefore saved under the default mapping's groups.
            var mappingInfoRecord = ComposeMappingRecord(parsedGuid, cpmPartId, variant, defaultMapping);
            SaveMappingInfoRecord(transaction, mappingInfoRecord);

            // saves properties
            foreach (var kvp in dataDict)
            {
                PropertyKey propertyKey = kvp.Key as PropertyKey;
                if (propertyKey != null)
                {
                    // Each property key except version is written to the Hpd property values of
                    // this Hpd part id; the version goes into the Hpd part row further down.
                    // SaveProperty throws for a property missing from _propertyDict.
                    if (propertyKey.FlexProperty != FLEX_PROPERTY.version)
                    {
                        ValueHolder valueHolder = kvp.Value as ValueHolder;
                        var prop = new Property(propertyKey.FlexProperty, valueHolder);
                        SaveProperty(transaction, hpdPartId, prop);
                    }
                }
            }

            // Free properties are saved against the Cpm part id, so all variants share them.
            // Function templates are saved per Cpm id and variant, and part names per Hpd part id.
            var freePropRows = dataDict[new MetaDataKey(MetaKey.FreeProperties)] as List<SqlData>;
            SaveFreeProperties(transaction, cpmPartId, freePropRows);

            object funcTemplateRowsObj;
            if (dataDict.TryGetValue(new MetaDataKey(MetaKey.FunctionTemplates), out funcTemplateRowsObj))
            {
                SaveFunctionTemplates(transaction, cpmPartId, variant, funcTemplateRowsObj as List<SqlData>);
            }

            object optionsObj;
            if (dataDict.TryGetValue(new MetaDataKey(MetaKey.Options), out optionsObj))
            {
                SaveOptions(transaction, optionsObj as Dictionary<string, object>);
            }

            object partNamesObj;
            if (dataDict.TryGetValue(new MetaDataKey(MetaKey.PartNames), out partNamesObj))
            {
                SavePartNames(transaction, hpdPartId, partNamesObj as List<SqlData>);
            }

            //increment version
            if (version != 0 && version > part.Version)
            {
                // A stored version newer than the part's replaces it and is incremented once; a
                // new part, whose stored version is 0, keeps its own version. The Hpd part update
                // that follows writes this version together with the family, props and data
                // versions. It also sets Valid to true only for PartValidationState.VALID.
                part.Version = Core.Utils.Utils.IncrementBuildVersion(version);
            }

            //set updated values in hpd.part
            new Update(
                Hpd.Part.TableName,
                new SqlData
                    {
                        { Hpd.Part.Family, part.Family },
                        { Hpd.Part.Version, part.Version },
                        { Hpd.Part.PropsVersion, part.PropsVersion },
                        { Hpd.Part.DataVersion, part.DataVersion },
                        { Hpd.Part.Valid, part.ValidationState == PartValidationState.VALID }
                    }) { Top = 1, Where = Hpd.Part.Id == hpdPartId }.Execute(transaction);

            //delete old tags
            new Delete(Cpm.Attribute.TableName) { Where = Cpm.Attribute.Id == cpmPartId }.Execute(transaction);

            //write tags to tbl_attribute
            if (part.Tags != null)
            {
                // Tags are rewritten after the delete above. Each tag not starting with "@SYS@"
                // gets a row at positions 1, 2, 3 in list order. For example, tags "A", "@SYS@x"
                // and "B" become A at 1 and B at 2.
                int i = 1;
                foreach (string attribute in part.Tags.WhereNot(tag => tag.StartsWith("@SYS@")))
                {
                    new Insert(
                        Cpm.Attribute.TableName,
                        new SqlData
                                {
                                    { Cpm.Attribute.Class, 1 },
                                    { Cpm.Attribute.Id, cpmPartId },
                                    { Cpm.Attribute.Position, i++ },
                                    { Cpm.Attribute.Value, attribute }
                                }).Execute(transaction);
                }
            }

            // Finds every Hpd part mapped to this Cpm part, including other variants of it, and
            // saves the links of each. The last argument is false only for the Hpd part being
            // saved. Ids that cannot be read become -1 and are skipped.
            var linksData = new Select(Hpd.Part.Id)
                                {
                                    From = Hpd.Part.TableName,
                                    Join = new Join(Hpd.Mapping.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid),
                                    Where =
                                        Hpd.Mapping.CpmPartId ==
                                        cpmPartId
                                }.GetRows(transaction);

            var gids = linksData.Select(rr => SqlHelper.SafeCastValue<int>(rr[Hpd.Part.Id]) ?? -1);

            // Process all HpdPartIds that match CpmPartId
            foreach (var hpdId in gids.Where(hpdId => hpdId != -1).ToList())
            {
                SaveLinksToHpdTable(transaction, part, hpdId, hpdId != hpdPartId);
            }

            // Accessory positions are rebuilt from part.Links and the last-update stamp is
            // written. The part is removed from _partCache so the next load rebuilds it from the
            // saved rows.
            SaveAttachedPartsToCpmTable(transaction, part, cpmPartId);
            SaveLastUpdate(transaction);
            _partCache.RemovePart(part.GuidVer.GUID);

            return true;
        }

        /// <summary>
        /// Saves column into database.
        /// </summary>
        /// <param name="transaction">SqlConnection transacction.</param>
        /// <param name="compareFunc">Compare function.</param>
        /// <param name="columnKey">Column key.</param>
        /// <param name="data">Data.</param>
        public void SaveTableColumn(IDbTransaction transaction, SqlExpr compareFunc, TableColumnKey columnKey, object data)
        {
            // Updates one column in at most one row (Top = 1) matched by compareFunc; the target
            // table is the column key's table.
            new Update(columnKey.Table, new SqlData { { columnKey, data } })
            {
                Top = 1,
                Where = compareFunc
            }.Execute(transaction);
        }

        /// <summary>
        /// Gets value from database
        /// </summary>
        /// <param name="trans">SqlConnection transaction.</param>
        /// <param name="compareFunc">Compare function.</param>
        /// <param name="columnKey">Desired value in specific column.</param>
        public object GetTableColumn(IDbTransaction trans, SqlExpr compareFunc, TableColumnKey columnKey)
        {
            // Reads the column from the first row matched by compareFunc. The null-conditional
            // access makes a missing row return null instead of throwing.
            var sqlData = new Select(columnKey)
            {
                Top = 1,
                From = columnKey.Table,
                Where = compareFunc
            }.GetRow(trans);
            return sqlData?[columnKey];
        }

        /// <summary>
        /// Saves modification date of database to database.
        /// </summary>
        /// <param name="transaction">SqlConnection transaction</param>
        public void SaveLastUpdate(IDbTransaction transaction)
        {
            // Passes local time; the other overload converts it for each of its two columns.
            SaveLastUpdate(transaction, DateTime.Now);
        }

        /// <summary>
        /// Saves modification date of database to database.
        /// </summary>
        /// <param name="transaction">SqlConnection transaction</param>
        /// <param name="dateTime">Datetime to save</param>
        public void SaveLastUpdate(IDbTransaction transaction, DateTime dateTime)
        {
            // The stamp is written twice. The Hpd config row gets the value of ToFileTimeUtc
            // formatted by Real2Str. The Cpm option named "lastchange" gets a UTC string in the
            // pattern yyyy-MM-ddTHH:mm:ssZ, formatted with the invariant culture.
            new Update(
                Hpd.DbConfig.TableName,
                new SqlData
                    {
                        { Hpd.DbConfig.LastUpdate, Core.Utils.Utils.Real2Str(dateTime.ToFileTimeUtc()) }
                    }) { Top = 1 }.Execute(transaction);

            // ToUniversalTime converts a local or unspecified time to UTC before the Z-suffixed
            // string is built; a value already of UTC kind stays as it is.
            dateTime = dateTime.ToUniversalTime();
            new Update(Cpm.Option.TableName, new SqlData { { Cpm.Option.Value, dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) } })
                {
                    Top = 1,
                    Where = Cpm.Option.Name == @"lastchange"
                }.Execute(transaction);
        }

        /// <summary>
        /// Returns all part names.
        /// </summary>
        /// <param name="transaction">
        /// Sql connection.
        /// </param>
        /// <returns>
        /// List of all parts.
        /// </returns>
        public List<PartNameGuidVerCat> GetAllPartNames(IDbTransaction transaction)
        {
            // Lists every Cpm part variant that has a part number, including rows with no Hpd part
            // yet. For those rows the Hpd values become a null GUID, version 0 and a CategoryType
            // cast from 0.
            var select = MasterDataSqlHelper.SelectCpmPartsAlsoWithoutHpd();
            select.Where = select.Where & Cpm.Part.PartNumber.IsNotNull();

            var rows = select.GetRows(transaction);

            var parts = new List<PartNameGuidVerCat>();
            // A null or empty result gives an empty list, not null.
            if ((rows == null) || (rows.Count == 0))
            {
                return parts;
            }

            foreach (var row in rows)
            {
                var nameCpm = SqlHelper.SafeCastRef<string>(row[Cpm.Part.PartNumber]);

                // A part number that SafeCastRef cannot read as a string is skipped.
                if (nameCpm == null)
                {
                    continue;
                }

                var variant = SqlHelper.SafeCastRef<string>(row[Cpm.Variant.VariantId]);
                var guid = SqlHelper.SafeCastRef<string>(row[Hpd.Part.Guid]);
                var version = SqlHelper.SafeCastValue<int>(row[Hpd.Part.Version]) ?? 0;
                var cat = (CategoryType)(SqlHelper.SafeCastValue<int>(row[Hpd.Mapping.CategoryType]) ?? 0);

                var item = new PartNameGuidVerCat(nameCpm, variant, guid, version, cat);

                parts.Add(item);
            }

            return parts;
        }

        internal bool CanUseErp(IDbTransaction transaction, int? cpmPartId, string erp)
        {
            // Reports whether erp may be stored on the given Cpm part. A null or empty number is
            // always allowed. Otherwise it is allowed when no Cpm row holds it, or when the first
            // holder found is this part. Example: ERP "X1" on Cpm part 7 gives true for cpmPartId
            // 7 and false for 8. A null cpmPartId never equals a found id, so it gives false
            // whenever the number is in use.
            if (string.IsNullOrEmpty(erp))
            {
                return true;
            }

            // ReSharper disable once PossibleInvalidOperationException
            var resultId = new Select(Cpm.Part.Id) { Top = 1, From = Cpm.Part.TableName, Where = Cpm.Part.ErpNumber == erp }.GetFirstRecord<int>(transaction);

            if (resultId != null)
            {
                return resultId == cpmPartId;
            }

            return true;
        }

        internal CanUsePartNameResult CanUsePartNumber(IDbTransaction transaction, string partNumber, string variant, GUIDVer guidVer)
        {
            // Decides whether a part number and variant may be used by the part with this GUID.
            // The number is free when no Cpm row has it. When one does, the GUID's mapping record
            // must point to that same Cpm part; otherwise the name belongs to another part.
            var resultId = new Select(Cpm.Part.Id) { Top = 1, From = Cpm.Part.TableName, Where = Cpm.Part.PartNumber == partNumber }.GetFirstRecord<int>(transaction);

            if (resultId == null)
            {
                // part name not yet defined
                return CanUsePartNameResult.CAN_USE_PART_NAME;
            }

            var mir = GetMappingInfoRecord(transaction, guidVer);

            if (mir == null)
            {
                // part name is already defined, but for other guid
                return CanUsePartNameResult.ERROR_PART_NAME_ALREADY_USED_FOR_ANOTHER_PART;
            }

            var cpmPartId = mir.CpmPartId;

            // ReSharper disable once PossibleInvalidOperationException
            if (resultId.Value != cpmPartId)
            {
                // part name is already defined, but for other guid
                return CanUsePartNameResult.ERROR_PART_NAME_ALREADY_USED_FOR_ANOTHER_PART;
            }

            // part name is already defined for other variant?
            var cpmVariantId = mir.CpmVariantId;
            // Keeping the mapped variant id is allowed. A different id is allowed only when no
            // variant with that id exists yet under the part number. Example: mapped variant "1",
            // requested "2", and an existing variant "2" give the variant error.
            if (variant != cpmVariantId && !this.CanUseNewVariantName(transaction, partNumber, variant))
            {
                return CanUsePartNameResult.ERROR_VARIANT_NAME_ALREADY_USED_FOR_ANOTHER_SAME_PART;
            }

            return CanUsePartNameResult.CAN_USE_PART_NAME;
        }

        /// <summary>
        /// Returns true when no Cpm part with this number has a variant with this id. Through the
        /// join, a part row that lacks that variant does not count.
        /// </summary>
        internal bool CanUseNewVariantName(IDbTransaction transaction, string partNumber, string variant)
        {
            var iCountNum = new Select(Cpm.Part.Id)
                                {
                                    Top = 1,
                                    From = Cpm.Part.TableName,
                                    Join = new Join(Cpm.Variant.TableName, Cpm.Part.Id, Cpm.Variant.Id),
                                    Where =
                                        Cpm.Part.PartNumber == partNumber & Cpm.Variant.VariantId == variant
                                }.GetFirstRecord<int>(transaction);

            return iCountNum == null;
        }

        public List<string> GetTags(IDbTransaction transaction, int? cpmPartId = null)
        {
            // Without an id, the tags of all parts are read; with an id, the query is narrowed to
            // that Cpm part. The first column of each record is taken and duplicates are dropped,
            // so a tag used on several parts appears once.
            var selectTags = MasterDataSqlHelper.SelectGetTags();
            if (cpmPartId != null)
            {
                selectTags.Where &= Cpm.Attribute.Id == cpmPartId.Value;
            }
            var getTags = selectTags.GetRecords(transaction);
            return getTags.Select(r => r.GetString(0)).Distinct().ToList();
        }

        internal List<TableColumnKey> GetSchema(IDbTransaction transaction, Table table)
        {
            var res = new List<TableColumnKey>();
            // Reads the table's column names from INFORMATION_SCHEMA.COLUMNS, matched by table
            // name. Null or empty names are skipped.
            var query = new Select("COLUMN_NAME")
                            {
                                From = "INFORMATION_SCHEMA.COLUMNS",
                                Where = (SqlExpr)"TABLE_NAME" == table.TableName
                            };

            foreach (var record in query.GetRecords(transaction))
            {
                var columnName = record[null, "COLUMN_NAME"] as string;
                if (!string.IsNullOrEmpty(table.TableName) && !string.IsNullOrEmpty(columnName))
                {
                    res.Add(new TableColumnKey(table.TableName, columnName));
                }
            }

            return res;
        }

        /// <summary>
        /// Merges part with specified id with new part.
        /// </summary>
        /// <param name="existingPart"><see cref="GenericPart"/> which are already in DB</param>
        /// <param name="newPart"><see cref="GenericPart"/></param>
        /// <param name="storage">provides access to new part storage, DB in case of connect and plan import</param>
        internal void MergePart(GenericPart existingPart, GenericPart newPart, IStorage storage)
        {
            // Merges newPart into existingPart inside one serializable transaction on the
            // provider's active connection. Properties are merged, Hpd data of the existing part
            // is dropped, and the merged part is saved. Its Hpd part row and mapping are then
            // moved to newPart's GUID, with newPart's version incremented once. Links are merged.
            // Storage entries of newPart are read and their function templates merged. The
            // transaction commits before the storage entries are written, so those writes are not
            // part of it.
            using (var transaction = SqlHelper.BeginTransaction(_provider.ActiveConnection, IsolationLevel.Serializable))
            {
                // calculate cpmPartId and hpdPartId
                var cpmPartId = GetCpmPartIdFromCpmPartName(existingPart.Name, transaction);
                // Both ids come from the existing part. A 0 from either lookup means no row and
                // stops the merge with an exception before any write.
                if (cpmPartId == 0)
                {
                    throw new Exception(string.Format("Failed to find part {0} ({1}) in tblPart table.", existingPart.Name, existingPart.GuidVer));
                }

                var hpdPartId = GetHpdPartIdFromGuidVer(existingPart.GuidVer.GUID, transaction);
                if (hpdPartId == 0)
                {
                    throw new Exception(string.Format("Failed to find part {0} ({1}) in hpd_part table.", existingPart.Name, existingPart.GuidVer));
                }

                //merge properties
                foreach (KeyValuePair<PropID, Property> newProperty in newPart.Properties)
                {
                    // A property present in both parts is replaced only when the new value's
                    // string is not empty. A property only newPart has is added. Properties only
                    // existingPart has are kept.
                    var destinationPropName = newProperty.Key;
                    var destinationProperty = newProperty.Value;

                    if (existingPart.Properties.TryGetValue(destinationPropName, out var currentProperty))
                    {
                        if(!newProperty.Value.ValueHolder.IsStrValEmpty())
                            existingPart.Properties[destinationPropName] = destinationProperty;
                    }
                    else
                    {
                        existingPart.Properties.Add(destinationProperty);
                    }
                }

                //reset func template hpdlinks (tbl_funcdef.idHpdLink) pointing to hpd.data
                new Update(
                    Cpm.FunctionTemplate.TableName,
                    new SqlData { { Cpm.FunctionTemplate.HpdLink, null } }
                    )
                {
                    // The function template links are cleared first, so no template row of this
                    // Cpm part and the existing part's variant still refers to the Hpd data rows
                    // deleted next.
                    Where = Cpm.FunctionTemplate.Id == cpmPartId & Cpm.FunctionTemplate.VariantId == existingPart.Variant
                }.Execute(transaction);

                //delete hpd data
                new Delete(Hpd.Data.TableName)
                {
                    Where = Hpd.Data.IdPart == hpdPartId
                }.Execute(transaction);

                //save cpm parts and hpd fds (tbl_funcdef)
                SavePartToMasterData(transaction, existingPart);

                //increment version
                var newVersion = Core.Utils.Utils.IncrementBuildVersion(newPart.Version);

                //update Attributes on current part 
                new Update(Hpd.Part.TableName,
                    new SqlData
                    {
                        { Hpd.Part.Guid, newPart.ID}, 
                        { Hpd.Part.Version, newVersion }
                    })
                {
                    // The Hpd part row and then the mapping row are re-keyed from the existing
                    // GUID to newPart's, so after commit the merged data answers to the imported
                    // GUID.
                    Where = Hpd.Part.Guid == existingPart.ID
                }.Execute(transaction);
                    
                //update mapping
                new Update(Hpd.Mapping.TableName, new SqlData
                {
                    { Hpd.Mapping.Guid, newPart.ID }
                })
                {
                    Where = Hpd.Mapping.Guid == existingPart.ID
                }.Execute(transaction);

                // copy name parts from newPart to existingPart
                existingPart.Links.RemoveAll(o => newPart.Links.Any(p =>
                                                                    p.PartName == o.PartName &&
                                                                    p.Variant == o.Variant &&
                                                                    (p.Placement == o.Placement || (p.Placement.IsNullOrEmpty() && o.Placement.IsNullOrEmpty()))));
                // Links of existingPart that newPart also has are removed, and newPart's links are
                // appended, so newPart's entries win and sit at the end. Two links match on part
                // name, variant and placement; two empty placements count as equal.
                existingPart.Links.AddRange(newPart.Links);

                // update part fields
                existingPart.ID = newPart.ID;
                // ID and version are set on the object only after the rows are re-keyed, so the
                // link, accessory and storage calls below see the new values.
                existingPart.Version = newVersion;

                // merge new links form hpd.data to cpm.accessoryposition and hpd.link
                SaveLinksToHpdTable(transaction, existingPart, hpdPartId, false);

                // sync cpm.accessoryposition
                SaveAttachedPartsToCpmTable(transaction, existingPart, cpmPartId);

                // retrieve master data storage
                var storageWrite = LibrarySystem.ProviderWrite?.StorageRead as MasterDataProxyStorage;
                // The write storage must be a MasterDataProxyStorage reached through
                // LibrarySystem.ProviderWrite. Anything else stops the merge with an exception
                // before commit.
                if (storageWrite == null)
                {
                    throw new Exception(
                                        string.Format("Failed to resolve storage while merging part {0} ({1})",
                                                      existingPart.Name,
                                                      existingPart.GuidVer));
                }

                // read entities and save them into DB
                var storageItems = new List<(string, byte[], byte[])>();

                int wri = storageWrite.StorageOpenWrite(existingPart.GuidVer);
                int readi = storage.StorageOpenRead(newPart.GuidVer);

                // Each entry of newPart's storage is copied. Pin lists, super-pin info, and cable
                // structures of N_CABLE or N_RIBBONCABLE parts are deserialized. Their function
                // templates are merged against the Hpd part id in the open transaction, and the
                // objects are serialized again. Other entries are copied unchanged.
                foreach (string item in storage.StorageGetAllParts(readi))
                {
                    byte[] data = storage.StorageGetDataBuffer(readi, item);

                    MappingLinkData programmatyFunctionTemplates = null;

                    if (item == "pin_list")
                    {
                        StorageLogicForConnector logic = MasterDataStorage.GetPinStorageLogic(newPart.PartType, ProductGroups.Und);
                        PinInfoList file = (PinInfoList)FileManager.DeserializeObject(data);
                        programmatyFunctionTemplates = logic.MergeFuncTemplates(transaction, hpdPartId, file);
                        data = FileManager.SerializeObject(file);
                    }
                    else if (item == "superpin_info")
                    {
                        StorageLogicForConnector logic = MasterDataStorage.GetPinStorageLogic(newPart.PartType, ProductGroups.Und, isSuperPin: true);
                        SuperPinInfo file = (SuperPinInfo)FileManager.DeserializeObject(data);
                        programmatyFunctionTemplates = logic.MergeFuncTemplates(transaction, hpdPartId, file.Pins);
                        data = FileManager.SerializeObject(file);
                    }
                    else if (item == "cable_structure" && newPart.PartType == CategoryType.N_CABLE)
                    {
                        StorageLogicForCable logic = new StorageLogicForCable();
                        CableEntity file = (CableEntity)FileManager.DeserializeObject(data);
                        List<CableEntWireBase> wires = file.ChildrenFlat().OfType<CableEntWireBase>().ToList();
                        programmatyFunctionTemplates = logic.MergeFuncTemplates(transaction, hpdPartId, wires);
                        data = FileManager.SerializeObject(file);
                    }
                    else if (item == "cable_structure" && newPart.PartType == CategoryType.N_RIBBONCABLE)
                    {
                        StorageLogicForCable logic = new StorageLogicForCable();
                        CableEntity file = (CableEntity)FileManager.DeserializeObject(data);
                        List<CableEntWireBase> wires = file.ChildrenFlat().OfType<CableEntWireBase>().ToList();
                        programmatyFunctionTemplates = logic.MergeFuncTemplates(transaction, hpdPartId, wires);
                        data = FileManager.SerializeObject(file);
                    }

                    byte[] programmatyFunctionTemplatesData = null;

                    // A non-null merge result is serialized so it can be saved under "FT_map" just
                    // before its entry.
                    if (programmatyFunctionTemplates != null)
                    {
                        programmatyFunctionTemplatesData = FileManager.SerializeObject(programmatyFunctionTemplates);
                    }

                    storageItems.Add((item, data, programmatyFunctionTemplatesData));
                }

                // The commit comes before any storage write, which is why the entries are
                // collected first. An exception in the loop above leaves the transaction
                // uncommitted.
                transaction.Commit();

                // Entries are saved in the order they were read, each preceded by its FT_map data
                // when present. Both storage handles are closed afterwards.
                foreach ((string item, byte[] data, byte[] programmatyFunctionTemplates) in storageItems)
                {
                    if (programmatyFunctionTemplates != null)
                    {
                        storageWrite.StorageSaveImmediately(wri, "FT_map", programmatyFunctionTemplates);
                    }

                    storageWrite.StorageSaveImmediately(wri, item, data);
                }

                storage.StorageClose(readi);
                storageWrite.StorageClose(wri);
            }
        }
        #region Private
        /// <summary>
        /// Saves parts from <see cref="GenericPart.Links"/> to our masterdata hpd.data and cpm.accessoryposition tables.
        /// </summary>
        private void SaveAttachedPartsToCpmTable(IDbTransaction transaction, GenericPart part, int cpmPartId)
        {
            // clean cpm.accessoryposition
            new Delete(Cpm.AccessoryPosition.TableName) { Where = Cpm.AccessoryPosition.Id == cpmPartId }.Execute(transaction);

            // position is shared by every link, so rows are numbered 1, 2, 3 in link order across
            // all links, including the repeated rows of one link.
            int position = 1;
            // InsertData writes count rows for one link that differ only in position.
            // Accessory-list links get part type ACCESSORYLIST. Any other link loads its part
            // lazily by GUID and converts the category through the IGetMeMasterDataMapping
            // registered as "pleaseMapMe". It falls back to INVALID when the part or the converter
            // is missing.
            void InsertData(GUIDVerLinkEntry partLink, int count)
            {
                PlatformPartType partType = PlatformPartType.INVALID;
                if (partLink.Category == LinkCategory.ACCESSORYLIST)
                {
                    partType = PlatformPartType.ACCESSORYLIST;
                }
                else
                {
                    GenericPart linkedPart = GetPartFromMasterData(transaction, partLink.GUID, lazy: true);
                    if (linkedPart != null)
                    {
                        IGetMeMasterDataMapping converter =
                            SimpleIoCContainer.GetInstance(typeof(IGetMeMasterDataMapping), "pleaseMapMe") as IGetMeMasterDataMapping;

                        // there are accesories which are not defined as libparts
                        partType = converter?.GetPlatformPartTypeFromCategoryType(
                                       linkedPart.PartType) ?? PlatformPartType.INVALID;
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    new Insert(
                        Cpm.AccessoryPosition.TableName,
                        new SqlData
                            {
                                { Cpm.AccessoryPosition.Id, cpmPartId },
                                { Cpm.AccessoryPosition.PartNr, partLink.PartName },
                                { Cpm.AccessoryPosition.Position, position },
                                { Cpm.AccessoryPosition.Variant, partLink.Variant },
                                { Cpm.AccessoryPosition.Necessary, partLink.Type == LinkType.ALWAYS },
                                { Cpm.AccessoryPosition.PartType, partType },
                                { Cpm.AccessoryPosition.Placement, partLink.Placement }
                            }).Execute(transaction);
                    position++;
                }
            }

            // IS_PART_OF links are not written. A link whose Unit is 0 or -1 is written Count_Unit
            // times, cast to int; any other unit is written once. For example, Unit -1 with
            // Count_Unit 3 gives three rows, and Unit 5 with Count_Unit 2 gives one row.
            foreach (GUIDVerLinkEntry partLink in part.Links.Where(p => p.Type != LinkType.IS_PART_OF))
            {
                if (partLink.Unit == 0 || partLink.Unit == -1)
                {
                    InsertData(partLink, (int)partLink.Count_Unit);
                }
                else
                {
                    InsertData(partLink, 1);
                }
            }
        }

        /// <summary>
        /// True only when a Cpm row with this part number exists and its id is not DBNull. It runs
        /// the same query as GetCpmPartIdFromCpmPartName, which returns 0 in exactly the cases
        /// where this returns false.
        /// </summary>
        private bool DoesTblPartExist(string cpmPartName, IDbTransaction transaction)
        {
            var selectTblPart = new Select(Cpm.Part.Id)
                                    {
                                        Top = 1,
                                        From = Cpm.Part.TableName,
                                        Where = Cpm.Part.PartNumber == cpmPartName
                                    };
            var row = selectTblPart.GetRow(transaction);

            return row != null && !(row[Constants.TableList.Cpm.Part.Id] is DBNull);
        }

        /// <summary>
        /// Returns the row holding only the note column, or null when the Cpm id has no row.
        /// </summary>
        private SqlData LoadPartNote(int cpmPartId, IDbTransaction transaction)
        {
            var selectNote = new Select(Cpm.Part.Note)
                                 {
                                     Top = 1,
                                     From = Cpm.Part.TableName,
                                     Where = Cpm.Part.Id == cpmPartId
                                 };

            var partNote = selectNote.GetRow(transaction);
            return partNote;
        }

        /// <summary>
        /// Returns the id of the first Cpm row with this part number, or 0 when there is none or
        /// its id is DBNull; callers treat 0 as not found.
        /// </summary>
        private int GetCpmPartIdFromCpmPartName(string cpmPartName, IDbTransaction transaction)
        {
            var selectTblPart = new Select(Cpm.Part.Id)
                                    {
                                        Top = 1,
                                        From = Cpm.Part.TableName,
                                        Where = Cpm.Part.PartNumber == cpmPartName
                                    };
            var row = selectTblPart.GetRow(transaction);
            if (row == null || row[Cpm.Part.Id] is DBNull)
            {
                return 0;
            }
            return (int)row[Cpm.Part.Id];
        }

        /// <summary>
        /// Returns the id of the first Hpd part row with this GUID, or 0 when there is none or its
        /// id is DBNull; MergePart treats 0 as not found.
        /// </summary>
        private int GetHpdPartIdFromGuidVer(string guid, IDbTransaction transaction)
        {
            var select = new Select(Hpd.Part.Id)
                             {
                                 Top = 1,
                                 From = Hpd.Part.TableName,
                                 Where = Hpd.Part.Guid == guid
                             };
            var row = select.GetRow(transaction);
            if (row == null || row[Hpd.Part.Id] is DBNull)
            {
                return 0;
            }

            return (int)row[Hpd.Part.Id];
        }

        /// <summary>
        /// Joins the GUID's mapping row to its Hpd part row. SavePartToMasterData takes the Hpd id
        /// and version from the part side, and the Cpm ids and product groups from the mapping
        /// side.
        /// </summary>
        private SqlData GetPartRowFromDb(
            string partGuid,
            IDbTransaction transaction)
        {
            return new Select(
                Hpd.Part.Id,
                Hpd.Part.Version,
                Hpd.Mapping.CpmPartId,
                Hpd.Mapping.CpmVariantId,
                Hpd.Mapping.ProductTopGroup,
                Hpd.Mapping.ProductGroup,
                Hpd.Mapping.ProductSubGroup,
                Hpd.Mapping.CategoryType)
                       {
                           Top = 1,
                           From = Hpd.Mapping.TableName,
                           Join = new Join(Hpd.Part.TableName, Hpd.Mapping.Guid, Hpd.Part.Guid),
                           Where = Hpd.Mapping.Guid == partGuid
                       }.GetRow(transaction);
        }

        /// <summary>
        /// Checks if desired part was modified and update date, if was modified.
        /// </summary>
        /// <param name="rawPartFromDb">Part raw data from db.</param>
        /// <param name="checkedDate">Date, which is used for check. Can be update.</param>
        /// <returns>True, if part in db is up to date.</returns>
        private bool UpToDate(SqlData rawPartFromDb, ref DateTime checkedDate)
        {
            // Compares the Cpm change date with the date the Hpd part was last checked. A DBNull
            // change date counts as up to date. No checked date, or a change after it, counts as
            // stale and puts the change date into checkedDate. Example: changed 10:05 and checked
            // 10:00 gives false with checkedDate 10:05; checked 10:10 gives true with checkedDate
            // unchanged.
            var hpdChecked = rawPartFromDb[Hpd.Part.LastCheckedModifiedDate];
            var cpmChange = rawPartFromDb[Cpm.Part.LastChangeDate];
            if (cpmChange is DBNull)
            {
                return true;
            }
            // A null value, unlike DBNull, counts as stale but leaves checkedDate as passed in, so
            // QueryPartFromDb stamps the current time.
            if (cpmChange == null)
            {
                return false;
            }
            if (hpdChecked is DBNull)
            {
                checkedDate = (DateTime)cpmChange;
                return false;
            }
            if ((DateTime)cpmChange > (DateTime)hpdChecked)
            {
                checkedDate = (DateTime)cpmChange;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates database with increased version and modified date..
        /// </summary>
        /// <param name="row">Raw data of part, which shoud be update.</param>
        /// <param name="checkDate">Date of modification.</param>
        /// <param name="transaction">Database transaction.</param>
        private void UpdatePartDates(SqlData row, DateTime checkDate, IDbTransaction transaction)
        {
            // Bumps the stored build version and writes it and the checked date to the Hpd part
            // row with this GUID. Both values are mirrored into row, so QueryPartFromDb reads the
            // new version back from it afterwards.
            int version = (int)row[Hpd.Part.Version];
            string guid = (string)row[Hpd.Part.Guid];
            string pn = (string)row[Cpm.Part.PartNumber];
            version = Core.Utils.Utils.IncrementBuildVersion(version);
            SqlExpr for_hpdpartguids = Hpd.Part.Guid == guid;
            SaveTableColumn(transaction, for_hpdpartguids, Hpd.Part.Version, version);
            SaveTableColumn(transaction, for_hpdpartguids, Hpd.Part.LastCheckedModifiedDate, checkDate);
            SqlData part;
            if ((part = row) != null)
            {
                part[Hpd.Part.Version] = version;
                part[Hpd.Part.LastCheckedModifiedDate] = checkDate;
            }
            Log.Write(
                $"The part {pn} has been modified by P8, increasing version to {version} " +
                $"and changing modified date to {checkDate}");
        }

        private GenericPart QueryPartFromDb(
            IDbTransaction transaction,
            SqlData record,
            CategoryType? categoryType,
            bool lazy)
        {
            // In a read-only library the method returns null wherever it would otherwise write.
            // The flag is false when no provider is set.
            var isReadOnly = LibrarySystem.Provider?.IsLibraryReadOnly ?? false;

            // A non-lazy load drops the row cache, so every child row below is queried from the
            // database.
            if (!lazy)
            {
                ClearDbRowCache();
            }

            var dataDict = new MasterDataProcessorDict();

            // Every Cpm part and variant column found by LoadSchemas is copied from the row into
            // dataDict for mapping.Map below.
            foreach (var columnKey in _partVariantSchema)
            {
                dataDict[columnKey] = record[columnKey];
            }

            // partVariantKey identifies the row in _dbRowCache by the Cpm id as text plus the
            // variant id. A row without an Hpd part gives hpdPartId -1 and version 1000000.
            int cpmPartId = (int)record[Cpm.Part.Id];
            var cpmVariantId = (string)record[Cpm.Variant.VariantId];
            
            var partVariantKey = new Tuple<string, string>(cpmPartId.ToString(), cpmVariantId);

            int hpdPartId = record[Hpd.Part.Id] as int? ?? -1;
            int partVersion = record[Hpd.Part.Version] as int? ?? 1000000;

            var hpdStoredMir = (MappingInfoRecord)null;

            var funcTemplateSqlDataRows = new List<SqlData>();
            var hpdLinks = new List<SqlData>();
            var cpmLinks = new List<SqlData>();
            var properties = new List<SqlData>();
            var freeProperties = new List<SqlData>();
            var parnames = new List<SqlData>();
            var tags = new List<SqlData>();

            bool querySql = false;
            // The first lazy load fills _dbRowCache through CreateDbRowCache. A row found in the
            // cache takes its mapping record and child rows from there; one not found is queried
            // like a non-lazy load.
            if (lazy)
            {
                // first load _dbRowCache if necessary
                if (_dbRowCache == null || !_dbRowCache.Any())
                {
                    CreateDbRowCache(transaction);
                }

                if (_dbRowCache.ContainsKey(partVariantKey))
                {
                    DbRowCacheItem cacheItem = _dbRowCache[partVariantKey];

                    // The cache holds mapping rows as a list; only the first one is used.
                    hpdStoredMir = MasterDataSqlHelper.GetMappingInfoRecord(cacheItem.MappingInfoRecord.FirstOrDefault());
                    funcTemplateSqlDataRows = cacheItem.FuncTemplates;
                    properties = cacheItem.Properties;
                    freeProperties = cacheItem.FreeProperties;
                    hpdLinks = cacheItem.HpdLinks;
                    cpmLinks = cacheItem.CpmLinks;
                    tags = cacheItem.Tags;
                }
                else
                {
                    querySql = true;
                }
            }
            else
            {
                querySql = true;
            }

            // Only the mapping record is queried at this point. The child rows are queried further
            // down, after the checks that can return null.
            if (querySql)
            {
                var mappingInfoRecord =
                    MasterDataSqlHelper.SelectMappingInfoRecords(
                        Hpd.Mapping.CpmPartId == cpmPartId & Hpd.Mapping.CpmVariantId == cpmVariantId,
                        1).GetRow(transaction);

                if (mappingInfoRecord != null)
                {
                    hpdStoredMir = MasterDataSqlHelper.GetMappingInfoRecord(mappingInfoRecord);
                }
            }

            var cpmType = MasterDataPartType.FromSqlRecordCpmTable(record);
            var mappingInfoCandidates = _mappings.GetByPartType(cpmType);

            Guid guid;
            MappingInfo mapping;

            // No stored mapping means the Cpm row has no Hpd part yet. The mapping is chosen from
            // the row's product groups, using the stored CategoryType as a hint only when all
            // three mapping group columns are DBNull, and a new GUID is generated.
            if (hpdStoredMir == null)
            {
                // not found in DB -> CPM part
                CategoryType? hintCategoryType = null;
                if (record[Constants.TableList.HpdCpm.Mapping.ProductGroup] is DBNull
                    && record[Constants.TableList.HpdCpm.Mapping.ProductSubGroup] is DBNull
                    && record[Constants.TableList.HpdCpm.Mapping.ProductTopGroup] is DBNull
                    && !(record[Constants.TableList.HpdCpm.Mapping.CategoryType] is DBNull))
                {
                    hintCategoryType = (CategoryType)record[Constants.TableList.HpdCpm.Mapping.CategoryType];
                }

                mapping = GetDefaultMappingInfo(mappingInfoCandidates, hintCategoryType);

                // A requested categoryType filters the result: a mapping of another category
                // returns null, as does a row whose groups match no mapping.
                if (mapping == null || (categoryType != null && mapping.CategoryType != categoryType))
                {
                    return null;
                }

                guid = Guid.NewGuid();
                MasterDataProcessorBase.LogMessage($"No mapping found - creating {mapping.DebuggerDisplay}");
            }
            else
            {
                // found in DB -> HPD part
                guid = hpdStoredMir.Guid;

                // Stored and current product groups agree, so the stored category decides. A
                // category filter that disagrees returns null before anything is written.
                if (cpmType.Equals(hpdStoredMir.PartType))
                {
                    // guid must be unique in 1 Db
                    if (categoryType != null && categoryType.Value != hpdStoredMir.CategoryType)
                    {
                        return null;
                    }

                    mapping = mappingInfoCandidates.Find(mi => mi.CategoryType == hpdStoredMir.CategoryType);

                    if (mapping == null)
                    {
                        return null;
                    }
                }
                else
                {
                    // The Cpm groups differ from the stored ones. In a writable library the new
                    // mapping is picked with the stored category as hint. HandleCategoryChange
                    // removes Hpd data that does not fit it, and the mapping record is rewritten
                    // with the new category and part type. A read-only library returns null here.
                    if (isReadOnly)
                    {
                        return null;
                    }

                    mapping = GetDefaultMappingInfo(mappingInfoCandidates, hpdStoredMir.CategoryType);

                    if (mapping != null)
                    {
                        // mapping has precedence, convert part to new format
                        var hpdMapping =
                            _mappings.GetByPartType(hpdStoredMir.PartType).FirstOrDefault();
                        var storedGuidVer = new GUIDVer(guid, partVersion);

                        HandleCategoryChange(mapping, hpdMapping, storedGuidVer, transaction, hpdPartId);

                        hpdStoredMir.CategoryType = mapping.CategoryType;
                        hpdStoredMir.PartType = cpmType;

                        SaveMappingInfoRecord(transaction, hpdStoredMir);

                        if (categoryType != null && categoryType.Value != hpdStoredMir.CategoryType)
                        {
                            return null;
                        }
                    }
                }
            }

            // mapping is still null when the changed groups match no mapping. That case, and a
            // mapping without a Mapping object, end the load with a verbose log entry.
            if (mapping?.Mapping == null)
            {
                Log.WriteVerbose("ERROR: Can't find any suitable mapping for {0}", guid);
                return null;
            }

            // A new Cpm part gets its Hpd part row and mapping record here, which is why a
            // read-only library returns null for it. In a read-only library an existing part is
            // returned only when it has at least one Hpd data row.
            if (hpdStoredMir == null)
            {
                if (isReadOnly)
                {
                    return null;
                }

                var hpdMappingInfoRecord = new MappingInfoRecord
                                                 {
                                                     Guid = guid,
                                                     CpmPartId = cpmPartId,
                                                     CpmVariantId = cpmVariantId,
                                                     PartType = cpmType,
                                                     CategoryType = mapping.CategoryType
                                                 };

                CreateHpdPart(transaction, record, guid, CategoryType.INVALID);
                SaveMappingInfoRecord(transaction, hpdMappingInfoRecord);
            }
            else
            {
                if (isReadOnly)
                {
                    bool hasData = new Select(Constants.TableList.HpdCpm.Data.IdPart)
                    {
                        Top = 1,
                        From = Constants.TableList.HpdCpm.Data.TableName,
                        Where = Constants.TableList.HpdCpm.Data.IdPart == hpdPartId
                    }.GetRows(transaction).Any();

                    if (!hasData)
                    {
                        return null;
                    }
                }
            }


            // Child rows are read per Cpm id and variant for function templates; per Cpm id for
            // tags, accessory positions and free properties; and per Hpd id for links, property
            // values and part names.
            if (querySql)
            {
                // query SQL rows
                funcTemplateSqlDataRows =
                    MasterDataSqlHelper.SelectFunctionTemplates(Cpm.FunctionTemplate.Id == cpmPartId & Cpm.FunctionTemplate.VariantId == cpmVariantId).GetRows(transaction);
                tags = MasterDataSqlHelper.SelectGetTags(cpmPartId: cpmPartId).GetRows(transaction);
                hpdLinks = MasterDataSqlHelper.SelectHpdLinks(Hpd.Link.IdParent == hpdPartId).GetRows(transaction);
                cpmLinks = MasterDataSqlHelper.SelectCpmLinks(Cpm.AccessoryPosition.Id == cpmPartId).GetRows(transaction);
                properties = MasterDataSqlHelper.SelectProperties(Hpd.Propval.IdPart == hpdPartId).GetRows(transaction);
                freeProperties = MasterDataSqlHelper.SelectGetFreeProperties(Cpm.FreeProperty.Id == cpmPartId).GetRows(transaction);
                parnames = MasterDataSqlHelper.SelectPartNames(Hpd.PartName.IdPart == hpdPartId).GetRows(transaction);
            }

            ValidState validationState;
            var now = DateTime.Now;
            // now starts as the current time and becomes the Cpm change date when UpToDate finds
            // one. For a stale part in a writable library, the version is bumped, the dates are
            // saved, the state is reset to Unknown and partVersion is re-read from the updated
            // row. An up-to-date part takes its state from the stored Valid flag.
            if (!UpToDate(record, ref now))
            {
                if (isReadOnly)
                {
                    return null;
                }

                UpdatePartDates(record, now, transaction);
                validationState = ValidState.Unknown;
                partVersion = record[Hpd.Part.Version] as int? ?? 1000000;
            }
            else
            {
                validationState = PartValidInDb(record);
            }

            var guidVer = new GUIDVer(guid, partVersion);

            // Each stored value becomes a ValueHolder under the FLEX_PROPERTY that _propertyDict
            // maps its id to. TryGetByFirst leaves prop at its default value when the id is
            // unknown.
            foreach (var row in properties)
            {
                var val = new ValueHolder(
                    (double)row[Hpd.Propval.NumVal1],
                    (double)row[Hpd.Propval.NumVal0],
                    (string)row[Hpd.Propval.StrVal],
                    (int)row[Hpd.Propval.Unit],
                    (int)row[Hpd.Propval.VarType]);
                var id = (int)row[Hpd.Propval.IdProp];
                _propertyDict.TryGetByFirst(id, out var prop);
                dataDict.Add(new PropertyKey(prop), val);
            }

            // always load version
            var propVersion = new Property(PropDefArray.Instance.GetProperty(FLEX_PROPERTY.version));
            // The version property is built from partVersion and added after the stored values, so
            // the part's version reflects the Hpd row.
            propVersion.ValueHolder.NumVal = partVersion;
            propVersion.SetUpStrVal();
            dataDict.Add(new PropertyKey(FLEX_PROPERTY.version), propVersion.ValueHolder);

            var links = new List<GUIDVerLinkEntry>();
            // Links are built from the Cpm accessory positions and then passed, together with the
            // Hpd link rows and the mapping's category, to SynchronizePartLinksWithHpdLinksData.
            links = ProcessCpmLinkData(cpmLinks, transaction);
            SynchronizePartLinksWithHpdLinksData(transaction, hpdPartId, links, hpdLinks, mapping.CategoryType);

            dataDict.Add(new MetaDataKey(MetaKey.FreeProperties), freeProperties);
            dataDict.Add(new MetaDataKey(MetaKey.FunctionTemplates), funcTemplateSqlDataRows);
            dataDict.Add(new MetaDataKey(MetaKey.PartNames), parnames);
            // Options come from _optionsCache, loaded once per processor. SavePartToMasterData
            // writes the dictionary back through SaveOptions.
            dataDict.Add(new MetaDataKey(MetaKey.Options), GetOptionDictionary(transaction));

            // A new part of the mapping's category gets its GUID, version, Cpm id as GroupId text,
            // category, tags, versions and variant before Map fills the rest. The props and data
            // versions fall back to 9003 and 9006 when their columns are not ints.
            var newval = LibEntityFactory.CreateInstance(mapping.CategoryType);
            var part = newval.ExportGenericPart();
            part.ID = guidVer.GUID;
            part.Version = guidVer.Version;
            part.GroupId = cpmPartId.ToString(CultureInfo.InvariantCulture);
            part.Category = new CategoryDynamic(mapping.CategoryType);
            part.Tags = new StringList(tags.Select(r => r.GetString(0)).ToList());
            part.PropsVersion = record[Hpd.Part.PropsVersion] as int? ?? 9003;
            part.DataVersion = record[Hpd.Part.DataVersion] as int? ?? 9006;
            part.Variant = cpmVariantId;

            var blackListForLoadDueToCrash = true;
            // For assembly-group categories the referenced child parts are loaded first. A false
            // result forces the part INVALID below, even when its own validation passes.
            if (mapping.CategoryType.IsInAssemblyGroup())
            {
                blackListForLoadDueToCrash = LoadAssemblyParts(transaction, cpmPartId, cpmVariantId);
            }

            // A false Map result returns null after the Hpd part and mapping writes above. The
            // transaction-less GetPartFromMasterData rolls those writes back on null.
            if (!mapping.Mapping.Map(dataDict, part))
            {
                return null;
            }

            SetSpecificProperties(part);

            // Library links pointing to a part with this part's own name are dropped. IS_PART_OF
            // links and accessory lists are kept whatever their name.
            part.Links = new GUIDVerLinkEntryList(links.Where(link => link.Type == LinkType.IS_PART_OF || link.Category == LinkCategory.ACCESSORYLIST || link.PartName != part.Name));

            // Invalid or Unknown stored states re-run validation; Valid trusts the stored flag and
            // skips it. A category missing from _validationDict runs no validator and no complex
            // rules.
            switch (validationState)
            {
                case ValidState.Invalid:
                case ValidState.Unknown:
                    // Validate returns the failure list. Complex rules run only when the validator
                    // left the part not INVALID, and a complex-rule failure adds one status entry
                    // to that list.
                    if (_validationDict.TryGetValue(mapping.CategoryType, out var validation))
                    {
                        var failures = validation.Validate(part);

                        if (part.ValidationState != PartValidationState.INVALID)
                        {
                            ValidateERPNumber(part, transaction, cpmPartId);
                            ValidateComplexRules(part, dataDict);

                            if (part.ValidationState == PartValidationState.INVALID)
                            {
                                failures.Add(Tuple.Create(FLEX_PROPERTY.status, FailureReason.ComplexValidationFailed));
                            }
                        }

                        if (part.ValidationState == PartValidationState.INVALID)
                        {
                            var reasons = failures
                                          .EmptyIfNull()
                                          .Select(failure => "\tProperty '" + failure.Item1 + "': " + failure.Item2)
                                          .Aggregate(Environment.NewLine);
                            Log.WriteVerbose($"Validation for [{part.Name}] failed because:\n{reasons}");
                        }
                    }

                    // The final state is VALID only when validation left it VALID and
                    // LoadAssemblyParts found no INVALID child. For example, a VALID assembly with
                    // one INVALID child becomes INVALID.
                    part.ValidationState = part.ValidationState == PartValidationState.VALID &&
                                           blackListForLoadDueToCrash
                                              ? PartValidationState.VALID
                                              : PartValidationState.INVALID;
                    if (!isReadOnly)
                    {
                        // The Valid flag is written when the stored state was Unknown or its
                        // numeric value differs from the new state's, so an unchanged stored state
                        // is not rewritten.
                        if (validationState == ValidState.Unknown || (((int)validationState) != (int)part.ValidationState))
                        {
                            UpdateValidationFlag(record, part.ValidationState == PartValidationState.VALID, transaction);
                        }
                    }

                    break;

                case ValidState.Valid:
                    part.ValidationState = PartValidationState.VALID;
                    break;
            }

            // Each part that reaches this point is cached under its GUID, where
            // IsPartInCacheUpToDate can find it on the next lazy load.
            _partCache.AddPart(part.GuidVer.GUID, part);
            return part;
        }

        /// <summary>
        /// Turns accessory-position rows into links. Rows without a part number are skipped. A part
        /// or accessory list that cannot be resolved is still added, as an empty-GUID library link
        /// with the arguments 1 and -1.
        /// </summary>
        private List<GUIDVerLinkEntry> ProcessCpmLinkData(List<SqlData> cpmLinks, IDbTransaction transaction)
        {
            List<GUIDVerLinkEntry> processedLinks = new GUIDVerLinkEntryList();

            foreach (var row in cpmLinks)
            {
                string variant;
                LinkType neccessary;
                string placement;

                var partNr = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryPosition.PartNr]);
                if (partNr == null)
                {
                    continue;
                }

                // AddNonExistentPart reads variant, neccessary and placement of the current row;
                // it is called only after they are assigned below.
                void AddNonExistentPart()
                {
                    var emptyLink = new GUIDVerLinkEntry(
                        Core.Constants.Constants.EmptyGuid,
                        partNr,
                        variant,
                        VersionPropGenerator.GetDefaultVersionValue(),
                        LinkCategory.LIBRARY,
                        neccessary,
                        1,
                        -1,
                        placement);

                    AddLinkedPart(emptyLink, processedLinks);
                }

                variant = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryPosition.Variant]);
                neccessary =
                    SqlHelper.SafeCastValue<bool>(row[Cpm.AccessoryPosition.Necessary]) == true
                        ? LinkType.ALWAYS
                        : LinkType.OPTIONAL;
                placement = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryPosition.Placement]) ?? string.Empty;
                // A missing or unreadable part type counts as INVALID, which sends the row to the
                // part lookup by number and variant.
                var partType = (PlatformPartType)(SqlHelper.SafeCastValue<short>(row[Cpm.AccessoryPosition.PartType]) ?? (short)PlatformPartType.INVALID);

                SqlData linkedPart;
                if (partType == PlatformPartType.ACCESSORYLIST)
                {
                    linkedPart = MasterDataSqlHelper.SelectAccessoryListsWithHpd(Cpm.AccessoryList.Name == partNr, 1).GetRow(transaction);
                }
                else
                {
                    linkedPart = MasterDataSqlHelper.SelectCpmPartsWithHpd(Cpm.Part.PartNumber == partNr & Cpm.Variant.VariantId == variant, 1).GetRow(transaction);
                }

                if (linkedPart == null)
                {
                    AddNonExistentPart();
                    continue;
                }

                string partGuid;
                int? partVersion;
                CategoryType partCT;
                if (partType == PlatformPartType.ACCESSORYLIST)
                {
                    partGuid = SqlHelper.SafeCastRef<string>(linkedPart[Hpd.Part.Guid]);
                    partVersion = SqlHelper.SafeCastValue<int>(linkedPart[Hpd.Part.Version]);
                    partCT = CategoryType.L_ACCESSORIELIST;
                    // An accessory list without an Hpd GUID or version gets its Hpd data created
                    // from its linked parts through the AccessoryProcessor. A missing list id
                    // skips the row entirely, and a null result from the processor adds an empty
                    // link.
                    if (partGuid == null || partVersion == null)
                    {
                        var accessoryListID = SqlHelper.SafeCastValue<int>(linkedPart[Cpm.AccessoryList.Id]);
                        if (accessoryListID == null)
                        {
                            continue;
                        }

                        SqlExprBinary whereAccessoryListId = Cpm.AccessoryList.Id == accessoryListID;

                        var linkedParts =
                            MasterDataSqlHelper.SelectAccessoryListsWithLinkedParts(whereAccessoryListId).GetRows(transaction);
                        var linked = new KeyValuePair<object, List<SqlData>>(accessoryListID, linkedParts);

                        var accessoryProcessor = _provider?.Processors?.AccessoryProcessor;

                        var linkedPartTmp = accessoryProcessor?.CreateHpdAccessoryListData(linked, transaction);
                        if (linkedPartTmp == null)
                        {
                            AddNonExistentPart();
                            continue;
                        }

                        partGuid = linkedPartTmp.GuidVer.GUID;
                        partVersion = linkedPartTmp.GuidVer.Version;
                    }
                }
                else
                {
                    partCT = (CategoryType)(SqlHelper.SafeCastValue<int>(linkedPart[Hpd.Mapping.CategoryType]) ?? (int)CategoryType.INVALID);
                    partGuid = SqlHelper.SafeCastRef<string>(linkedPart[Hpd.Part.Guid]);
                    partVersion = SqlHelper.SafeCastValue<int>(linkedPart[Hpd.Part.Version]);
                    // A linked part missing its Hpd GUID, version or category is loaded lazily
                    // through the part processor, which can create its Hpd records in a writable
                    // library. A null part adds an empty link.
                    if (partGuid == null || partVersion == null || partCT == CategoryType.INVALID)
                    {
                        var part = _provider?.Processors?.PartProcessor?.GetPartFromMasterData(transaction, linkedPart, lazy: true);
                        if (part == null)
                        {
                            AddNonExistentPart();
                            continue;
                        }

                        partGuid = part.GuidVer.GUID;
                        partVersion = part.Version;
                        partCT = part.PartType;
                    }
                }

                // The pair from GetCountUnit fills the two arguments that AddNonExistentPart sets
                // to 1 and -1.
                var countUnit = GetCountUnit(partCT);
                var link = new GUIDVerLinkEntry(
                    partGuid,
                    partNr,
                    variant,
                    partVersion.Value,
                    partType == PlatformPartType.ACCESSORYLIST ? LinkCategory.ACCESSORYLIST : LinkCategory.LIBRARY,
                    neccessary,
                    countUnit.Item1,
                    countUnit.Item2,
                    placement);

                // Accessory lists and parts go through different adders into the same list.
                if (partType == PlatformPartType.ACCESSORYLIST)
                {
                    AddLinkedAccessoryList(link, processedLinks);
                }
                else
                {
                    AddLinkedPart(link, processedLinks);
                }
            }

            return processedLinks;
        }

        private void HandleCategoryChange(MappingInfo cpmMappingInfo, MappingInfo hpdMappingInfo, GUIDVer guidVer, IDbTransaction transaction, int hpdPartId)
        {
            // Keeps the Hpd data of a part whose mapping changed only where it fits the new
            // mapping. When EmptyOrAny holds for the full-compatibility flag, nothing is deleted.
            // Otherwise Hpd data rows of the part whose name matches none of the compatible chunks
            // are deleted, and the part is removed from _partCache so the next load rebuilds it.
            var compatibleChunks = MappingInfoChange.Instance.GetCompatibleChunks(cpmMappingInfo, hpdMappingInfo).ToArray();
            if (compatibleChunks.EmptyOrAny(chunk => chunk == "FULL_COMPATIBILITY_FLAG"))
            {
                return;
            }

            //// remove functions which are not present with new composed slices (new functions are created in next phase)
            SqlExpr whereExpr = Hpd.Data.IdPart == hpdPartId;
            // Each chunk is used as a LIKE pattern on the data name, and a row matching any of
            // them survives. Example: chunks "pin%" and "cable%" delete a row named "label" but
            // keep "pin_list".
            compatibleChunks.ForEach(chunk => { whereExpr = SqlExpr.And(whereExpr, SqlExpr.NotLike(SqlExpr.Column(Hpd.Data.Name), chunk)); });

            new Delete(Hpd.Data.TableName) { Where = whereExpr }.Execute(transaction);

            //  force reload, this method is called inside LoadPart*
            _partCache.RemovePart(guidVer.GUID);
        }

        /// <summary>
        /// Uses the already filled <see cref="_propertyDict"/> with database content
        /// and adds all missing properties to new ids
        /// Should be called before the Provider starts some evaluation in case
        /// the database content doesn't matches exactly with the properties specified in PropDefArray
        /// </summary>
        /// <param name="transaction"></param>
        private void LoadProperties(IDbTransaction transaction)
        {
            // 1st load PropDefArray which was defined in json file, read and deserialized by platfrom
            PropDefArray.Instance.Load();

            // 2ns filling the database properties findings
            _propertyDict = new DictionaryBidirectional<int, FLEX_PROPERTY>();

            // Each Hpd property row is matched to a PropDefArray definition by type, name and unit
            // class, and its id is paired with that definition's FLEX_PROPERTY.
            var query =
                new Select(Hpd.Property.Id, Hpd.Property.Name, Hpd.Property.PropType, Hpd.Property.UnitClass)
                    {
                        From = Hpd.Property.TableName
                    };

            foreach (var row in query.GetRecords(transaction))
            {
                var id = (int)row[Hpd.Property.Id];
                var propertyType = (PROP_TYPE)(int)row[Hpd.Property.PropType];
                var propertyName = (string)row[Hpd.Property.Name];
                var propertyUnitClass = (UNIT_CLASS)(int)row[Hpd.Property.UnitClass];

                var propDef = PropDefArray.Instance[propertyType, propertyName, propertyUnitClass];
                var propertyEnum = PropDefArray.Instance.GetFlexProperty(propDef);

                _propertyDict.Add(id, propertyEnum);
            }

            // 3rd - more cool prop from def (<DATAINTERFACE>) are saved, others no
            var cvKeys = PropDefArray.Instance.Iterator.Where(pd => !pd.Type.HasFlag(PROP_TYPE.RUNTIME));
            // Each non-runtime definition not yet in the dictionary gets an id through
            // GetPropertyId, which inserts a new table row. SaveProperty can then resolve these
            // properties; runtime ones resolve only if the table already held them.
            foreach (PropDef cvKey in cvKeys)
            {
                FLEX_PROPERTY prop = PropDefArray.Instance.GetFlexProperty(cvKey);

                if (!_propertyDict.TryGetBySecond(prop, out _))
                {
                    // property not cached yet
                    // cache new value, first look in DB
                    // get the property id, or insert property to table and use the new id,
                    // After the properties are all saved in database, properties from <propdef herer> must exist already
                    var newPropDefId = GetPropertyId(cvKey, transaction);
                    _propertyDict.Add(newPropDefId, prop);
                }
            }
        }

        /// <summary>
        /// Returns the cached id, or inserts a row and returns the new id; the caller adds it to
        /// the dictionary. A null insert id throws.
        /// </summary>
        private int GetPropertyId(PropDef propDef, IDbTransaction transaction)
        {
            var prop = PropDefArray.Instance.GetFlexProperty(propDef);

            // property not cached yet, get the property id, or insert property to table
            int id;
            if (!_propertyDict.TryGetBySecond(prop, out id))
            {
                new Insert(
                    Hpd.Property.TableName,
                    new SqlData
                        {
                            { Hpd.Property.Name, propDef.Name },
                            { Hpd.Property.PropType, propDef.Type },
                            { Hpd.Property.UnitClass, propDef.Unit_Class }
                        }).Execute(transaction);
                var insertId = SqlHelper.GetLastInsertedId(transaction);
                if (insertId == null)
                {
                    throw new Exception("Can't get property ID.");
                }

                id = insertId.Value;
            }

            return id;
        }

        /// <summary>
        /// Loads schema if not material table
        /// </summary>
        /// <param name="transaction"></param>
        private void LoadSchemas(IDbTransaction transaction)
        {
            // _partVariantSchema lists the Cpm part columns followed by the variant columns;
            // QueryPartFromDb copies these columns from each row.
            _partVariantSchema = GetSchema(transaction, Cpm.Part);
            _partVariantSchema.AddRange(GetSchema(transaction, Cpm.Variant));
        }

        private void SetSpecificProperties(GenericPart part)
        {
            // for backward compatibility
            // since ConnectorType is not out of box part property, set ConnectionType only
            if (part.PartType.IsInConnectorGroup())
            {
                Property propCon = part.Properties[FLEX_PROPERTY.connectortype];
                Property propGen = part.Properties[FLEX_PROPERTY.gender];
                if (propCon != null && propGen != null)
                {
                    // Gender 0 sets the connector type to 0 with the INVALID text. Otherwise a
                    // connector type of 0 is set to 10 with the SINGLE text. A part missing either
                    // property is left alone.
                    if ((int)propGen.ValueHolder.NumVal == 0)
                    {
                        propCon.Set(0, LRS.Instance.GetEnum<ConnectorType>("Library", ConnectorType.INVALID));
                    }
                    else if ((int)propCon.ValueHolder.NumVal == 0)
                    {
                        propCon.Set(10, LRS.Instance.GetEnum<ConnectorType>("Library", ConnectorType.SINGLE));
                    }
                }
            }
        }

        private void PrepareValidations()
        {
            // Maps each category to the validator that QueryPartFromDb runs. A category with no
            // entry is loaded without category or complex-rule validation.
            _validationDict = new Dictionary<CategoryType, ValidationBase>
                                  {
                                      // ReSharper disable once ObjectCreationAsStatement
                                      {
                                          CategoryType.N_CONNECTOR,
                                          new ConnectableObjectValidation()
                                      },
                                      {
                                          CategoryType.N_CABLE,
                                          new CableValidation()
                                      },
                                      {
                                          CategoryType.N_RIBBONCABLE,
                                          new RibbonCableValidation()
                                      },
                                      {
                                          CategoryType.N_WIRE,
                                          new WireValidation()
                                      },
                                      {
                                          CategoryType.N_SEAL,
                                          new SpliceValidation()
                                      },
                                      {
                                          CategoryType.MIXEDCOMPONENT,
                                          new ConnectableObjectValidation()
                                      },
                                      {
                                          CategoryType.AUXILIARYELECTRICALPART,
                                          new ConnectableObjectValidation()
                                      },
                                      {
                                          CategoryType.ASSEMBLY,
                                          new ConnectableObjectValidation()
                                      },
                                      {
                                          CategoryType.ADAPTER,
                                          new ConnectableObjectBaseValidation()
                                      },
                                      {
                                          CategoryType.LINKINGADAPTER,
                                          new ConnectableObjectBaseValidation()
                                      },
                                      {
                                          CategoryType.ELECTRICALCRIMP,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.BLADE,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.TUBECONNECTOR,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.JUNCTION_HOUSING,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.ELECTROMECHANIC,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.N_SEALCOVER,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.N_GROMMET,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.N_SEALINGFOIL,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.SURFACEPROTECTION,
                                          new SurfProtectionValidation()
                                      },
                                      {
                                          CategoryType.TUBE,
                                          new FlexTubeValidation()
                                      },
                                      {
                                          CategoryType.LOOM,
                                          new LoomValidation()
                                      },
                                      {
                                          CategoryType.BRAIDEDSLEEVE,
                                          new BraidedSleeveValidation()
                                      },
                                      {
                                          CategoryType.SHRINKINGTUBE,
                                          new ShrinkTubeValidation()
                                      },
                                      {
                                          CategoryType.TAPE,
                                          new WrapTapeValidation()
                                      },
                                      {
                                          CategoryType.CABLETIE,
                                          new TieValidation()
                                      },
                                      {
                                          CategoryType.N_INSERT,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.N_LABEL,
                                          new LabelValidation()
                                      },
                                      {
                                          CategoryType.APPLICATORTOOL,
                                          new CrimpApplicatorValidation()
                                      },
                                      {
                                          CategoryType.CAVITYSEALPLUG,
                                          new CavityPlugValidation()
                                      },
                                      {
                                          CategoryType.CAVITYSEAL,
                                          new CavitySealValidation()
                                      },
                                      {
                                          CategoryType.N_WIRETERMINAL,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.WIRETERMINAL,
                                          new WireTerminalValidation()
                                      },
                                      {
                                          CategoryType.CUTTINGTOOL,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.ARTICLE,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.MOUNTINGMATERIAL,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.MOUNTINGCLIP,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.CRIMPING,
                                          new ManufacturingValidation(false)
                                      },
                                      {
                                          CategoryType.TABCONTACTSYSTEM_ASSEMBLY,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.CAPACITOR,
                                          new CapacitorValidation()
                                      },
                                      {
                                          CategoryType.RESISTOR,
                                          new ResistorValidation()
                                      },
                                      {
                                          CategoryType.FUSE,
                                          new FuseValidation()
                                      },
                                      {
                                          CategoryType.LIGHT,
                                          new LightValidation()
                                      },
                                      {
                                          CategoryType.N_LOOM,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.L_ACCESSORIELIST,
                                          new CommonValidation()
                                      },
                                      {
                                          CategoryType.ASSEMBLYLIST,
                                          new NoValidation()
                                      }
                                  };

            // check all predefined category types are mapped with corresponding validation
            if (RedPillMod.IsActive)
            {
                // With RedPillMod active, the check lists every CategoryType that is not internal
                // and has no entry, and the assertion reports them one per line.
                var t = Enum<CategoryType>.GetValues()
                                    .WhereNot(key => _validationDict.ContainsKey(key))
                                    .WhereNot(ct => ct.IsInternalType())
                                    .ToLinkedList();
                RedPillMod.Assert(t.IsEmpty(),
                                  "dev.maintainer",
                                  "Missing validation rules for:\n" + t.Select(ct => ct.ToString()).Aggregate(Environment.NewLine));
            }
        }

        /// <summary>
        /// An ERP number used by another Cpm part makes the part INVALID and tags the ERP property
        /// "InvalidProperty" once.
        /// </summary>
        private void ValidateERPNumber(GenericPart part, IDbTransaction transaction, int cpmPartId)
        {
            var erp = part.GetErp();
            if (!erp.IsNullOrEmpty() &&
                !CanUseErp(transaction, cpmPartId, erp))
            {
                part.ValidationState = PartValidationState.INVALID;
                var property = part.Properties[FLEX_PROPERTY.erpnumber];
                if (property != null && !property.Tag.ContainsKey("InvalidProperty"))
                {
                    property.Tag.Add("InvalidProperty", true);
                }
            }
        }

        private void ValidateComplexRules(GenericPart part, MasterDataProcessorDict dataDict)
        {
            ValidatePartNumbers(part);

            // Part numbers are checked for every category. Pin, cable and wire checks follow by
            // category, and unlisted categories get only the part-number check.
            switch (part.PartType)
            {
                case CategoryType.N_SEAL:
                case CategoryType.FUSE:
                case CategoryType.LIGHT:
                case CategoryType.CAPACITOR:
                case CategoryType.RESISTOR:
                    ValidateSpecialComponentPins(
                                                 part,
                                                 dataDict,
                                                 FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
                    ValidatePinFunctionDefinitions(
                                                   part,
                                                   dataDict,
                                                   FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
                    break;
                case CategoryType.N_CONNECTOR:
                case CategoryType.MIXEDCOMPONENT:
                case CategoryType.AUXILIARYELECTRICALPART:
                case CategoryType.LINKINGADAPTER:
                case CategoryType.ASSEMBLY:
                case CategoryType.ADAPTER:
                    ValidatePinFunctionDefinitions(
                                                   part,
                                                   dataDict,
                                                   FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
                    break;
                case CategoryType.N_CABLE:
                    ValidateCableWires(part);
                    break;
                case CategoryType.N_RIBBONCABLE:
                    ValidateRibbonCableWires(part);
                    break;
                case CategoryType.N_WIRE:
                    ValidateWires(part);
                    break;
            }
        }

        private void ValidateWires(GenericPart part)
        {
            // A wire whose cross-section unit the platform does not support becomes INVALID.
            if (!FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)part.Properties[FLEX_PROPERTY.crosssection].ValueHolder.UNIT, out _))
            {
                part.ValidationState = PartValidationState.INVALID;
                part.FailedRules.Add(PartValidationRule.WireCrosssectionUnit);
            }
        }

        private void ValidatePartNumbers(GenericPart part)
        {
            // validate part names
            var partnames = new HashSet<string>();
            // Entries from index 1 on are checked. The first entry with a null name or company,
            // with both empty, or with a Type plus Company already seen fails the part and ends
            // the check. Example: two entries of type "A" from company "X".
            for (int i = 1; i < part.PartNames.Count; ++i)
            {
                PartnameValue val = part.PartNames[i];
                if (val.Name == null || val.Company == null || // part of dictionary
                    (val.Company.Equals(string.Empty) && val.Name.Equals(string.Empty)) ||
                    !partnames.Add(val.Type + val.Company))
                {
                    part.ValidationState = PartValidationState.INVALID;
                    part.FailedRules.Add(PartValidationRule.ManufacturerNameDuplico);
                    return;
                }
            }
        }

        private void ValidateCableWiresAndShields(GenericPart part, CableEntity cableRoot)
        {
            UNIT wireUnitCheck = UNIT.UNDEF;
            bool invalidStructure = false;

            // Walks the cable tree, checking regular wires and shields that act as wires. The
            // first such entity fixes the unit. A different unit, an unsupported unit, a zero core
            // size, or an insulated wire whose outer diameter fails the check marks the part
            // INVALID. After that, later entities are skipped.
            EntityTreeTraverser.ForEach(
                              cableRoot,
                              ce =>
                                  {
                                      if (invalidStructure)
                                      {
                                          return;
                                      }

                                      var wire = ce as CableEntWireBase;
                                      var reg = ce as CableEntWire;
                                      var sh = ce as CableEntShield;
                                      if (reg != null ||
                                          (sh != null && sh.ActAsWire))
                                      {
                                          // all wires and shields must be the same unit

                                          if (wireUnitCheck == UNIT.UNDEF)
                                          {
                                              wireUnitCheck = (UNIT)wire.CoreSize_VH.UNIT;
                                          }
                                          else if ((int)wireUnitCheck != wire.CoreSize_VH.UNIT)
                                          {
                                              part.FailedRules.Add(PartValidationRule.CableStrandsDifferentUnit);
                                              part.ValidationState = PartValidationState.INVALID;
                                              invalidStructure = true;
                                          }

                                          // wires and shields (even without insulation) must have supported crosssection unit

                                          if (
                                              !FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)wire.CoreSize_VH.UNIT, out _))
                                          {
                                              part.FailedRules.Add(PartValidationRule.WireCrosssectionUnit);
                                              part.ValidationState = PartValidationState.INVALID;
                                              invalidStructure = true;
                                          }

                                          // all wires and shields must have core size greater than 0

                                          if (wire.CoreSize_VH.NumVal.IsCloseToZero())
                                          {
                                              part.FailedRules.Add(PartValidationRule.InvalidCoreSize);
                                              part.ValidationState = PartValidationState.INVALID;
                                              invalidStructure = true;
                                              return;
                                          }

                                          // wire with defined insulation must have greater outer diameter than core size

                                          if (reg != null && (bool)reg.Insulation &&
                                              !Wire.CheckOuterDiameterVSCoreSize(wire.CoreSize_VH.NumVal, reg.OutDiameter_VH.NumVal, out _))
                                          {
                                              part.FailedRules.Add(PartValidationRule.InvalidOutDiameter);
                                              part.ValidationState = PartValidationState.INVALID;
                                              invalidStructure = true;
                                          }
                                      }
                                  });
        }

        private void ValidatePinFunctionDefinitions(
            GenericPart part,
            MasterDataProcessorDict dataDict,
            Dictionary<FuncDefCategory,
                List<FuncDefId>> compatibleFds)
        {
            // Checks the function templates the filter allows against FunctionDefinitionFactory. A
            // template with no definition marks the part INVALID, but checking continues. With
            // ValidateGender set, a category-101 definition on an N_CONNECTOR part must share the
            // connector definition's gender, and the first mismatch returns.
            var connectorFuncTemplates = dataDict.GetFilteredFunctionTemplates(compatibleFds);

            var connDefId = dataDict.GetFilteredFunctionTemplates(FuncTemplateRowTypes.FuncTemplateConnectorDefinition)
                                    .FirstOrDefault();
            // -1 means no connector-definition template was found, which turns the gender check
            // off.
            short connectorDefIdValue = -1;
            if (connDefId != null)
            {
                connectorDefIdValue = (short)connDefId[Cpm.FunctionTemplate.FunctionDefId];
            }

            foreach (var row in connectorFuncTemplates)
            {
                var category = (short)row[Cpm.FunctionTemplate.FunctionDefCategory];
                var group = (short)row[Cpm.FunctionTemplate.FunctionDefGroup];
                var id = (short)row[Cpm.FunctionTemplate.FunctionDefId];

                var def = FunctionDefinitionFactory.GetFunctionDefinition(category, group, id);
                if (def == null)
                {
                    part.FailedRules.Add(PartValidationRule.MissingPinFunctionDefinition);
                    part.ValidationState = PartValidationState.INVALID;
                }
                else if (ValidateGender)
                {
                    if (def.Category == 101 && part.PartType == CategoryType.N_CONNECTOR &&
                        connectorDefIdValue != -1)
                    {
                        GenderConversion.TryGetBySecond((FuncDefId)connectorDefIdValue, out Gender gender);
                        if (!def.HasTheSameGender(gender))
                        {
                            part.FailedRules.Add(PartValidationRule.InvalidPinFunctionDefinitionGender);
                            part.ValidationState = PartValidationState.INVALID;
                            return;
                        }
                    }
                }
            }
        }

        private void ValidateRibbonCableWires(GenericPart part)
        {
            // The check is skipped when there is no storage, when the handle is 0 or less, or when
            // the cable structure is empty. The handle is closed before the data is used.
            int cableReadId = LibrarySystem.Provider.StorageRead?.StorageOpenRead(part.GuidVer) ?? -1;
            if (cableReadId <= 0)
            {
                return;
            }

            var data = LibrarySystem.Provider.StorageRead?.StorageGetDataBuffer(cableReadId, "cable_structure", false);
            LibrarySystem.Provider.StorageRead?.StorageClose(cableReadId);

            if (data == null || data.Length == 0)
            {
                return;
            }

            var cableRoot = (CableEntity)FileManager.DeserializeObject(data);

            double widthSum = 0;
            double maxHeight = 0;

            // Width is the sum of the outer diameters of the regular wires, and height is the
            // largest of them. Example: diameters 1.2, 1.2 and 1.5 need a width of at least 3.9
            // and a height of at least 1.5.
            EntityTreeTraverser.ForEach(cableRoot, ce =>
            {
                if (ce is CableEntWire wire)
                {
                    double diameter = wire.OutDiameter_VH.NumVal;

                    widthSum += diameter;

                    if (maxHeight < diameter)
                    {
                        maxHeight = diameter;
                    }
                }
            });

            var widthProp = part.Properties[FLEX_PROPERTY.ribboncablewidth];
            var heightProp = part.Properties[FLEX_PROPERTY.ribboncableheight];

            // Compared as floats with FloatLessOrEqual. On failure, the property's string value is
            // refreshed and the property is tagged "InvalidProperty" once.
            if (!((float)widthSum).FloatLessOrEqual((float)widthProp))
            {
                part.ValidationState = PartValidationState.INVALID;

                if (!widthProp.Tag.ContainsKey("InvalidProperty"))
                {
                    widthProp.ValueHolder.StrVal = widthProp.ValueString();
                    widthProp.Tag.Add("InvalidProperty", true);
                }
            }

            if (!((float)maxHeight).FloatLessOrEqual((float)heightProp))
            {
                part.ValidationState = PartValidationState.INVALID;

                if (!heightProp.Tag.ContainsKey("InvalidProperty"))
                {
                    heightProp.ValueHolder.StrVal = heightProp.ValueString();
                    heightProp.Tag.Add("InvalidProperty", true);
                }
            }

            ValidateCableWiresAndShields(part, cableRoot);
        }

        private void ValidateCableWires(GenericPart part)
        {
            // Opens the part's storage the same way as the ribbon-cable check and skips the check
            // on a bad handle or empty data.
            int cableReadId = LibrarySystem.Provider.StorageRead?.StorageOpenRead(part.GuidVer) ?? -1;
            if (cableReadId <= 0)
            {
                return;
            }

            var data = LibrarySystem.Provider.StorageRead?.StorageGetDataBuffer(cableReadId, "cable_structure", true);
            LibrarySystem.Provider.StorageRead?.StorageClose(cableReadId);

            if (data == null || data.Length == 0)
            {
                return;
            }

            var cableRoot = (CableEntity)FileManager.DeserializeObject(data);

            var diameterProp = part.Properties[FLEX_PROPERTY.outerdiameter];

            // The cable tree's computed outside diameter must not exceed the outerdiameter
            // property. The same tagging applies, and the wire and shield checks then run on the
            // tree.
            if (!cableRoot.ComputeOutsideDiameter().FloatLessOrEqual((float)diameterProp.ValueHolder.NumVal))
            {
                part.ValidationState = PartValidationState.INVALID;

                if (!diameterProp.Tag.ContainsKey("InvalidProperty"))
                {
                    diameterProp.ValueHolder.StrVal = diameterProp.ValueString();
                    diameterProp.Tag.Add("InvalidProperty", true);
                }
            }

            ValidateCableWiresAndShields(part, cableRoot);
        }

        /// <summary>
        /// Marks the part invalid when it has no pin function templates.
        /// </summary>
        private void ValidateSpecialComponentPins(
            GenericPart part,
            MasterDataProcessorDict dataDict,
            Dictionary<FuncDefCategory, List<FuncDefId>> fdFilter)
        {
            var dataRows = dataDict.GetFilteredFunctionTemplates(fdFilter);
            if (dataRows.ToList().Count == 0)
            {
                part.ValidationState = PartValidationState.INVALID;
                part.FailedRules.Add(PartValidationRule.ConnectorWithoutPinError);
            }
        }

        private ValidState PartValidInDb(SqlData rawPartFromDb)
        {
            // DBNull maps to Unknown, which forces validation on load; otherwise the boolean picks
            // Valid or Invalid.
            var valid = rawPartFromDb[Hpd.Part.Valid];
            if (valid is DBNull)
            {
                return ValidState.Unknown;
            }

            return (bool)valid ? ValidState.Valid : ValidState.Invalid;
        }

        /// <summary>
        /// Writes the flag to the first Hpd part row with the row's GUID.
        /// </summary>
        private void UpdateValidationFlag(SqlData row, bool validation, IDbTransaction transaction)
        {
            string guid = (string)row[Hpd.Part.Guid];
            SqlExpr forHpdpartguids = Hpd.Part.Guid == guid;
            SaveTableColumn(transaction, forHpdpartguids, Hpd.Part.Valid, validation);
        }

        private Dictionary<string, object> GetOptionDictionary(IDbTransaction transaction)
        {
            // The options table is read once per processor instance; saves through SaveOptions do
            // not refresh this dictionary.
            if (_optionsCache == null)
            {
                _optionsCache = new Dictionary<string, object>();
                var query = new Select { From = Cpm.Option.TableName };
                foreach (var row in query.GetRecords(transaction))
                {
                    _optionsCache.Add((string)row[Cpm.Option.Name], row[Cpm.Option.Value]);
                }
            }

            return _optionsCache;
        }

        private void SaveProperty(IDbTransaction transaction, int hpdPartId, Property property)
        {
            // Upserts one property value. The id comes from _propertyDict. An existing row for
            // this part and property is updated with all columns; otherwise a row is inserted.
            var prop = PropDefArray.Instance.GetFlexProperty(property.PropDef);

            if (!_propertyDict.TryGetBySecond(prop, out var id))
            {
                throw new Exception("Property is not yet defined in property table.");
            }

            var valHold = property.ValueHolder;

            var whereFunc = Hpd.Propval.IdPart == hpdPartId & Hpd.Propval.IdProp == id;

            var row = new Select(Hpd.Propval.IdPart)
            {
                Top = 1,
                From = Hpd.Propval.TableName,
                Where = whereFunc
            }.GetRow(transaction);

            var sqlData = new SqlData
            {
                { Hpd.Propval.IdPart, hpdPartId },
                { Hpd.Propval.IdProp, id },
                { Hpd.Propval.NumVal0, valHold.NumVal_Lower },
                { Hpd.Propval.NumVal1, valHold.NumVal },
                { Hpd.Propval.StrVal, valHold.StrVal },
                { Hpd.Propval.Unit, valHold.UNIT },
                { Hpd.Propval.VarType, valHold.ValFormat }
            };

            if (row == null)
            {
                // insert
                new Insert(
                    Hpd.Propval.TableName,
                    sqlData).Execute(transaction);
            }
            else
            {
                // update
                new Update(
                    Hpd.Propval.TableName, sqlData) { Where = whereFunc }.Execute(transaction);
            }
        }

        /// <summary>
        /// Composes a <see cref="MappingInfoRecord"/> according to given input <paramref name="mappingInfo"/>.
        /// </summary>
        /// <param name="guid"><see cref="GenericPart.GuidVer"/> guid</param>
        /// <param name="cpmPartId">primary key of table</param>
        /// <param name="cpmVariantId">primary key of table</param>
        /// <param name="mappingInfo">part details which should be stored</param>
        /// <returns>the composed mapping record</returns>
        private MappingInfoRecord ComposeMappingRecord(Guid guid, int cpmPartId, string cpmVariantId, MappingInfo mappingInfo)
        {
            // The record gets a new MasterDataPartType built from the mapping's four group values
            // rather than the mapping's own part type object.
            var mir = new MappingInfoRecord
                              {
                                  Guid = guid,
                                  CpmPartId = cpmPartId,
                                  CpmVariantId = cpmVariantId,
                                  PartType =
                                      new MasterDataPartType(
                                      mappingInfo.PartType.ProductTopGroup,
                                      mappingInfo.PartType.ProductGroup,
                                      mappingInfo.PartType.ProductSubGroup,
                                      mappingInfo.PartType.ProductClass),
                                  CategoryType = mappingInfo.CategoryType
                              };

            return mir;
        }

        private void SetMasterDataPartGroups(Action<TableColumnKey, object> addFunc, MasterDataPartType masterDataPartType)
        {
            // Writes the class and the three product groups through addFunc, which
            // SavePartToMasterData passes as dataDict.Add or dataCpm.Add.
            addFunc.Invoke(Cpm.Part.Class, masterDataPartType.ProductClass);
            addFunc.Invoke(Cpm.Part.ProductTopGroup, masterDataPartType.ProductTopGroup);
            addFunc.Invoke(Cpm.Part.ProductGroup, masterDataPartType.ProductGroup);
            addFunc.Invoke(Cpm.Part.ProductSubGroup, masterDataPartType.ProductSubGroup);
        }

        private void SavePartNames(IDbTransaction transaction, int hpdPartId,
            IEnumerable<SqlData> partNameRows)
        {
            // Null leaves the stored part names untouched; a list, even an empty one, replaces all
            // of them.
            if (partNameRows == null)
            {
                return;
            }

            new Delete(Hpd.PartName.TableName) { Where = Hpd.PartName.IdPart == hpdPartId }.Execute(transaction);
            foreach (var row in partNameRows)
            {
                // The manufacturer short name is taken out of the row and replaced by the id of
                // the first address with that short name. An unknown manufacturer is inserted with
                // the name cut to 30 and 50 characters. The rows passed in are changed by this.
                var shortName = (string)row[Cpm.Address.ShortName];
                row.Remove(Cpm.Address.ShortName);

                // ReSharper disable once PossibleInvalidOperationException
                var insertId = new Select(Cpm.Address.Id)
                {
                    Top = 1,
                    From = Cpm.Address.TableName,
                    Where = Cpm.Address.ShortName == shortName
                }.GetFirstRecord<int>(transaction);

                if (!insertId.HasValue)
                {
                    new Insert(
                        Cpm.Address.TableName,
                        new SqlData
                        {
                            { Cpm.Address.Class, PlatformPartType.ADDRESS },
                            { Cpm.Address.ShortName, shortName.Truncate(30, "") },
                            { Cpm.Address.LongName, shortName.Truncate(50, "") }
                        }).Execute(transaction);
                    insertId = SqlHelper.GetLastInsertedId(transaction);
                    if (insertId == null)
                    {
                        throw new Exception("Can't get ID of created manufacturer.");
                    }
                }

                row[Hpd.PartName.IdMan] = insertId.Value;
                row[Hpd.PartName.IdPart] = hpdPartId;

                // save the row
                new Insert(Hpd.PartName.TableName, row).Execute(transaction);
            }
        }

        private void SaveFreeProperties(IDbTransaction transaction, int cpmPartId,
            IEnumerable<SqlData> freePropRows)
        {
            if (freePropRows == null)
            {
                return;
            }

            foreach (var row in freePropRows)
            {
                SqlData existingFreePropertyRow = null;
                SqlExpr whereFunc = null;

                // A row with a position is looked up at that position of this Cpm part.
                // SqlDataDelete rows delete the match and are never inserted. An unmatched row is
                // appended with language codes filled in. A matched row is updated, merging the
                // current language into the stored texts.
                if (row[Cpm.FreeProperty.Position] != null)
                {
                    //cpm.tblpart2attribute.nPosition
                    var freePropertyPosition = (int)row[Cpm.FreeProperty.Position];
                    whereFunc = Cpm.FreeProperty.Id == cpmPartId & Cpm.FreeProperty.Position == freePropertyPosition;
                    existingFreePropertyRow = new Select(Cpm.FreeProperty.Description, Cpm.FreeProperty.Value)
                    {
                        Top = 1,
                        From = Cpm.FreeProperty.TableName,
                        Where = whereFunc
                    }.GetRow(transaction);
                }

                if (row is SqlDataDelete)
                {
                    if (existingFreePropertyRow != null)
                    {
                        new Delete(Cpm.FreeProperty.TableName)
                        {
                            Top = 1,
                            Where = whereFunc
                        }.Execute(transaction);
                    }

                    continue;
                }

                if (existingFreePropertyRow == null)
                {
                    // find position - but only, if hasnt been spczified in part
                    int freePropPosition;
                    // Example: stored positions 1, 2 and 5 give 6. Values of 0 or less become 1.
                    SqlHelper.GetFirstRecord(out freePropPosition, transaction,
                        "SELECT MAX(" + Cpm.FreeProperty.Position.Column + ")+1 FROM "
                        + Cpm.FreeProperty.TableName + @" GROUP BY [id] HAVING [id] = {0}".FormatMe(cpmPartId));
                    freePropPosition = freePropPosition > 0 ? freePropPosition : 1;
                    row[Cpm.FreeProperty.Position] = freePropPosition;

                    // save new attribute
                    row[Cpm.FreeProperty.Id] = cpmPartId;

                    // This is to ensure the description and value strings always contain lang codes
                    // from now on its up to the creator of freeprops (HM UI). Non-globalized for now
                    row[Cpm.FreeProperty.Description] = MultiLangResolver.FillEmptyLang(row[Cpm.FreeProperty.Description] as string).ToP8String();
                    row[Cpm.FreeProperty.Value] = MultiLangResolver.FillEmptyLang(row[Cpm.FreeProperty.Value] as string).ToP8String();

                    new Insert(Cpm.FreeProperty.TableName, row).Execute(transaction);

                    // keep checksum fresh in sqldata - for Import best effort
                    if (row is SqlDataWithSync rowSyncer)
                    {
                        // The resync runs after the insert, once id and position are set in the
                        // row.
                        rowSyncer.DoSynchronization();
                    }
                }
                else
                {
                    // Id and position are left out of the update because the WHERE clause already
                    // selects them.
                    row.Remove(Cpm.FreeProperty.Id);
                    row.Remove(Cpm.FreeProperty.Position);

                    row[Cpm.FreeProperty.Description] = MultiLangResolver.UpdateCurrentLang(existingFreePropertyRow[Cpm.FreeProperty.Description] as string, row[Cpm.FreeProperty.Description] as string).ToP8String();
                    row[Cpm.FreeProperty.Value] = MultiLangResolver.UpdateCurrentLang(existingFreePropertyRow[Cpm.FreeProperty.Value] as string, row[Cpm.FreeProperty.Value] as string).ToP8String();

                    new Update(Cpm.FreeProperty.TableName, row)
                    {
                        Where = whereFunc
                    }.Execute(transaction);
                }
            }
        }

        private void SaveFunctionTemplates(
            IDbTransaction transaction,
            int cpmPartId,
            string cpmVariantId,
            IEnumerable<SqlData> funcTemplateRows)
        {
            // go thought data rows and SAVE only FD's
            if (funcTemplateRows == null)
            {
                return;
            }

            foreach (var row in funcTemplateRows)
            {
                // Only SqlDataFDUpdate rows that carry a position are written. A position with no
                // row for this part and variant is inserted with id and variant added. An existing
                // one is updated with the remaining columns, or left as is when only the position
                // was given.
                if ((row is SqlDataFDUpdate) && row.ContainsKey(Cpm.FunctionTemplate.Position))
                {
                    // update only
                    var position = (short)row[Cpm.FunctionTemplate.Position];
                    var funcTemplateKey = Cpm.FunctionTemplate.Id == cpmPartId & Cpm.FunctionTemplate.VariantId == cpmVariantId & Cpm.FunctionTemplate.Position == position;

                    var selectResult = new Select
                                           {
                                               Top = 1,
                                               From = Cpm.FunctionTemplate.TableName,
                                               Where = funcTemplateKey
                                           }.GetRow(transaction);

                    if (selectResult == null)
                    {
                        row.Add(Cpm.FunctionTemplate.Id, cpmPartId);
                        row.Add(Cpm.FunctionTemplate.VariantId, cpmVariantId);

                        new Insert(Cpm.FunctionTemplate.TableName, row).Execute(transaction);
                    }
                    else
                    {
                        row.Remove(Cpm.FunctionTemplate.Position);

                        if (!row.IsNullOrEmpty())
                        {
                            new Update(Cpm.FunctionTemplate.TableName, row) { Where = funcTemplateKey }.Execute(
                                transaction);
                        }
                    }
                }
            }
        }

        private void SaveOptions(IDbTransaction transaction, Dictionary<string, object> options)
        {
            if (options == null)
            {
                return;
            }

            foreach (var kvp in options)
            {
                // Each option is upserted by name, writing its value.
                SqlExpr whereFunc = Cpm.Option.Name == kvp.Key;
                var existing = new Select { Top = 1, From = Cpm.Option.TableName, Where = whereFunc }.GetRow(transaction);
                var data = new SqlData();
                data.Add(Cpm.Option.Value, kvp.Value);

                if (existing == null)
                {
                    // insert new option
                    data.Add(Cpm.Option.Name, kvp.Key);
                    new Insert(Cpm.Option.TableName, data).Execute(transaction);
                }
                else
                {
                    new Update(Cpm.Option.TableName, data) { Where = whereFunc }.Execute(transaction);
                }
            }
        }

        private bool LoadAssemblyParts(IDbTransaction transaction, int cpmPartId, string cpmVariantId)
        {
            // Returns false when any child part number of this assembly variant, restricted to the
            // part types of StorageLogicForAssembly.CategoryTypesForValidation, loads as INVALID.
            // Children are loaded lazily, so they are cached and, in a writable library, can gain
            // Hpd records. A null row list gives true.
            bool validMinated = true;
            var parts = new Select
            {
                From = Cpm.Assembly.TableName,
                Where = Cpm.Assembly.Id == cpmPartId & Cpm.Assembly.ParentVariant == cpmVariantId
            }.GetRows(transaction);

            if (parts == null)
                return true;

            // Each distinct child number is checked once, using the first matching Cpm row with
            // its Hpd columns.
            var names = parts.Select(p => (string)p[Cpm.Assembly.PartNumber]).Distinct();
            var types = new List<MasterDataPartType>();

            foreach (var ct in StorageLogicForAssembly.CategoryTypesForValidation)
                types.AddRange(GetPartTypes(ct));

            var sqlExpr = MasterDataSqlHelper.ComposeWhereExpression(types);

            // search if data matches certain criteria
            foreach(var partNr in names)
                {
                var row = MasterDataSqlHelper.SelectCpmPartsWithHpd(Cpm.Part.PartNumber == partNr & sqlExpr, 1).GetRow(transaction);
                
                if(row != null)
                    {
                    var part = GetPartFromMasterData(transaction, row, true);
                    if(part?.ValidationState == PartValidationState.INVALID)
                        validMinated = false;
                    }
                }
            
            return validMinated;
            }
        #endregion
    }
}
