/*
 * Gives derived query builders the SQL Server table list through Hpd, so keys such as
 * Hpd.Part.Version resolve against TableList.HpdSql.
 */
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// SqlServerQueryBuilderBase
    /// </summary>
    internal abstract class SqlServerQueryBuilderBase : QueryBuilderBase
    {
        #region Properties

        protected override Hpd Hpd => TableList.HpdSql;

        #endregion // Properties
    }
}
