/*
 * Turns a filter clause on FLEX_PROPERTY.PartGuid into a SQL WHERE expression on the Guid column
 * of the part table, using the SQL Server table list inherited from SqlServerQueryBuilderBase.
 * GetWhereExpression returns false, with both outputs null, for accessory-list queries or clauses
 * on any other property. On success it sets no join, since the column is in the part table itself.
 */
using System;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// PartGuidQueryBuilder
    /// </summary>
    /// <remarks>
    /// Used by QueryBuilderProvider. Takes clauses containing property FLEX_PROPERTY.PartGuid and converts them to SQL 'WHERE' clause.
    /// </remarks>
    internal class PartGuidQueryBuilder : SqlServerQueryBuilderBase
    {
        #region Public Methods

        public override bool IsPropdefImplemented(PropDef propDef)
            => propDef == FLEX_PROPERTY.PartGuid;

        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;

            // Declining accessory lists matters: ExpressionDecomposer abandons the whole split
            // when a clause is not converted for that query type.
            if(type == QueryType.AccessoryList)
                return false;

            if ( !IsClauseForSystemProp( clause, FLEX_PROPERTY.PartGuid ) ) 
                return false;

            whereExpr = ClauseSqlExpresserFactory.ToSqlExpression( clause, Hpd.Part.Guid );

            return true;
        }

        #endregion // Public Methods

    }
}
