using System.Collections.Generic;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Queries;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    /// <summary>
    /// FreePropertyQueryBuilder builds queries for free properties
    /// </summary>
    class FreePropertyQueryBuilder : MultistringQueryBuilder
    {
        /// <summary>
        /// Column alias for the free property value.
        /// </summary>
        private const string ValueColID = "FreeProp";

        /// <summary>
        /// Initializes a new instance of the <see cref="FreePropertyQueryBuilder" /> class.
        /// </summary>
        /// <param name="lang">The language.</param>
        public FreePropertyQueryBuilder(Language lang) : base(
            QueryMappingBuilder.Cpm.FreeProperty.Value, (FLEX_PROPERTY)(-1), lang)
        {
        }

        /// <summary>
        /// Determines whether if the given property is implemented by this query builder
        /// </summary>
        /// <param name="propDef">Property definition</param>
        /// <returns>
        ///   <c>true</c> if the given property is implemented by this query builder; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsPropdefImplemented(PropDef propDef) => propDef.IsUserDefined && propDef.IsEmptyType;

        /// <summary>
        /// Gets the where expression.
        /// </summary>
        /// <param name="clause">The clause contract.</param>
        /// <param name="type">The type.</param>
        /// <param name="whereExpr">The where expr.</param>
        /// <param name="joinExpr">The join expr.</param>
        /// <returns><c>true</c> if an expression was built; otherwise, <c>false</c>.</returns>
        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr,
            out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;
            // Accessory list queries never filter on free properties.
            if (type == QueryType.AccessoryList)
                return false;

            // Only user-defined properties with an empty type are free properties.
            if (!clause.Property.IsUserDefined || !clause.Property.IsEmptyType)
                return false;

            joinExpr = GetJoinExpr();
            // Rows must match the property name in the description and the clause on the
            // language-specific value, joined on the part id.
            whereExpr = QueryMappingBuilder.Cpm.FreeProperty.Description ==
               clause.Property.PropDef.Name &
              clause.ToSqlExpression(ExtractLanguageExpression());

            return true;
        }

        /// <summary>
        /// Free properties take no part in the category tree: false with null columns and join.
        /// </summary>
        public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
        {
            joinExpr = null;
            columns = null;
            return false;
        }

        public override Property GetCategoryTreeValue(PropDef propDef, SqlData row)
        {
            return null;
        }

        /// <summary>
        /// Gets the join expr.
        /// </summary>
        /// <returns>The join to the free property table.</returns>
        private static Join GetJoinExpr() => new Join(QueryMappingBuilder.Cpm.FreeProperty.TableName,
            QueryMappingBuilder.Cpm.Part.Id,
            QueryMappingBuilder.Cpm.FreeProperty.Id);
    }
}
