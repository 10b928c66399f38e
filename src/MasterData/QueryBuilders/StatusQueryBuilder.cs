/*
 * Handles only the MDM mapping status. It filters through an expression that supplies a status
 * when a part has none stored, and it inherits the property-value join and the category-tree
 * reading.
 */
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    internal class StatusQueryBuilder : GeneralPropertyQueryBuilder
    {
        public StatusQueryBuilder()
        {
        }

        private Constants.Cpm Cpm => Constants.TableList.Cpm;

        public override bool IsPropdefImplemented(PropDef propDef)
        {
            return propDef == FLEX_PROPERTY.MDM_MAPPING_STATUS;
        }

        protected override SqlExpr GetWhereExpressionNumval(Clause clause)
        {
            return ClauseSqlExpresserFactory.ToSqlExpression(clause, GetValueExpression());
        }

        /// <summary>
        /// Uses the stored status from the property subselect. If there is none, a discontinued
        /// part reads as 6 and any other part as the library status default from GetDefaultValue.
        /// </summary>
        private SqlExpr GetValueExpression()
        {
            var propdef = FLEX_PROPERTY.MDM_MAPPING_STATUS;
            ValueHolder defaultVal = GetDefaultValue(propdef);

            // coalesce(status, case when discontinued then 6 else default END)
            return SqlFunction.Coalesce(GetAliasedColumnId(Hpd.Propval.NumVal1, propdef), new Case(Cpm.Part.Discontinued)
                .When(SqlExpr.Value(true), SqlExpr.Value(6))
                .Else(SqlExpr.Value(defaultVal.NumVal))
                );
        }
    }
}
