/*
 * Converts clauses on FLEX_PROPERTY.PartVersion into a WHERE expression on the Version column of
 * the part table. GetWhereExpression returns false for accessory-list queries or for clauses on
 * another property. On success it sets only the WHERE expression and leaves the join null, since
 * no second table is involved.
 */
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// PartVersionQueryBuilder
    /// </summary>
	/// <remarks>
	/// Used by QueryBuilderProvider. Takes clauses containing property FLEX_PROPERTY.PartVersion and converts them to SQL 'WHERE' clauses.
	/// </remarks>
    internal class VersionQueryBuilder : SqlServerQueryBuilderBase
    {
        #region Public Methods

        public override bool IsPropdefImplemented(PropDef propDef)
            => propDef == FLEX_PROPERTY.PartVersion;

        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            // Both outputs are cleared first, so every false return leaves them null for the
            // caller.
            whereExpr = null;
            joinExpr = null;

            if(type == QueryType.AccessoryList)
                return false;

            if ( !IsClauseForSystemProp( clause, FLEX_PROPERTY.PartVersion ) )
                return false;

            whereExpr = ClauseSqlExpresserFactory.ToSqlExpression(clause, Hpd.Part.Version);

            return true;
        }

        #endregion // Public Methods
    }
}
