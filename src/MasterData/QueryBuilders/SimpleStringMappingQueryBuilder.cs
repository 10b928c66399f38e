/*
 * Builds SQL filters and category-tree values for a string property that maps straight onto one
 * source column, replacing NULL with an empty string. The where filter and the tree select columns
 * wrap the column in COALESCE, and tree values read back from a row fall back to an empty string
 * as well.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Queries;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    /// <summary>
    /// SimpleStringMappingQueryBuilder
    /// </summary>
    /// <seealso cref="QUADATO.Harness.StdProviders.MasterData.QueryBuilders.SimpleMappingQueryBuilder" />
    class SimpleStringMappingQueryBuilder: SimpleMappingQueryBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleStringMappingQueryBuilder"/> class.
        /// </summary>
        public SimpleStringMappingQueryBuilder(TableColumnKey source, FLEX_PROPERTY flexProperty) : base(source, flexProperty)
        {
        }

        protected override SqlExpr GetWhereExpression_Internal(Clause clause)
        {
            // COALESCE makes NULL cells compare as an empty string, so a clause testing for an
            // empty value also matches rows whose column is NULL.
            return clause.ToSqlExpression(SqlFunction.Coalesce(_source, ""));
        }

        protected override IEnumerable<SqlExpr> GetCategoryTreeSelectColumns()
        {
            yield return SqlFunction.Coalesce(_source, "");
        }

        /// <summary>
        /// Returns false for any property other than the one this builder was built for, leaving
        /// columns and join null.
        /// </summary>
        public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
        {
            // Both out parameters are assigned before the early return so callers always get
            // defined nulls on false.
            columns = null;
            joinExpr = null;
            if (propDef != _flexProperty)
                return false;

            // The raw column is selected here, not the coalesced one, so NULL reaches
            // CategoryTreeValue_Internal and is handled there.
            columns = new object[] { _source };
            return true;
        }

        /// <summary>
        /// Value_Internals the specified SQL data.
        /// </summary>
        /// <param name="propDef">The property definition.</param>
        /// <param name="row">The sql row.</param>
        /// <returns>The property holding the string value of the row.</returns>
        protected override Property CategoryTreeValue_Internal(PropDef propDef, SqlData row)
        {
            // When the cell does not yield a string, the value becomes string.Empty, which matches
            // the empty string the COALESCE produces in the filters.
            return new Property(propDef)
            {
                ValueHolder =
                {
                    StrVal = row[_source].SafeCastRef<string>() ?? string.Empty
                }
            };
        }
    }
}
