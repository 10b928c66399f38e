/*
 * Converts clauses on FLEX_PROPERTY.Tag into a WHERE expression on the tag column of the part-tag
 * table. It also returns the join that links that table to the part table by part id. It derives
 * directly from QueryBuilderBase, so it supplies the SQL Server table list through its own Hpd
 * override. Accessory-list queries and clauses on other properties are declined, returning false
 * with null outputs.
 */
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// PartTagsQueryBuilder
    /// </summary>
    /// <remarks>
    /// Used by QueryBuilderProvider. Takes clauses containing property FLEX_PROPERTY.Tag and converts them to SQL 'WHERE' clauses.
    /// </remarks>
    internal class TagsQueryBuilder : QueryBuilderBase
    {
        #region Properties

        /// <summary>
        /// This is the same table list SqlServerQueryBuilderBase returns, so tag keys resolve like
        /// the other SQL Server builders.
        /// </summary>
        protected override Hpd Hpd => TableList.HpdSql;

        #endregion

        #region Protected Type Control Structure

        /// <summary>
        /// 'tblPoMA_Tags' is joined with 'tblPart' by mapping its 'idpart' member to 'Part.Id'.
        /// </summary>
        protected Join GetWhereJoin()
            => new Join(Hpd.PartTag.TableName, Hpd.Part.Id, Hpd.PartTag.IdPart);

        #endregion

        #region Public Methods

        public override bool IsPropdefImplemented(PropDef propDef)
            => propDef == FLEX_PROPERTY.Tag;

        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;

            if(type == QueryType.AccessoryList)
                return false;

            if ( !IsClauseForSystemProp( clause, FLEX_PROPERTY.Tag ) ) 
                return false;

            whereExpr = ClauseSqlExpresserFactory.ToSqlExpression( clause, Hpd.PartTag.Tag );
            // The join is needed because the tag column lives outside the part table, so the WHERE
            // piece alone would name an unjoined table.
            joinExpr = GetWhereJoin();

            return true;
        }

        #endregion // Public Methods

    }
}
