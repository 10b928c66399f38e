using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System.Collections.Generic;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
	internal class UserQueryBuilder : SimpleMappingQueryBuilder
	{
		private const string UserColumnID = "extractedUserName";

		private Mapping.DataKeys.TableColumnKey _sourceCombined;

		public UserQueryBuilder(Mapping.DataKeys.TableColumnKey sourceCombined, Mapping.DataKeys.TableColumnKey sourceSingle, FLEX_PROPERTY flexProperty)
			: base(sourceSingle, flexProperty)
		{
			_sourceCombined = sourceCombined;
		}

		protected override SqlExpr GetWhereExpression_Internal(Clause clause)
		{
			return ClauseSqlExpresserFactory.ToSqlExpression(clause, GetUserExpression());
		}

		protected override IEnumerable<SqlExpr> GetCategoryTreeSelectColumns()
		{
			// The alias built from UserColumnID must match the one read back in
			// CategoryTreeValue_Internal, or the row lookup finds no value.
			yield return GetUserExpression().As(GetAlias(UserColumnID));
		}

		protected override Property CategoryTreeValue_Internal(PropDef propDef, SqlData row)
		{
			return new Property(propDef)
			{
				ValueHolder = 
				{
					StrVal = ((string)row[(string)null, GetAlias(UserColumnID)] ?? string.Empty)
				}
			};
		}

		private SqlExpr GetUserExpression()
		{
			// When the single-user column is null, the user name is taken from the combined
			// column; otherwise the single column is used as is.
			return new CaseNull(_source, ParseUserFromCombined(), _source);
		}

		private SqlExpr ParseUserFromCombined()
		{
			// Takes the text before the first '/' in the combined column and trims it. For "smith
			// / 2020", the '/' is at 7, so 6 characters are kept, giving "smith". With no '/'
			// (CHARINDEX 0) no character is kept, as the mapping row then takes no user.
			var slashIndexExpr = SqlFunction.CharIndex(_sourceCombined, '/');
			var countExpr = new Case(slashIndexExpr).When(SqlExpr.Value(0), SqlExpr.Value(1)).Else(slashIndexExpr);
			return SqlFunction.Trim(SqlFunction.SubString(_sourceCombined, SqlExpr.Value(1), SqlExpr.Substract(countExpr, SqlExpr.Value(1))));
		}
	}
}
