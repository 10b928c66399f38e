using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// Query builder for values stored in the library's propval table: the part's propval row is
    /// joined with its property row, which must match the clause's property definition.
    /// </summary>
    internal class GeneralPropertyQueryBuilder : GeneralPropertyQueryBuilderBase
    {
        protected override Hpd Hpd => TableList.HpdSql;

        protected override Join GetWhereJoin(PropDef propdef)
            => new Join(Hpd.Propval.TableName, Hpd.Propval.IdPart, Hpd.Part.Id)
                .JoinTo(Hpd.Property.TableName, Hpd.Property.Id, Hpd.Propval.IdProp);

        /// <summary>
        /// A comparison with no SQL form leaves the clause to the caller instead of dropping it.
        /// </summary>
        protected override bool GetClauseExpression(Clause clause, ref SqlExpr whereExpr)
        {
            var propertyExpr = whereExpr;
            return base.GetClauseExpression(clause, ref whereExpr) && !ReferenceEquals(whereExpr, propertyExpr);
        }
    }

    /// <summary>
    /// Takes MADE_OF and MADE_OF_LISTOF clauses: the propval string holds the material's or
    /// pattern's uname, and the clause is compared with that material's or pattern's name.
    /// </summary>
    internal class MaterialPatternQueryBuilder : GeneralPropertyQueryBuilder
    {
        public override bool IsPropdefImplemented(PropDef propDef)
            => propDef == FLEX_PROPERTY.MADE_OF || propDef == FLEX_PROPERTY.MADE_OF_LISTOF;

        protected override Join GetWhereJoin(PropDef propdef)
            => base.GetWhereJoin(propdef)
                .JoinTo(Hpd.Material.TableName, Hpd.Material.Guid, Hpd.Propval.StrVal, JoinType.Left)
                .JoinTo(Hpd.Pattern.TableName, Hpd.Pattern.Guid, Hpd.Propval.StrVal, JoinType.Left);

        protected override bool GetClauseExpression(Clause clause, ref SqlExpr whereExpr)
        {
            var byName = ClauseSqlExpresserFactory.ToSqlExpression(clause, Hpd.Material.Name)
                         | ClauseSqlExpresserFactory.ToSqlExpression(clause, Hpd.Pattern.Name);
            if ((object)byName == null)
                return false;

            whereExpr &= byName;
            return true;
        }
    }
}
