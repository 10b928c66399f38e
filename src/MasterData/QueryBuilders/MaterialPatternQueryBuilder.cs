/*
 * Resolves RELATED_ART_ID and MANUFACTURER_ARTNO, whose stored string value is matched against a
 * part GUID, to the name of the referenced part. It extends the inherited property-value join with
 * the part table and the part-name table. Each of these tables is aliased with a name prefixed by
 * the property name. Clauses are then tested against that part name instead of the stored string.
 */
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    internal class MaterialPatternQueryBuilder : GeneralPropertyQueryBuilder
    {
        public override bool IsPropdefImplemented(PropDef propDef)
        {
            return propDef == FLEX_PROPERTY.RELATED_ART_ID ||
                   propDef == FLEX_PROPERTY.MANUFACTURER_ARTNO;
        }

        protected override Join GetWhereJoin(PropDef propdef)
        {
            var HpdPropvaljoin = base.GetWhereJoin(propdef);
            // The referenced part is found by comparing its Guid with the subselect's string
            // column, so the stored value has to be the Guid as text.
            var cpmPart = new Join(Hpd.Part.TableName,
                                   GetAliasedColumnId(Hpd.Propval.StrVal, propdef) ==
                                   GetTableColumnKeyAliased(Hpd.Part, Hpd.Part.Guid, propdef))
                {
                    As = GetTableFullAlias(propdef, Hpd.Part)
                };
            // The part-name table is joined through the aliased part id, so it follows the part
            // join in the chain.
            var cpmPartName = new Join(Hpd.PartName.TableName,
                                       GetTableColumnKeyAliased(Hpd.Part, Hpd.Part.Id, propdef),
                                       GetTableColumnKeyAliased(Hpd.PartName, Hpd.PartName.IdPart, propdef))
                {
                    As = GetTableFullAlias(propdef, Hpd.PartName)
                };

            return HpdPropvaljoin.JoinTo(cpmPart).JoinTo(cpmPartName);
        }

        protected override bool GetClauseExpression(Clause clause, ref SqlExpr whereExpr)
        {
            // ANDs onto any condition already in whereExpr a test of the clause against the
            // referenced part's name.
            whereExpr &= ClauseSqlExpresserFactory.ToSqlExpression(clause,
                                                      GetTableColumnKeyAliased(Hpd.PartName, Hpd.PartName.Name,
                                                                               clause.Property.PropDef));
            return true;
        }

        /// <summary>
        /// Returns columnKey with full table alias, that was used in GetWhereJoin
        /// </summary>
        private TableColumnKey GetTableColumnKeyAliased(Table table, TableColumnKey column, PropDef propDef)
        {
            // This must produce the same alias as GetWhereJoin; if either side changes alone, the
            // column references no longer point at the joined tables.
            return new TableColumnKey(GetTableFullAlias(propDef, table), column.Column);
        }

    }
}
