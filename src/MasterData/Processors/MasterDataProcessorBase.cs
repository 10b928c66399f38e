using System.Linq;
using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.Library;
using System.Data;     
using QUADATO.Harness.Common;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.StdProviders.MasterData.Validation;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageCache;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
    /// <summary>
    /// 
    /// </summary>
    public class MasterDataProcessorBase
    {

        /// <summary>
        /// Gets the hpd.
        /// </summary>
        /// <value>The hpd.</value>
        public virtual Hpd Hpd => TableList.HpdCpm;

        /// <summary>
        /// Gets the CPM.
        /// </summary>
        /// <value>The CPM.</value>
        public virtual Cpm Cpm => TableList.Cpm;

        #region Fields 
        /// <summary>
        /// The part cache
        /// </summary>
        protected MasterDataPartCache _partCache = new MasterDataPartCache();

        /// <summary>
        /// The validation dictionary
        /// </summary>
        protected Dictionary<CategoryType, ValidationBase> _validationDict;
        
        /// <summary>
        /// The properties
        /// </summary>
        protected DictionaryBidirectional<int, FLEX_PROPERTY> _propertyDict;
        /// <summary>
        /// The connection
        /// </summary>
        protected Connection _connection;
        /// <summary>
        /// The part variant schema
        /// </summary>
        protected List<TableColumnKey> _partVariantSchema;
        /// <summary>
        /// The options cache
        /// </summary>
        protected Dictionary<string, object> _optionsCache;

        /// <summary>
        /// The database row cache
        /// </summary>
        protected DbRowsCache _dbRowCache;
        #endregion
        /// <summary>
        /// The provider
        /// </summary>
        protected internal MasterDataProvider _provider;

        /// <summary>
        /// The mappings
        /// </summary>
        protected MappingInfoList _mappings;

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterDataProcessorBase"/> class.
        /// </summary>
        public MasterDataProcessorBase()
        {
            // Mappings come from the shared singleton, so every processor sees the same mapping
            // list.
            _mappings = MasterDataMappingList.Instance.Mappings;
        }
        /// <summary>
        /// Determines whether [is part in cache up to date] [the specified record].
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="partFromCache">The part from cache.</param>
        /// <returns><c>true</c> if [is part in cache up to date] [the specified record]; otherwise, <c>false</c>.</returns>
        internal bool IsPartInCacheUpToDate(SqlData record,out GenericPart partFromCache)
        {
            // Cleared before any early return so that callers always see null when the row carries
            // no GUID.
            partFromCache = null;
            object guid = record[Hpd.Part.Guid];
            if (guid is DBNull)
                return false;
            partFromCache = _partCache.GetPart((string)guid);
            if (partFromCache !=null)
            {
                var cachedPartInSync = CachedPartInSync(partFromCache, record);
                if (cachedPartInSync)
                    return true;
                // A cached part whose change date differs from the row is dropped here, so the
                // next lookup for this GUID misses the cache and the part is rebuilt.
                _partCache.RemovePart(partFromCache.GuidVer.GUID);
            }
            return false;
        }

        /// <summary>
        /// Clears the database row cache.
        /// </summary>
        public void ClearDbRowCache()
        {
            _dbRowCache = null;
        }
        /// <summary>
        /// Sets the database row cache.
        /// </summary>
        /// <param name="rowsData">The rows data.</param>
        public void SetDbRowCache(List<SqlData> rowsData)
        {
            if (_dbRowCache == null)
                _dbRowCache = new DbRowsCache();

            _dbRowCache.SetPreloadedRowsCache(rowsData);
        }

        /// <summary>
        /// Creates the database row cache.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public void CreateDbRowCache(IDbTransaction transaction)
        {
            if (_dbRowCache == null)
                _dbRowCache = new DbRowsCache();
            _dbRowCache.CreateDbRowCache(transaction);
        }

        /// <summary>
        /// Clears the part cache.
        /// </summary>
        public void ClearPartCache()
        {
            _partCache.Clear();
        }

        /// <summary>
        /// Create HpdPart
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="record"></param>
        /// <param name="guid"></param>
        internal int CreateHpdPart(IDbTransaction transaction, SqlData record, Guid guid, CategoryType type = CategoryType.NotAssigned)
        {
            LogMessage("MasterDataProcessor.CreatePart {0}".FormatMe(GuidUtils.GUIDtoString(guid)));

            // A new library part starts at version 1000000 with an empty family and BOM flag 1;
            // NotAssigned is stored as Part.
            var query = new Insert(Hpd.Part.TableName, new SqlData
            {
                {Hpd.Part.Guid, guid.ToString("N")},
                {Hpd.Part.Version, 1000000},
                {Hpd.Part.Category, (int)(type == CategoryType.NotAssigned ? CategoryType.Part : type) },
                {Hpd.Part.Family, string.Empty},
                {Hpd.Part.Bom, 1},
                {Hpd.Part.PropsVersion, 9003},
                {Hpd.Part.DataVersion, 9006},
                {Hpd.Part.LastCheckedModifiedDate, DateTime.Now },
            });
            // The row is inserted first so that the database assigns the ID read back on the same
            // transaction.
            query.Execute(transaction);

            // The ID is read on the same transaction as the insert; if no value comes back, the
            // method throws instead of returning a part that has no ID.
            var id = transaction.GetLastInsertedId();
            if (!id.HasValue)
                throw new Exception("Can't get ID of created part.");

            // The caller's record is filled with the same values as the insert, so it matches the
            // stored row without a second select.
            if (record != null)
            {
                record[Hpd.Part.Id] = id;
                record[Hpd.Part.Guid] = guid.ToString("N");
                record[Hpd.Part.Version] = 1000000;
                record[Hpd.Part.Category] = (int)(type == CategoryType.NotAssigned ? CategoryType.Part : type);
                record[Hpd.Part.Family] = string.Empty;
                record[Hpd.Part.Bom] = 1;
                record[Hpd.Part.PropsVersion] = 9003;
                record[Hpd.Part.DataVersion] = 9006;
            }
            return id.Value;
        }

        /// <summary>
        /// Adds the linked part.
        /// </summary>
        /// <param name="newLink">The new link.</param>
        /// <param name="allLinks">All links.</param>
        protected void AddLinkedPart(GUIDVerLinkEntry newLink, List<GUIDVerLinkEntry> allLinks)
        {
            // Matches an existing link on the first comparison flag only, so duplicates of a part
            // are merged rather than added twice.
            Func<GUIDVerLinkEntry, bool> predicate = link => { return link.EqualsSpecial(newLink, true, false, false, false); };
            AddLinkedGenericPart(newLink, allLinks, predicate);
        }

        /// <summary>
        /// Adds the linked accessory list.
        /// </summary>
        /// <param name="newLink">The new link.</param>
        /// <param name="allLinks">All links.</param>
        protected void AddLinkedAccessoryList(GUIDVerLinkEntry newLink, List<GUIDVerLinkEntry> allLinks)
        {
            // Unlike AddLinkedPart, the third comparison flag is also set, so accessory-list links
            // must agree on that extra criterion to be merged.
            Func<GUIDVerLinkEntry, bool> predicate = link => { return link.EqualsSpecial(newLink, true, false, true, false); };
            AddLinkedGenericPart(newLink, allLinks, predicate);
        }

        /// <summary>
        /// Adds the linked generic part.
        /// </summary>
        /// <param name="newLink">The new link.</param>
        /// <param name="allLinks">All links.</param>
        /// <param name="predicate">The predicate.</param>
        private void AddLinkedGenericPart(GUIDVerLinkEntry newLink, List<GUIDVerLinkEntry> allLinks,  Func<GUIDVerLinkEntry, bool> predicate)
        {
            var found = allLinks.FirstOrDefault(predicate);
            // Only countable links (unit -1) are merged by raising their count; a link with a
            // length unit is appended as a separate entry even when it matches.
            if (found != null && found.Unit == -1)
            {
                found.Count_Unit++;
                return;
            }
            allLinks.Add(newLink);
        }

        /// <summary>
        /// Gets the count unit.
        /// </summary>
        /// <param name="categoryType">Type of the category.</param>
        /// <returns>Tuple&lt;System.Double, System.Int32&gt;.</returns>
        protected Tuple<double, int> GetCountUnit(CategoryType categoryType)
        {
            double count = 1;
            int unit = -1;
            // Non-countable categories get a length of 1 in the default length unit; countable
            // ones keep count 1 with unit -1.
            if (LibEntityFactory.CreateInstance(categoryType).IsNotCountable())
            {
                var lengthProp = new Property(UNIT_CLASS.LENGTH, "Length", PROP_TYPE.NUM_VAL_UNIT, true);
                lengthProp.Parse("1");
                count = lengthProp.ValueHolder.NumVal;
                unit = lengthProp.ValueHolder.UNIT;
            }
            return new Tuple<double, int>(count, unit);
        }

        /// <summary>
        /// Cacheds the part in synchronize.
        /// </summary>
        /// <param name="cachedPart">The cached part.</param>
        /// <param name="row">The row.</param>
        /// <returns><c>true</c> if [is in sync] [the specified cached part]; otherwise, <c>false</c>.</returns>
        private bool CachedPartInSync(GenericPart cachedPart, SqlData row)
        {
            DateTime cachedPartLastModifiedDate = cachedPart.Properties[FLEX_PROPERTY.LAST_CHANGE_DATE].ValueHolder.DateTime;
            var lastChangeDate = row[Cpm.Part.LastChangeDate];
            // A missing change date in the database row counts as in sync, so such a cached part
            // is never invalidated by this check.
            if(lastChangeDate is DBNull || lastChangeDate==null)
            {
                return true;
            }
            // Exact DateTime equality; any difference, even in ticks, marks the cached part as
            // stale.
            return cachedPartLastModifiedDate == (DateTime)row[Cpm.Part.LastChangeDate];
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        protected static void LogMessage(string msg)
        {
            Log.WriteVerbose("CPM: {0}".FormatMe(msg));
        }
        /// <summary>
        /// Begins the transaction.
        /// </summary>
        /// <returns>IDbTransaction.</returns>
        protected IDbTransaction BeginTransaction()
        {
            // Serializable isolation keeps the read and write steps in one transaction consistent
            // with each other.
            return SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable, string.Empty);
        }
        /// <summary>
        /// Saves the links to database.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="part">The part.</param>
        /// <param name="hpdPartId">The HPD part identifier.</param>
        /// <param name="ignoreAlternate">if set to <c>true</c> [ignore alternate].</param>
        protected void SaveLinksToHpdTable(IDbTransaction transaction, GenericPart part, int hpdPartId, bool ignoreAlternate)
        {
            // Existing links are deleted before the part's links are reinserted, so the table ends
            // up holding exactly the part's current links.
            var deleteLinksQuery = new Delete(this.Hpd.Link.TableName)
            {
                Where = this.Hpd.Link.IdParent == hpdPartId
            };
            // With ignoreAlternate set, alternate links are neither deleted nor rewritten, so the
            // stored alternates survive.
            if (ignoreAlternate)
            {
                deleteLinksQuery.Where &= this.Hpd.Link.Type != LinkType.Alternate;
            }
            deleteLinksQuery.Execute(transaction);

            foreach (var link in part.Links.Where(link => !ignoreAlternate || link.Type != LinkType.Alternate))
            {
                var addLinkQuery = new Insert(this.Hpd.Link.TableName, new SqlData
                {
                    { this.Hpd.Link.IdParent, hpdPartId },
                    { this.Hpd.Link.PartName, link.PartName },
                    { this.Hpd.Link.Variant, link.Variant ?? string.Empty },
                    { this.Hpd.Link.Version, link.Version },
                    { this.Hpd.Link.Category, link.Category },
                    { this.Hpd.Link.Type, link.Type },
                    { this.Hpd.Link.Count, link.Count_Unit },
                    { this.Hpd.Link.Unit, link.Unit },
                    { this.Hpd.Link.Placement, link.Placement ?? string.Empty }
                });
                addLinkQuery.Execute(transaction);
            }
        }

        /// <summary>
        /// Synchronizes the part links with HPD links data.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="hpdPartId">The HPD part identifier.</param>
        /// <param name="partLinks">The part links.</param>
        /// <param name="hpdLinksData">The HPD links data.</param>
        /// <param name="category">The category.</param>
        protected void SynchronizePartLinksWithHpdLinksData
            (IDbTransaction transaction, int hpdPartId, List<GUIDVerLinkEntry> partLinks, List<SqlData> hpdLinksData, CategoryType category)
        {                    
            // When the caller passes no preloaded rows, the links are read from the database on
            // the given transaction.
            if (hpdLinksData == null)
            {
                hpdLinksData = MasterDataSqlHelper.SelectHpdLinks(this.Hpd.Link.IdParent == hpdPartId).GetRows(transaction);
            }
            var hpdLinks = hpdLinksData.Select((r) =>
            {
                var guid = r[this.Hpd.Part.Guid].SafeCastRef<string>() ?? string.Empty;
                var name = r[this.Hpd.Link.PartName].SafeCastRef<string>() ?? string.Empty;
                var variant = r[this.Hpd.Link.Variant].SafeCastRef<string>() ?? string.Empty;
                // Missing values default to version -1, count 0 and unit -1, which marks the link
                // as countable.
                var version = r[this.Hpd.Part.Version].SafeCastValue<int>() ?? -1;
                var linkCategory = r[this.Hpd.Link.Category].SafeCastValue<int>() ?? (int)LinkCategory.Is_it_Article;
                var linkType = r[this.Hpd.Link.Type].SafeCastValue<int>() ?? (int)LinkType.Normal;
                var linkCount = r[this.Hpd.Link.Count].SafeCastValue<double>() ?? 0;
                var linkUnit = r[this.Hpd.Link.Unit].SafeCastValue<int>() ?? -1;
                var placement = r[this.Hpd.Link.Placement].SafeCastRef<string>() ?? string.Empty;
                return new GUIDVerLinkEntry(guid, name, variant, version, (LinkCategory)linkCategory, (LinkType)linkType, linkCount, linkUnit, placement);
            }).ToList();

            foreach (var link in partLinks)
            {
                var foundHpdLink = hpdLinks.FirstOrDefault(hl =>
                {
                    // Document folders also apply the last comparison flag when matching, so they
                    // match more strictly than other categories.
                    if (category == CategoryType.DocumentFolder)
                    {
                        return hl.EqualsSpecial(link, true, false, false, true);
                    }
                    return hl.EqualsSpecial(link, true, false, false, false);
                });
                if (foundHpdLink != null)
                {
                    link.Type = foundHpdLink.Type;
                    // Each matched countable entry uses up one from the stored count; once the
                    // count reaches 1 the entry is removed, so repeated part links each consume
                    // one stored occurrence.
                    if (foundHpdLink.Unit == -1)
                    {
                        if (foundHpdLink.Count_Unit > 1)        //can't be less than 1. depends on the logic of accessorylist export. 
                        {
                            foundHpdLink.Count_Unit--;
                        }
                        else
                        {
                            hpdLinks.Remove(foundHpdLink);
                        }
                    }
                    // For a link with a unit, the stored unit and amount are copied onto the part
                    // link, and the stored entry is removed so it is not matched again.
                    if (foundHpdLink.Unit != -1)
                    {
                        hpdLinks.Remove(foundHpdLink);
                        link.Unit = foundHpdLink.Unit;
                        link.Count_Unit = foundHpdLink.Count_Unit;
                    }
                }
            }

            // Unmatched stored alternate links are appended so that a later save does not delete
            // them.
            partLinks.AddRange(hpdLinks.Where(link => ((Core.LibEntities.Enums.LinkType)link.Type) == LinkType.Alternate));           //add alternate links (FVG does not create links of this type but it is important to keep them from being deleted)
        }

        /// <summary>
        /// Indicates validation state of data defined in <see cref="MasterDataProcessorBase._validationDict"/>
        /// </summary>
        protected enum ValidState
        {
            Invalid = 0,
            Valid = 1,
            Unknown = 2
        }

    }
}
