/*
 * Builds an in-memory cache of CPM part data keyed by (CPM part id as string, variant id).
 * CreateDbRowCache reads the part rows and seven related tables inside the given transaction and
 * groups each related table by its key column. It then builds one DbRowCacheItem per part row from
 * the matching groups and drops the raw lists. SetPreloadedRowsCache lets a caller supply the part
 * rows in advance. It must be called before CreateDbRowCache, and the preload is used once because
 * that state is cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageCache
{
    public class DbRowsCache : Dictionary<Tuple<string, string>, DbRowCacheItem>
    {
        // Used when special select statements are used
        private List<SqlData> _rows;
        /// <summary>
        /// True when _rows came from SetPreloadedRowsCache, which makes ReadCpmDbRows skip the part
        /// select.
        /// </summary>
        private bool _rowsLoaded;

        private List<SqlData> _mappingInfoRecords;

        private List<SqlData> _funcTemplates;
        private List<SqlData> _properties;
        private List<SqlData> _freeProperties;
        private List<SqlData> _hpdLinks;
        private List<SqlData> _cpmLinks;
        private List<SqlData> _tags;

        public void CreateDbRowCache(IDbTransaction transaction)
        {
            ReadCpmDbRows(transaction);

            // Dictionary <CpmPartId, List<SqlData>>
            var mappingInfoDictionary = _mappingInfoRecords.GroupBy(item => item[TableList.HpdCpm.Mapping.CpmPartId]).ToDictionary();

            // Get all functional templates
            var funcTemplatesDict = _funcTemplates.GroupBy(prop => prop[TableList.Cpm.FunctionTemplate.Id], prop => prop).ToDictionary();

            // Get all properties
            var allProperties = _properties.GroupBy(item => item[TableList.HpdCpm.Propval.IdPart]).ToDictionary();

            // Get all free properties
            var allFreeProperties = _freeProperties.GroupBy(item => item[TableList.Cpm.FreeProperty.Id]).ToDictionary();

            // Get all HPD links
            var allHpdLinks = _hpdLinks.GroupBy(item => item[TableList.HpdCpm.Link.IdParent]).ToDictionary();

            // Get all CPM links
            var allCpmLinks = _cpmLinks.GroupBy(item => item[TableList.Cpm.AccessoryPosition.Id]).ToDictionary();

            // Get all tags
            var allTags = _tags.GroupBy(item => item[TableList.Cpm.Attribute.Id]).ToDictionary();

            // Mapping info and function templates are matched on both part and variant, and
            // properties on the HPD part id. Free properties, CPM links and tags are matched on
            // the CPM part id alone, so every variant of one part receives the same lists of those
            // three.
            foreach (var row in _rows)
            {
                var cpmPartId = (int)row[TableList.Cpm.Part.Id];
                var cpmVariantId = (string)row[TableList.Cpm.Variant.VariantId];
                // Any value that is not an int, such as a database null, becomes -1.
                var idPart = (row[TableList.HpdCpm.Part.Id] as int?) ?? -1;

                var dbRowItem = new DbRowCacheItem();

                if (mappingInfoDictionary.ContainsKey(cpmPartId))
                    dbRowItem.MappingInfoRecord.AddRange(mappingInfoDictionary[cpmPartId].Where(map => map[TableList.HpdCpm.Mapping.CpmVariantId].Equals(cpmVariantId)));

                if (funcTemplatesDict.ContainsKey(cpmPartId))
                    dbRowItem.FuncTemplates.AddRange(funcTemplatesDict[cpmPartId].Where(p => p[TableList.Cpm.FunctionTemplate.VariantId].Equals(cpmVariantId)));

                // Properties are skipped entirely for -1, unlike HPD links below.
                if (idPart != -1)
                    if (allProperties.ContainsKey(idPart))
                        dbRowItem.Properties.AddRange(allProperties[idPart]);

                if (allFreeProperties.ContainsKey(cpmPartId))
                    dbRowItem.FreeProperties.AddRange(allFreeProperties[cpmPartId]);

                // HPD links are looked up even for -1; this finds a group only if a link row actually
                // has -1 as its key.
                if (allHpdLinks.ContainsKey(idPart))
                    dbRowItem.HpdLinks.AddRange(allHpdLinks[idPart]);

                if (allCpmLinks.ContainsKey(cpmPartId))
                    dbRowItem.CpmLinks.AddRange(allCpmLinks[cpmPartId]);

                if (allTags.ContainsKey(cpmPartId))
                    dbRowItem.Tags.AddRange(allTags[cpmPartId]);

                // The part id is turned into a string for the key; Add ignores a repeated key, so
                // the first row for a part/variant pair wins.
                Add(cpmPartId.ToString(), cpmVariantId, dbRowItem);
            }

            // Clears the raw lists so only the grouped items stay in memory, and resets the
            // preload flag so the next build queries the parts again.
            FreeCpmDbRows();
        }

        public void SetPreloadedRowsCache(List<SqlData> rows)
        {
            _rows = rows;
            _rowsLoaded = true;
        }

        private void Add(string cpmPartId, string cpmVariantId, DbRowCacheItem dbRowItem)
        {
            var tmp = new Tuple<string, string>(cpmPartId, cpmVariantId);
            // A repeated key is skipped silently instead of reaching Dictionary.Add, which would
            // throw.
            if (ContainsKey(tmp))
                return;

            base.Add(tmp, dbRowItem);
        }

        private void ReadCpmDbRows(IDbTransaction transaction)
        {

            Select select;

            // The part select pulls all columns of the part, variant and HPD part tables into one
            // row set, which supplies the columns read per row in CreateDbRowCache.
            if (!_rowsLoaded)
            {
                select = MasterDataSqlHelper.SelectCpmPartsWithHpd();

                select.Columns = new[]
                {
                    TableList.Cpm.Part.AllColumns,
                    TableList.Cpm.Variant.AllColumns,
                    TableList.HpdCpm.Part.AllColumns
                };
                _rows = select.GetRows(transaction);
            }

            // Each related table is read in full rather than per part, and the rows are matched up
            // in memory afterwards.
            select = MasterDataSqlHelper.SelectMappingInfoRecords();
            _mappingInfoRecords = select.GetRows(transaction);

            select = MasterDataSqlHelper.SelectFunctionTemplates();
            _funcTemplates = select.GetRows(transaction);

            select = MasterDataSqlHelper.SelectProperties();
            _properties = select.GetRows(transaction);

            select = MasterDataSqlHelper.SelectGetFreeProperties();
            _freeProperties = select.GetRows(transaction);

            select = MasterDataSqlHelper.SelectHpdLinks();
            _hpdLinks = select.GetRows(transaction);

            select = MasterDataSqlHelper.SelectCpmLinks();
            _cpmLinks = select.GetRows(transaction);

            select = MasterDataSqlHelper.SelectGetTags();
            _tags = select.GetRows(transaction);
        }

        private void FreeCpmDbRows()
        {
            _rows = null;
            _rowsLoaded = false;
            _mappingInfoRecords = null;
            _funcTemplates = null;
            _properties = null;
            _freeProperties = null;
            _hpdLinks = null;
            _cpmLinks = null;
            _tags = null;
        }
    }
}
