using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
	/// <summary>
	/// Base for builders whose compared column is reached by joining Hpd.PartName to Hpd.Part.
	/// Subclasses can chain further joins onto that join.
	/// </summary>
	internal abstract class PartNamesQueryBuilderBase : CommonQueryBuilderBase
	{
		#region Protected Type Control Structure

		/// <summary>
		/// 'tblPoMA_PartName' is joined with 'tblPart' by mapping its 'idpart' member to 'Part.Id'.
		/// </summary>
		protected override Join GetJoinExpression()
			=> new Join(Hpd.PartName.TableName, Hpd.PartName.IdPart, Hpd.Part.Id);

		#endregion
	}
}
