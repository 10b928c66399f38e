using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// SupplierQueryBuilder
    /// </summary>
    /// <remarks>
    /// Used by QueryBuilderProvider. Takes clauses containing property FLEX_PROPERTY.Supplier and converts them to SQL 'WHERE' clauses.
    /// </remarks>
    internal class SupplierQueryBuilder : PartNamesQueryBuilderBase
    {
        #region Protected Type Control Structure


        protected override FLEX_PROPERTY SystemProperty => FLEX_PROPERTY.Supplier;

        /// <summary>
        /// Supplier is compared against the manufacturer name, so the join has to reach
        /// Hpd.Manufacturer.
        /// </summary>
        protected override TableColumnKey ComparingColumn => Hpd.Manufacturer.Name;

		/// <summary>
		/// Extends the PartName join with Manufacturer on PartName.IdMan = Manufacturer.Id. The
		/// PartName join must come first because IdMan is one of its columns.
		/// </summary>
		protected override Join GetJoinExpression()


			=> base.GetJoinExpression().JoinTo(Hpd.Manufacturer.TableName, Hpd.PartName.IdMan, Hpd.Manufacturer.Id);

		#endregion
	}
}
