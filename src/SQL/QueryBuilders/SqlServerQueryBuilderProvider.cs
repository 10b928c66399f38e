using System;
using System.Collections.Generic;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// SQLServerQueryBuilderProvider
    /// </summary>
	/// <description>
	/// Each PropDef registered in 'Builders' dictionary has its dedicated builder to convert Clause with the property to the 'SqlExpr'.
	/// </description>
    internal class SqlServerQueryBuilderProvider : Singleton<SqlServerQueryBuilderProvider>, IQueryBuilderProvider
    {
        #region Private Fields

        // NOTE: This dictionary is used for hardcoded prop defs only.
        // If PropDef is not found in this dictionary, it is checked against 'PropDef.Type' flags.
        private static readonly Dictionary<FLEX_PROPERTY, QueryBuilderBase> _builders = new Dictionary<FLEX_PROPERTY, QueryBuilderBase>
        {
            { FLEX_PROPERTY.PartName, new PartNameQueryBuilder() },
            { FLEX_PROPERTY.Category_Type, new PartTypeQueryBuilder() },
            { FLEX_PROPERTY.CategoryName, new CategoryQueryBuilder() },
            { FLEX_PROPERTY.PartVersion, new VersionQueryBuilder() },
            { FLEX_PROPERTY.PartGuid, new PartGuidQueryBuilder() },
            { FLEX_PROPERTY.Tag, new TagsQueryBuilder() },
            { FLEX_PROPERTY.Supplier, new SupplierQueryBuilder() },
            { FLEX_PROPERTY.Manufacturer, new ManufacturerQueryBuilder() },
            { FLEX_PROPERTY.MADE_OF, new MaterialPatternQueryBuilder() },
            { FLEX_PROPERTY.MADE_OF_LISTOF, new MaterialPatternQueryBuilder() },
        };

        #endregion // Private Fields


        #region IQueryBuilderProvider


        public QueryBuilderBase GetQueryBuilder(PropDef propDef, Core.LibEntities.CategoryType cattype = Core.LibEntities.CategoryType.Unknown)
        {
            // A negative FLEX_PROPERTY skips the dictionary lookup, so only non-negative hardcoded
            // values can reach _builders.
            FLEX_PROPERTY prop = PropDefArray.Instance.GetFlexProperty(propDef);
            // If hardcoded prop def, try to get builder from 'Builders'.
            if ((int)prop >= 0 && _builders.TryGetValue(prop, out var builder))
            {
                // Every call returns the same shared instance, so builders must not keep per-query
                // state. MADE_OF and MADE_OF_LISTOF have separate instances.
                return builder;
            }

            // The propdefs without specific builders are handled by GeneralPropertyQueryBuilder

            // Log property not handled
            RedPillMod.Assert(!propDef.Type.HasFlag(PROP_TYPE.PROP_TYPE_MULTI_VALUE),
                "alex.morgan"
                , $"Query for property '{propDef.Text}' (hash: {propDef.Name}) seems to be not implemented correctly.");

            // Used for every property without a dedicated builder. Multi-value properties fail the
            // assert first, but a builder is still returned.
            return new GeneralPropertyQueryBuilder();
        }


        #endregion IQueryBuilderProvider
    }
}
