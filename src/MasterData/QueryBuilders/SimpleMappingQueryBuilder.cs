/*
 * Base for builders that map one system property onto one source column. It holds the column and
 * the property and answers the shared checks: which property it handles and whether accessory-list
 * queries may filter on it. It delegates to three abstract methods for the filter expression, the
 * category-tree columns and reading a value back. GetAlias gives subclasses column aliases that
 * include the source column and the property, so several such builders can select into one row.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    internal abstract class SimpleMappingQueryBuilder : QueryMappingBuilder
    {
        protected readonly TableColumnKey _source;
        protected readonly FLEX_PROPERTY _flexProperty;
        

        protected abstract SqlExpr GetWhereExpression_Internal(Clause clause);
        protected abstract IEnumerable<SqlExpr> GetCategoryTreeSelectColumns();
        protected abstract Property CategoryTreeValue_Internal(PropDef propDef, SqlData row);

        /// <summary>
        /// Property IDs, as enum names, that accessory-list queries may filter on; a clause on any
        /// other property gets no expression for that query type.
        /// </summary>
        private static string[] _allowedPropertiesForAccessoryLists = new[]
            {
                FLEX_PROPERTY.PART.ToString(),
                FLEX_PROPERTY.PROPERTY_PART_NAME.ToString(),
                FLEX_PROPERTY.PROPERTY_MANUFACTURER_TYPE_DESCRIPTION.ToString(),
                FLEX_PROPERTY.PROPERTY_ARTICLE_NUMBER.ToString(),
                FLEX_PROPERTY.PROPERTY_BUNDLE_LENGTH.ToString(),
            };

        protected SimpleMappingQueryBuilder(TableColumnKey source, FLEX_PROPERTY flexProperty)
        {
            _source = source;
            _flexProperty = flexProperty;
        }

        public override bool IsPropdefImplemented(PropDef propDef)
        {
            return propDef == _flexProperty;
        }

        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;

            // The clause's property ID is checked against the allowed names only for accessory
            // lists; other query types skip the check.
            if (type == QueryType.AccessoryList && !_allowedPropertiesForAccessoryLists.Contains(clause.Property.PropDef.ID))
            {
                return false;
            }

            if (!IsClauseForSystemProp(clause, _flexProperty))
            {
                return false;
            }

            whereExpr = GetWhereExpression_Internal(clause);

            return true;
        }

        /// <summary>
        /// Only the mapped property gets columns, and joinExpr is left null in every case.
        /// </summary>
        public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
        {
            columns = null;
            joinExpr = null;

            if (propDef != _flexProperty)
            {
                return false;
            }

            columns = GetCategoryTreeSelectColumns();

            return true;
        }

        public override Property GetCategoryTreeValue(PropDef propDef, SqlData row)
        {
            if (propDef != _flexProperty)
            {
                return null;
            }

            return CategoryTreeValue_Internal(propDef,row);
        }

        /// <summary>
        /// Example: key TrimmedString, source column NAME and property PART give
        /// TrimmedString_NAME_PART.
        /// </summary>
        protected string GetAlias(string userColumnId)
        {
            return StringExtension.FormatMe("{0}_{1}_{2}", userColumnId, _source.Column, _flexProperty.ToString()); 
        }
    }
}
