/*
 * Finds the query builder that handles a given property for a category type. The constructor adds
 * a connector mapping for CategoryType.Part to the master-data mappings. GetQueryBuilder then
 * searches the builders created from the rows of every mapping of the requested category.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    [Singleton]
    [Provides(typeof(IQueryBuilderProvider), "", "")]
    internal class QueryBuilderProvider : Singleton<QueryBuilderProvider>, IQueryBuilderProvider
    {
        private readonly MappingInfoList _mapping;
        public QueryBuilderProvider()
        {
            _mapping = MasterDataMappingList.Instance.Mappings;

            // Add Common Mapping for Connector with Builderconfig
            _mapping.Add(new MappingInfo(new MasterDataPartType(ProductTopGroups.Kabels,
                                                                ProductGroups.WireCircuit,
                                                                ProductSubGroups.Connection, PlatformPartType.Connector),
                                         CategoryType.Part,
                                         new CommonMapping()));
        }

        public QueryBuilderBase GetQueryBuilder(PropDef propDef, CategoryType cattype = CategoryType.Part)
        {
            // PartType is answered by a fixed builder, whatever the mappings contain.
            if (propDef == SystemPropertiesIds.PartType)
                return new PartTypeQueryBuilder();
            // The first builder in mapping-row order that reports the property wins, and the
            // result is null if none does.
            return GetQMRows(cattype)
                .Distinct()
                .FirstOrDefault(qmr => qmr.IsPropdefImplemented(propDef));
        }

        private IEnumerable<QueryBuilderBase> GetQMRows(CategoryType catType)
        {
            // Rows of type LastModifiedDateMappingRow are excluded, so no builder is created for
            // them.
            return Singleton<QueryBuilderFactory>.Instance.GetQueryMappings(
                    _mapping
                        .GetByCategoryType(catType)
                        .Select(mi => mi.Mapping)
                        .SelectMany(m => m.MappingRows)
                        .WhereNot(m => m is LastModifiedDateMappingRow));
        }
    }
}
