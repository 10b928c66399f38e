using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// PartNameQueryBuilder
    /// </summary>
    /// <remarks>
    /// Used by QueryBuilderProvider. Takes clauses containing property FLEX_PROPERTY.PartName and converts them to SQL 'WHERE' clauses.
    /// </remarks>
    internal class PartNameQueryBuilder : PartNamesQueryBuilderBase
    {
        #region Protected Type Control Structure

        /// <summary>
        /// Only PartName clauses are taken. They are compared with Hpd.PartName.Name, which is
        /// reached through the PartName join from the base class.
        /// </summary>
        protected override FLEX_PROPERTY SystemProperty => FLEX_PROPERTY.PartName;

        protected override TableColumnKey ComparingColumn => Hpd.PartName.Name;

        #endregion
    }
}
