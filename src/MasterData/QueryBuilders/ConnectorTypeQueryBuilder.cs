using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    /// <summary>
    /// ConnectorTypeQueryBuilder
    /// </summary>
    /// <seealso cref="QUADATO.Harness.StdProviders.MasterData.QueryBuilders.GeneralPropertyQueryBuilder" />
    class ConnectorTypeQueryBuilder : GeneralPropertyQueryBuilder
    {
        /// <summary>
        /// Determines whether the specified property definition is implemented.
        /// </summary>
        /// <param name="propDef">The property definition.</param>
        /// <returns><c>true</c> if the property is the connector type; otherwise, <c>false</c>.</returns>
        public override bool IsPropdefImplemented(PropDef propDef)
        {
            // Only the connector type property is served by this builder.
            return propDef == FLEX_PROPERTY.CONNECTOR_TYPE;
        }

        protected override bool GetClauseExpression(Clause clause, ref SqlExpr whereExpr)
        {
            if (!IsClauseForSystemProp(clause, FLEX_PROPERTY.CONNECTOR_TYPE))
                return false;
            // A missing NumVal1 counts as 10, so rows without a stored connector type are compared
            // as if they had 10.
            whereExpr = whereExpr & clause.ToSqlExpression(SqlFunction.Coalesce(GetAliasedColumnId(Hpd.Propval.NumVal1,
                FLEX_PROPERTY.CONNECTOR_TYPE), 10));
            return true;
        }
    }
}
