/*
 * Reads and writes accessory lists that live in two linked sets of tables: Cpm accessory list rows
 * with their position rows, and Hpd part rows tied to them through Hpd.MappingAccessoryList, which
 * pairs a guid with a Cpm list id. Loading selects joined rows and groups them by Cpm list id.
 * Each group becomes a GenericPart built from the first row, plus one link per position row. The
 * Hpd side then supplies guid and version, and the Hpd part and mapping rows are created first
 * when the mapping is missing and the library is writable. Saving works out which side already
 * exists, creates what is missing, reverse-maps the part into one dictionary, splits it by table
 * and rewrites each table, replacing all position rows. Most methods run in the caller's
 * transaction; the parameterless GetAllAccessoryLists overload and MergeAccessoryList open and
 * commit their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.MultiLanguage;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
    /// <summary>
    /// _connection, _provider, _mappings, BeginTransaction and the Hpd helpers called unqualified
    /// here (CreateHpdPart, SaveLinksToHpdTable, SynchronizePartLinksWithHpdLinksData,
    /// GetCountUnit, AddLinkedPart) come from the MasterDataProcessorBase chain.
    /// </summary>
    public class MasterDataAccessoryProcessor : MasterDataProcessorBase
    {
        /// <summary>
        /// SaveAccessoryListToMasterData builds this value from a Cpm lookup by name and an Hpd
        /// lookup by guid, and the value decides which rows are created before the tables are
        /// updated.
        /// </summary>
        private enum AccessoryDbState
        {
            //CPM accessory list exists (with or without HPD)
            OnlyInCpm = 1,

            //Both CPM and HPD accessory list exist
            InHpdAndCpm = 2,

            //Nor HPD nor CPM acessory list data exist. Totally new accessory list
            DoesNotExistAtAll = 3,

            //CPM accessory list does not exist, but HPD does
            OnlyInHpd = 4
        }

        /// <summary>
        /// The provider supplies ActiveConnection for merges, DeleteHpdData for removals and the
        /// part processor used to resolve accessory parts.
        /// </summary>
        public MasterDataAccessoryProcessor(Connection connection, MasterDataProvider provider)
        {
            _connection = connection;
            _provider = provider;
        }

        
        /// <summary>
        /// Returns the first group whose key casts to int, loaded non-lazily with its Hpd guid and
        /// version. Returns null when the query returns null or when no group qualifies.
        /// </summary>
        public GenericPart GetAccessoryListFromMasterData(IDbTransaction transaction, string guid)
        {
            List<SqlData> rows = MasterDataSqlHelper.SelectAccessoryListsWithLinkedParts(Hpd.Part.Guid == guid).GetRows(transaction);
            if (rows == null)
                return null;

            // Each group is one accessory list with one joined row per position; the first row of
            // a group carries the list-level columns.
            foreach (KeyValuePair<object, List<SqlData>> kvp in rows.GroupBy(k => k[Cpm.AccessoryList.Id], v => v).ToDictionary())
            {
                GenericPart part = GetCpmAccessoryListAndHpdLinksData(kvp, false, transaction);
                if (part != null)
                {
                    FillHpdAccessoryListData(kvp, part, transaction);
                    return part;
                }
            }
            return null;
        }

        /// <summary>
        /// Every Cpm list with this name is deleted. For each non-null id, the provider's Hpd
        /// delete runs again with the same part guid, so two Cpm rows sharing a name cause two Hpd
        /// deletes. In a read-only library the Cpm deletes are skipped but the Hpd delete is still
        /// requested.
        /// </summary>
        public void RemoveAccessoryList(GenericPart accessoryList, IDbTransaction transaction, bool removeLinks)
        {
            List<SqlData> accessoryListIds = new Select(Cpm.AccessoryList.Id)
            {
                From = Cpm.AccessoryList.TableName,
                Where = Cpm.AccessoryList.Name == accessoryList.Name & Cpm.AccessoryList.Id.IsNotNull()
            }.GetRows(transaction);
            foreach (SqlData accessoryListId in accessoryListIds)
            {
                // Both checks come before the unboxing cast, because casting DBNull or null to int
                // throws.
                if (!(accessoryListId[Cpm.AccessoryList.Id] is DBNull) && accessoryListId[Cpm.AccessoryList.Id] != null)
                {
                    int intId = (int)accessoryListId[Cpm.AccessoryList.Id];
                    RemoveAccessoryListFromCpmTable(transaction, intId);
                    _provider.DeleteHpdData(transaction, accessoryList.GuidVer.GUID, accessoryList, removeLinks);
                }
            }
        }

        /// <summary>
        /// Owns its transaction and commits on success even though this is a read. Filling Hpd data
        /// can insert Hpd part and mapping rows for lists that exist only in Cpm.
        /// </summary>
        public List<GenericPart> GetAllAccessoryLists(bool lazy, Select where = null)
        {
            using (IDbTransaction transaction = BeginTransaction())
            {
                List<GenericPart> parts = GetAllAccessoryLists(transaction, lazy, where);
                if (parts == null)
                    transaction.Rollback();
                else
                    transaction.Commit();
                return parts;
            }
        }

        /// <summary>
        /// Only the Where and Join of the where argument are used: the filter is ANDed onto the
        /// base select and the join is appended. The lazy flag skips building links from position
        /// rows, but the Hpd fill and link synchronization still run.
        /// </summary>
        public List<GenericPart> GetAllAccessoryLists(IDbTransaction transaction, bool lazy = false, Select where = null)
        {
            Select selectHpdCpmList = MasterDataSqlHelper.SelectAccessoryListsWithLinkedParts();
            if (where != null)
            {
                selectHpdCpmList.Where &= where.Where;
                selectHpdCpmList.Join += where.Join;
            }
            List<SqlData> rows = selectHpdCpmList.GetRows(transaction);
            if (rows == null)
                return null;

            // A null key, such as a row with no Cpm id, forms its own group. Such a group is
            // dropped later because its key does not cast to int.
            Dictionary<object, List<SqlData>> dict = rows.GroupBy(k => k[Cpm.AccessoryList.Id], v => v).ToDictionary();
            List<GenericPart> parts = new List<GenericPart>(dict.Keys.Count);
            foreach (KeyValuePair<object, List<SqlData>> kvp in dict)
            {
                GenericPart part = GetCpmAccessoryListAndHpdLinksData(kvp, lazy, transaction);
                if (part != null)
                {
                    FillHpdAccessoryListData(kvp, part, transaction);
                    parts.Add(part);
                }
            }
            return parts;
        }

        /// <summary>
        /// Runs in a Serializable transaction on the provider's active connection. newPart's
        /// non-empty properties overwrite, its missing ones are added, and its links replace any
        /// existing link that EqualsSpecial matches. The Hpd rows are then moved from the existing
        /// guid to newPart's guid and the result is saved. A failed save throws, so the transaction
        /// is disposed without being committed.
        /// </summary>
        public void MergeAccessoryList(GenericPart existingPart, GenericPart newPart)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_provider.ActiveConnection, IsolationLevel.Serializable))
            {
                foreach (KeyValuePair<PropID, Property> propPair in newPart.Properties)
                {
                    PropID propEnum = propPair.Key;
                    Property newProp = propPair.Value;
                    if (existingPart.Properties.TryGetValue(propEnum, out Property oldProp))
                    {
                        // Example: if newPart has an empty description and existingPart has "Kit
                        // A", "Kit A" is kept; a non-empty new value replaces it.
                        if (!propPair.Value.ValueHolder.IsStrValEmpty())
                            existingPart.Properties[propEnum] = newProp;
                    }
                    else
                        existingPart.Properties.Add(newProp);
                }

                // Removing the matches before AddRange keeps exactly one copy of each link present
                // in both lists, and that copy comes from newPart.
                existingPart.Links.RemoveAll(o => newPart.Links.Any(p => p.EqualsSpecial(o)));
                existingPart.Links.AddRange(newPart.Links);
                // The new version is derived from newPart's version, not from existingPart's.
                int newVersion = Utils.IncrementBuildVersion(newPart.Version);

                //update ID of HPD ACCESSORYLIST first
                new Update(Hpd.Part.TableName, new SqlData
                {
                    {Hpd.Part.Guid, newPart.ID},
                    {Hpd.Part.Version, newVersion}
                })
                {
                    // Rows are matched on the old guid, so both updates must run before
                    // existingPart.ID is overwritten below.
                    Where = Hpd.Part.Guid == existingPart.ID
                }.Execute(transaction);
                
                // The mapping row is renamed too, so the save can find the Cpm list name by the
                // new guid and UpdateHpdMappingData can match the row.
                new Update(Hpd.MappingAccessoryList.TableName, new SqlData
                {
                    {Hpd.MappingAccessoryList.Guid, newPart.ID}
                })
                {
                    Where = Hpd.MappingAccessoryList.Guid == existingPart.ID
                }.Execute(transaction);

                //update ID of existing part
                existingPart.ID = newPart.ID;
                // Setting ID and Version here makes the save write the new guid and version back
                // into Hpd.Part.
                existingPart.Version = newVersion;

                //save exisiting part
                if (!SaveAccessoryListToMasterData(transaction, existingPart))
                    throw new Exception("Failed to save accessory list data");

                //commit stuff
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Builds one accessory list from a grouped entry, always with links. Returns null when the
        /// group key does not cast to int, because the fill step ignores a null part.
        /// </summary>
        public GenericPart CreateHpdAccessoryListData(KeyValuePair<object, List<SqlData>> kvp, IDbTransaction transaction)
        {
            GenericPart part = GetCpmAccessoryListAndHpdLinksData(kvp, false, transaction);
            FillHpdAccessoryListData(kvp, part, transaction);
            return part;
        }
        
        /// <summary>
        /// Returns false for a non-accessory part, a read-only library, a missing mapping, or a Cpm
        /// or Hpd row that could not be created. It throws if reverse mapping fails. Only the first
        /// mapping registered for the category is used.
        /// </summary>
        public bool SaveAccessoryListToMasterData(IDbTransaction transaction, GenericPart part)
        {
            if (part.PartType != CategoryType.ACCESORY_LIST)
            {
                RedPillMod.Fail("dev.user", "SaveAccessoryToMasterData method is used for part which is not Accessory", false);
                return false;
            }

            //readonly library - do not alter library data
            if (LibrarySystem.Provider?.IsLibraryReadOnly ?? false)
                return false;

            List<MappingInfo> mappings = _mappings.GetByCategoryType(part.PartType);
            if (mappings == null || mappings.IsEmpty())
                return false;

            // This is still null when the list's first entry is null, so the check is not
            // redundant with the emptiness test.
            MappingInfo mi = mappings.FirstOrDefault();
            if (mi == null)
                return false;

            {
                //find out state of data in both Cpm and Hpd tables
                AccessoryDbState dbState;
                // The Cpm name is looked up through the mapping for the part's guid and falls back
                // to part.Name, so a part renamed in memory still matches its existing Cpm row.
                int? hpdPartId;

                //part name is name of HPD accessory list but name of CPM accessory list may be different
                string partName = GetCpmAccessoryListName(transaction, part.ID) ?? part.Name;

                //check if there is existing a CPM accessory list with same name
                int? cpmAccessoryListIdOrNull = DoesAccessoryListExistsInCpm(partName, transaction);
                // Both branches run the same Hpd lookup by guid; the Cpm result decides which pair
                // of states applies. Example: no Cpm row with the name but an Hpd part with the
                // guid gives OnlyInHpd.
                if (!cpmAccessoryListIdOrNull.HasValue)
                {
                    //check if HPD accessory list data exists that matches part's GUID
                    hpdPartId = DoesAccessoryListExistsInHpd(part.GuidVer.GUID, transaction);
                    dbState = hpdPartId == null ? AccessoryDbState.DoesNotExistAtAll : AccessoryDbState.OnlyInHpd;
                }
                else
                {
                    //check if HPD accessory list data exists that matches part's GUID
                    hpdPartId = DoesAccessoryListExistsInHpd(part.GuidVer.GUID, transaction);
                    dbState = hpdPartId == null ? AccessoryDbState.OnlyInCpm : AccessoryDbState.InHpdAndCpm;
                }

                //handle database state
                switch (dbState)
                {
                    // Creates the Cpm row under part.Name, then an Hpd part from no source row,
                    // then the mapping keyed by the part guid. This happens only when the Cpm
                    // insert returned an id.
                    case AccessoryDbState.DoesNotExistAtAll:
                        cpmAccessoryListIdOrNull = CreateCpmAccessoryList(transaction, part.Name);
                        if (cpmAccessoryListIdOrNull != null)
                        {
                            hpdPartId = CreateHpdPart(transaction, null, part.GuidVer.PartGuid, CategoryType.ACCESORY_LIST);
                            CreateHpdAccessoryListMapping(cpmAccessoryListIdOrNull.Value, part.GuidVer.PartGuid, transaction);
                        }
                        break;
                    // Only the Cpm row is created here; hpdPartId already comes from the Hpd
                    // lookup.
                    case AccessoryDbState.OnlyInHpd:
                        cpmAccessoryListIdOrNull = CreateCpmAccessoryList(transaction, part.Name);
                        break;
                    // Reuses the Cpm id found by name and adds the Hpd part and its mapping.
                    case AccessoryDbState.OnlyInCpm:
                        if (cpmAccessoryListIdOrNull != null)
                        {
                            hpdPartId = CreateHpdPart(transaction, null, part.GuidVer.PartGuid, CategoryType.ACCESORY_LIST);
                            CreateHpdAccessoryListMapping(cpmAccessoryListIdOrNull.Value, part.GuidVer.PartGuid, transaction);
                        }
                        break;
                    case AccessoryDbState.InHpdAndCpm:
                        break;
                    default:
                        RedPillMod.ShowMessage("dev.user", "Looks like somebody has modified CategoryType enum and did not cover all scenarios in switch statement");
                        break;
                }
                // Rows inserted above stay in the caller's transaction when this returns false.
                if (cpmAccessoryListIdOrNull == null || hpdPartId == null)
                    return false;

                MasterDataProcessorDict partData = new MasterDataProcessorDict();

                // The stored Cpm description is seeded into partData before RevMap writes the
                // part's mapped values into the same dictionary.
                SqlData cpmDescriptionRow = LoadDescription(cpmAccessoryListIdOrNull.Value, transaction);
                if (cpmDescriptionRow != null)
                    partData.Add(Cpm.AccessoryList.Description, cpmDescriptionRow[Cpm.AccessoryList.Description]);

                if (!mi.Mapping.RevMap(part, partData))
                    throw new Exception("Reverse Mapping failed during saving part [" + part.Name.ToStringEx("NULL") + "]");
                
                // These keys are assigned after RevMap, so they take precedence over any values
                // the mapping wrote for them.
                partData[Hpd.Part.Guid] = part.ID;
                partData[Hpd.Part.Version] = part.Version;
                partData[Hpd.Part.Category] = part.PartType;

                partData[Hpd.MappingAccessoryList.Guid] = part.ID;
                // Not null here, because the check above returned otherwise.
                partData[Hpd.MappingAccessoryList.CpmAccessoryListId] = cpmAccessoryListIdOrNull;
                {
                    partData[Cpm.AccessoryList.Name] = part.Name;
                    partData[Cpm.AccessoryList.Class] = PlatformPartType.Accessory_List;
                }

                SqlData hpdData = new SqlData(),
                        hpdMappingAccessoryData = new SqlData(),
                        cpmAccessoryData = new SqlData();

                // Values are routed by the table of their TableColumnKey. Keys that are not
                // TableColumnKey, or that belong to another table, are not written.
                foreach (KeyValuePair<DataKey, object> kvp in partData)
                {
                    TableColumnKey cpmTblColKey = kvp.Key as TableColumnKey;
                    if (cpmTblColKey != null)
                        if (cpmTblColKey.Table == Hpd.Part.TableName)
                            hpdData.Add(cpmTblColKey, kvp.Value);
                        else if (cpmTblColKey.Table == Hpd.MappingAccessoryList.TableName)
                            hpdMappingAccessoryData.Add(cpmTblColKey, kvp.Value);
                        else if (cpmTblColKey.Table == Cpm.AccessoryList.TableName)
                            cpmAccessoryData.Add(cpmTblColKey, kvp.Value);
                }

                //HPD.PART
                UpdateHpdPartData(transaction, hpdData, hpdPartId.Value);

                //HPD.MAPPING_ACCESSORYLIST
                UpdateHpdMappingData(transaction, hpdMappingAccessoryData, part.ID);

                //CPM.ACCESSORYLIST & CPM.ACCESSORLIST_POSITION
                UpdateCpmAccessoryListData(transaction, cpmAccessoryData, cpmAccessoryListIdOrNull.Value);
                // Position rows are rebuilt from the part's links, not updated in place.
                UpdateCpmAccessoryListPositionData(transaction, part.Links, cpmAccessoryListIdOrNull.Value);

                //HPD.LINKS
                SaveLinksToHpdTable(transaction, part, hpdPartId.Value, true);

                // Hpd links are saved last, against the Hpd part id resolved or created above.
                return true;
            }
        }

        /// <summary>
        /// One entry is produced for each returned row with a non-null Cpm name. The variant is
        /// always "1", the guid is null when no mapping exists, and the version is 0 when no Hpd
        /// part is joined.
        /// </summary>
        public List<PartNameGuidVerCat> GetAllAccessoryListNames(IDbTransaction transaction)
        {
            Select select = MasterDataSqlHelper.SelectAccessoryListsWithLinkedParts(Cpm.AccessoryList.Name.IsNotNull(),
                null, Cpm.AccessoryList.Name, Hpd.MappingAccessoryList.Guid, Hpd.Part.Category, Hpd.Part.Version);
            List<SqlData> rows = select.GetRows(transaction);

            List<PartNameGuidVerCat> retVal = new List<PartNameGuidVerCat>();
            if (rows == null || rows.Count == 0)
                return retVal;

            foreach (SqlData row in rows)
            {
                string partName = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryList.Name]);
                if (partName != null)
                {
                    const string partVariant = "1";
                    string partGuid = SqlHelper.SafeCastRef<string>(row[Hpd.MappingAccessoryList.Guid]);
                    // A missing Hpd version becomes 0.
                    int partVersion = SqlHelper.SafeCastValue<int>(row[Hpd.Part.Version]) ?? default;
                    PartNameGuidVerCat part = new PartNameGuidVerCat(partName, partVariant, partGuid, partVersion, CategoryType.ACCESORY_LIST);
                    retVal.Add(part);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Takes guid and version from the group's first row, or creates Hpd part and mapping rows
        /// first when the mapping guid is DBNull. Part category and tags are reset, and links are
        /// synchronized with Hpd and regrouped only when the first row carries an Hpd part id.
        /// </summary>
        void FillHpdAccessoryListData(KeyValuePair<object, List<SqlData>> accessory, GenericPart part, IDbTransaction transaction)
        {
            if (part == null)
                return;

            //there should be accessory list data (accessoryList parameter) but also link(s)
            int accessoryId = SqlHelper.SafeCastValue<int>(accessory.Key) ?? default;
            bool isReadOnly = LibrarySystem.Provider?.IsLibraryReadOnly ?? false;
            GUIDVer guidver = default;
            // In a read-only library with no mapping, nothing is created and guidver stays
            // default, so the part's ID and Version are set from that default value.
            if (accessory.Value[0][Hpd.MappingAccessoryList.Guid] is DBNull)
            {
                if (!isReadOnly)
                {
                    //CPM exists but HPD does not yet - mapping does not exist, need to create HPD data first
                    guidver = new GUIDVer(Utils.NewGuidStr(), VersionPropGenerator.GetDefaultVersionValue());
                    // The new guid string is parsed into a Guid for the creation helpers. The
                    // mapping helper stores it in "N" format: 32 hex digits without hyphens.
                    Guid guid = new Guid(guidver.GUID);

                    // The new guid, version and check date are written into the first row so that
                    // CreateHpdPart receives them. The cached row is changed in place.
                    accessory.Value[0][Hpd.Part.Guid] = guidver.GUID;
                    accessory.Value[0][Hpd.Part.Version] = guidver.Version;
                    accessory.Value[0][Hpd.Part.LastCheckedModifiedDate] = DateTime.Now;

                    CreateHpdPart(transaction, accessory.Value[0], guid, CategoryType.ACCESORY_LIST);
                    CreateHpdAccessoryListMapping(accessoryId, guid, transaction);
                }
            }
            else
            {
                //CPM exists, HPD data exists, need to get guid/version from DB
                guidver = new GUIDVer(SqlHelper.SafeCastRef<string>(accessory.Value[0][Hpd.MappingAccessoryList.Guid]), SqlHelper.SafeCastValue<int>(accessory.Value[0][Hpd.Part.Version]) ?? default);
            }

            part.ID = guidver.GUID;
            part.Version = guidver.Version;
            part.Category = new CategoryDynamic(CategoryType.ACCESORY_LIST);
            part.Tags = new StringList();

            // Only Guid, Version and the check date were written into the row above. A newly
            // created Hpd part therefore gets its links synchronized only if this column already
            // held an id.
            int? hpdPartId = SqlHelper.SafeCastValue<int>(accessory.Value[0][Hpd.Part.Id]);
            if (!hpdPartId.HasValue)
                return;

            SynchronizePartLinksWithHpdLinksData(transaction, hpdPartId.Value, part.Links, null, part.Category.Type);
            GroupLinks(part);
        }
        
        /// <summary>
        /// Replaces the link list with a new one built from the grouped iteration of the current
        /// links.
        /// </summary>
        private void GroupLinks(GenericPart part)
        {
            IEnumerable<GUIDVerLinkEntry> links = part.Links.IteratorGrouped;
            part.Links = new GUIDVerLinkEntryList(links);
        }

        /// <summary>
        /// Returns null when the group key does not cast to int. List-level values come from the
        /// first row. The properties are filled as follows: ModDate from CreatedDate, ModUser from
        /// CreatedUser, Supplier from LastChangeUser, VersionDate from LastChangeDate. Version
        /// 1000000 is overwritten when FillHpdAccessoryListData runs on the part.
        /// </summary>
        GenericPart GetCpmAccessoryListAndHpdLinksData(KeyValuePair<object, List<SqlData>> accessoryList, bool lazyLoad, IDbTransaction transaction)
        {
            int? cpmAccessoryId = SqlHelper.SafeCastValue<int>(accessoryList.Key);
            if (!cpmAccessoryId.HasValue)
                return null;

            //set part's properties

            //description is multilanguage, but then trimmed to service library's language and only that one is stored into the object
            string description = SqlHelper.SafeCastRef<string>(accessoryList.Value[0][Cpm.AccessoryList.Description]) ?? string.Empty;
            
            string name = SqlHelper.SafeCastRef<string>(accessoryList.Value[0][Cpm.AccessoryList.Name]);
            // A missing date becomes Default1900DateTime instead of staying null.
            DateTime createdDate = SqlHelper.SafeCastValue<DateTime>(accessoryList.Value[0][Cpm.AccessoryList.CreatedDate]) ?? Core.Constants.Constants.Default1900DateTime;
            string createdUser = SqlHelper.SafeCastRef<string>(accessoryList.Value[0][Cpm.AccessoryList.CreatedUser]) ?? string.Empty;
            string lastChangeUser = SqlHelper.SafeCastRef<string>(accessoryList.Value[0][Cpm.AccessoryList.LastChangeUser]) ?? string.Empty;
            DateTime lastChangeDate = SqlHelper.SafeCastValue<DateTime>(accessoryList.Value[0][Cpm.AccessoryList.LastChangeDate]) ?? Core.Constants.Constants.Default1900DateTime;

            // The description is split on ';' into languages and only the current language's text
            // is kept; a null result becomes empty.
            description = new MultiLangString(description, ';').GetCurrent() ?? string.Empty;

            GenericPart part = new GenericPart
            {
                Name = name,
                Version = 1000000
            };

            {
                part.Properties.Add(new Property(FLEX_PROPERTY.ACCA_DESCRIPTION, new ValueHolder(description)));
                part.Properties.Add(new Property(FLEX_PROPERTY.ACCA_MODDATE, new ValueHolder(createdDate)));
                part.Properties.Add(new Property(FLEX_PROPERTY.ACCA_MODUSER, new ValueHolder(createdUser)));
                part.Properties.Add(new Property(FLEX_PROPERTY.ACCA_SUPPLIER, new ValueHolder(lastChangeUser)));
                part.Properties.Add(new Property(FLEX_PROPERTY.ACCA_VERSIONDATE, new ValueHolder(lastChangeDate)));

                part.Links = new GUIDVerLinkEntryList();

                // Lazy loading leaves Links empty but non-null.
                if (!lazyLoad)
                {
                    foreach (SqlData row in accessoryList.Value)
                    {
                        string accessoryPartNr = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryListPosition.PartNr]) ?? string.Empty;
                        // A missing variant defaults to "1", matching the variant used in
                        // GetAllAccessoryListNames.
                        string accessoryPartVariant = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryListPosition.Variant]) ?? "1";
                        string accessoryPartPlacement = SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryListPosition.Placement]) ?? string.Empty;

                        //lets have a local method here
                        void AddNonExistentPart()
                        {
                            //here we need to add undefined part
                            GUIDVerLinkEntry link = new GUIDVerLinkEntry(Core.Constants.Constants.EmptyGuid, accessoryPartNr, accessoryPartVariant, VersionPropGenerator.GetDefaultVersionValue(), LinkCategory.Accessory, LinkType.BLIND, 1, /*unit*/-1, accessoryPartPlacement);
                            // A position that cannot be resolved becomes a link with EmptyGuid,
                            // the default version, count 1 and unit -1, added through
                            // AddLinkedPart. Resolved links are added directly instead.
                            AddLinkedPart(link, part.Links);
                        }

                        // A row with an empty part number, such as a list with no positions, adds
                        // no link.
                        if (accessoryPartNr != string.Empty)
                        {
                            // Finds the position's part by number and variant, taking at most one
                            // row.
                            SqlData row2 = MasterDataSqlHelper.SelectCpmPartsWithHpd((Cpm.Part.PartNumber == accessoryPartNr) & (Cpm.Variant.VariantId == accessoryPartVariant), 1)
                                .GetRow(transaction);
                            if (row2 == null)
                            {
                                AddNonExistentPart();
                            }
                            else
                            {
                                CategoryType accessoryPartType = (CategoryType)(SqlHelper.SafeCastValue<int>(row2[Hpd.Mapping.CategoryType]) ?? 0);
                                string accessoryPartGuid = SqlHelper.SafeCastRef<string>(row2[Hpd.Part.Guid]);
                                int? accessoryPartVersion = SqlHelper.SafeCastValue<int>(row2[Hpd.Part.Version]);

                                // Example: a part with a Cpm row but no Hpd guid, version or
                                // category type. Its definition is rebuilt by the part processor
                                // from the Cpm row, and if that yields nothing the position
                                // becomes an unresolved link.
                                if (accessoryPartGuid == null || !accessoryPartVersion.HasValue || accessoryPartType == 0)
                                {
                                    //there is no link to HPD - part was imported by this approach (imports from CPM database)
                                    //in this case we want to pick up accessory part name/gut from CPM
                                    GenericPart partDefinition = _provider?.Processors?.PartProcessor?.GetPartFromMasterData(transaction, row2, false);
                                    if (partDefinition == null)
                                    {
                                        AddNonExistentPart();
                                        continue;
                                    }

                                    accessoryPartGuid = partDefinition.GuidVer.GUID;
                                    accessoryPartVersion = partDefinition.GuidVer.Version;
                                    accessoryPartType = partDefinition.PartType;
                                }

                                (double unitCount, int unit) = GetCountUnit(accessoryPartType);

                                // Count and unit come from GetCountUnit for the resolved part
                                // type.
                                GUIDVerLinkEntry link = new GUIDVerLinkEntry(accessoryPartGuid, accessoryPartNr, accessoryPartVariant, accessoryPartVersion.Value, LinkCategory.Accessory, LinkType.BLIND, unitCount, unit, accessoryPartPlacement);
                                part.Links.Add(link);
                            }
                        }
                    }
                }
            }

            return part;
        }
        
        /// <summary>
        /// Updates the single Hpd.Part row with the given id; an empty data set is still passed to
        /// Update unchanged.
        /// </summary>
        void UpdateHpdPartData(IDbTransaction transaction, SqlData data, int hpdPartId)
        {
            Update update = new Update(Hpd.Part.TableName, data) { Where = Hpd.Part.Id == hpdPartId };
            update.Execute(transaction);
        }

        /// <summary>
        /// Matches the mapping row by guid, so it takes effect only when a mapping already carries
        /// the part's ID.
        /// </summary>
        void UpdateHpdMappingData(IDbTransaction transaction, SqlData data, string guid)
        {
            Update update = new Update(Hpd.MappingAccessoryList.TableName, data) { Where = Hpd.MappingAccessoryList.Guid == guid };
            update.Execute(transaction);
        }

        /// <summary>
        /// Updates only the Cpm list row with this id.
        /// </summary>
        void UpdateCpmAccessoryListData(IDbTransaction transaction, SqlData data, int cpmId)
        {
            Update update = new Update(Cpm.AccessoryList.TableName, data) { Where = Cpm.AccessoryList.Id == cpmId };
            update.Execute(transaction);
        }

        /// <summary>
        /// Deletes every position of the list, then inserts one row per link, numbered from 1 in
        /// link order. Links whose unit is 0 or -1 are expanded into one row per counted item.
        /// Example: count 3 with unit -1 gives three rows at positions 1, 2 and 3, and a count of 0
        /// gives none. Links with any other unit give one row each.
        /// </summary>
        void UpdateCpmAccessoryListPositionData(IDbTransaction transaction, GUIDVerLinkEntryList partLinks, int cpmId)
        {
            //remove CPM.AccessoryListPosition rows
            new Delete(Cpm.AccessoryListPosition.TableName) { Where = Cpm.AccessoryListPosition.Id == cpmId }.Execute(transaction);

            //insert positions of children of part that belong to CPM.AccessoryListPosition table
            int position = 1;

            // The local function advances the shared position counter, so numbering continues
            // across links.
            void InsertData(GUIDVerLinkEntry partLink)
            {
                new Insert(Cpm.AccessoryListPosition.TableName, new SqlData
                {
                    {Cpm.AccessoryListPosition.Variant, partLink.Variant},
                    {Cpm.AccessoryListPosition.Id, cpmId},
                    {Cpm.AccessoryListPosition.PartNr, partLink.PartName},
                    {Cpm.AccessoryListPosition.Position, position++},
                    {Cpm.AccessoryListPosition.Placement, partLink.Placement}
                }).Execute(transaction);
            }

            foreach (GUIDVerLinkEntry link in partLinks)
            {
                if (link.Unit == 0 || link.Unit == -1)
                {
                    for (int i = 0; i < link.Count_Unit; i++)
                    {
                        InsertData(link);
                    }
                }
                else
                {
                    InsertData(link);
                }
            }
        }

        /// <summary>
        /// Returns the description of the list, or null when no row has that id.
        /// </summary>
        SqlData LoadDescription(int cpmAccessoryListId, IDbTransaction transaction)
        {
            Select select = new Select(Cpm.AccessoryList.Description)
            {
                Top = 1,
                From = Cpm.AccessoryList.TableName,
                Where = Cpm.AccessoryList.Id == cpmAccessoryListId
            };
            return select.GetRow(transaction);
        }

        /// <summary>
        /// Finds the Cpm list name through the mapping row for the guid; returns null when no
        /// mapping exists.
        /// </summary>
        public string GetCpmAccessoryListName(IDbTransaction transaction, string guid)
        {
            SqlData row =
                new Select(Cpm.AccessoryList.Name)
                {
                    Top = 1,
                    From = Cpm.AccessoryList.TableName,
                    Join = new Join(Hpd.MappingAccessoryList.TableName, Cpm.AccessoryList.Id, Hpd.MappingAccessoryList.CpmAccessoryListId),
                    Where = Hpd.MappingAccessoryList.Guid == guid
                }.GetRow(transaction);

            return row != null ? SqlHelper.SafeCastRef<string>(row[Cpm.AccessoryList.Name]) : null;
        }

        /// <summary>
        /// Inserts a row holding only the name. The id comes from the last insert on the same
        /// transaction, so nothing may be inserted between these two calls.
        /// </summary>
        int? CreateCpmAccessoryList(IDbTransaction transaction, string name)
        {
            SqlData data = new SqlData
            {
                {Cpm.AccessoryList.Name, name}
            };
            new Insert(Cpm.AccessoryList.TableName, data).Execute(transaction);
            return SqlHelper.GetLastInsertedId(transaction);
        }

        /// <summary>
        /// With several lists sharing a name, TOP 1 without an ordering returns any one of their
        /// ids.
        /// </summary>
        int? DoesAccessoryListExistsInCpm(string name, IDbTransaction transaction)
        {
            SqlData row =
                new Select(Cpm.AccessoryList.Id)
                {
                    Top = 1,
                    From = Cpm.AccessoryList.TableName,
                    Where = Cpm.AccessoryList.Name == name
                }.GetRow(transaction);
            return row != null ? SqlHelper.SafeCastValue<int>(row[Cpm.AccessoryList.Id]) : (int?)null;
        }

        /// <summary>
        /// Returns the Hpd.Part id for the guid, or null when no such part exists.
        /// </summary>
        int? DoesAccessoryListExistsInHpd(string guid, IDbTransaction transaction)
        {
            SqlData row =
               new Select(Hpd.Part.Id)
               {
                   Top = 1,
                   From = Hpd.Part.TableName,
                   Where = Hpd.Part.Guid == guid
               }.GetRow(transaction);
            return row != null ? SqlHelper.SafeCastValue<int>(row[Hpd.Part.Id]) : (int?)null;
        }

        /// <summary>
        /// Inserts the mapping only when none exists for the guid, so repeated calls do not
        /// duplicate it. The guid is compared and stored in "N" format.
        /// </summary>
        void CreateHpdAccessoryListMapping(int cpmAccessoryId, Guid guid, IDbTransaction transaction)
        {
            SqlData res = MasterDataSqlHelper.SelectHpdMappingAccessory(Hpd.MappingAccessoryList.Guid == guid.ToString("N"), 1).GetRow(transaction);
            if (res == null || res[Hpd.MappingAccessoryList.Guid] is DBNull)
            {
                new Insert(Hpd.MappingAccessoryList.TableName, new SqlData
                {
                    {Hpd.MappingAccessoryList.Guid, guid.ToString("N")},
                    {Hpd.MappingAccessoryList.CpmAccessoryListId, cpmAccessoryId}
                }).Execute(transaction);
            }
        }

        /// <summary>
        /// Position rows are deleted before the list row they belong to. In a read-only library
        /// nothing is deleted.
        /// </summary>
        void RemoveAccessoryListFromCpmTable(IDbTransaction transaction, int intId)
        {
            //readonly library - do not alter library data
            if (LibrarySystem.Provider?.IsLibraryReadOnly ?? false)
                return;

            new Delete(Cpm.AccessoryListPosition.TableName) { Where = Cpm.AccessoryListPosition.Id == intId }.Execute(transaction);
            new Delete(Cpm.AccessoryList.TableName) { Where = Cpm.AccessoryList.Id == intId }.Execute(transaction);
        }

        /// <summary>
        /// Returns true when no Cpm list has the name, or when that list is the one mapped to this
        /// guid. Example: the name belongs to Cpm id 7 and the guid maps to 7, giving true; the
        /// guid maps to 9 or has no mapping, giving false.
        /// </summary>
        public bool CanUseAccessoryListName(IDbTransaction transaction, string partName, string guid)
        {
            int? checkNameCpmAccessoryId = DoesAccessoryListExistsInCpm(partName, transaction);
            if (checkNameCpmAccessoryId == null)
                return true;

            SqlData checkGuidHpdAccessoryIdRow = new Select(Hpd.MappingAccessoryList.CpmAccessoryListId)
            {
                Top = 1,
                From = Hpd.MappingAccessoryList.TableName,
                Where = Hpd.MappingAccessoryList.Guid == guid
            }.GetRow(transaction);
            int? checkGuidHpdAccessoryId = checkGuidHpdAccessoryIdRow != null ? SqlHelper.SafeCastValue<int>(checkGuidHpdAccessoryIdRow[Hpd.MappingAccessoryList.CpmAccessoryListId]) : (int?)null;

            if (checkNameCpmAccessoryId == checkGuidHpdAccessoryId)
                return true;

            return false;
        }
    }
}
