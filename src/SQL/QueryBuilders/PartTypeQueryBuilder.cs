using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// PartTypeQueryBuilder
    /// </summary>
	/// <remarks>
	/// Used by QueryBuilderProvider. Takes clauses containing property FLEX_PROPERTY.Category_Type and converts them to SQL 'WHERE' clauses.
	/// </remarks>
    internal class PartTypeQueryBuilder : CategoryQueryBuilderBase
    {
        #region Properties

        /// <summary>
        /// Matches only Category_Type clauses and compares them with Hpd.Category.Type. The rest of
        /// the query comes from CategoryQueryBuilderBase.
        /// </summary>
        protected override FLEX_PROPERTY SystemProperty => FLEX_PROPERTY.Category_Type;

        protected override TableColumnKey ComparingColumn => Hpd.Category.Type;

        #endregion // Properties
    }
}
