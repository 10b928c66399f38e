/*
 * Builds SQL fragments that read a part's generic property values from the Hpd property-value
 * table, one left-joined subselect per property. GetWhereJoin creates that subselect under an
 * alias equal to the property's name. GetPropvalColumn then addresses the subselect's columns
 * through that alias and wraps them in COALESCE with the property's default from GetDefaultValue.
 * The category-tree columns are selected and read back from a result row under the same aliases,
 * so GetCategoryTreeSelectStatement and GetCategoryTreeValue must stay in step. Subclasses narrow
 * the handled properties and reuse the join and column helpers.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    public class GeneralPropertyQueryBuilder : GeneralPropertyQueryBuilderBase, ICategoryTreeBuilder
    {
        /// <summary>
        /// Table and column keys used below are taken from this schema.
        /// </summary>
        protected override Hpd Hpd => TableList.HpdCpm;

        /// <summary>
        /// Accepts a property only if the base check passes, the property is not user-defined and
        /// it is none of the listed system properties. MDM_MAPPING_STATUS is on the list;
        /// StatusQueryBuilder and MaterialPatternQueryBuilder replace this check entirely.
        /// </summary>
        public override bool IsPropdefImplemented(PropDef propDef)
        {
            if (!base.IsPropdefImplemented(propDef))
            {
                return false;
            }

            if (propDef.IsUserDefined)
            {
                return false;
            }

            return propDef != FLEX_PROPERTY.NONE
                   && propDef != FLEX_PROPERTY.CONTENT_MEDIA
                   && propDef != FLEX_PROPERTY.UUID
                   && propDef != FLEX_PROPERTY.AFFECTED_DOCUMENTS
                   && propDef != FLEX_PROPERTY.MANUFACTURER_TYPE_DESCRIPTION
                   && propDef != FLEX_PROPERTY.IMAGE_FILE
                   && propDef != FLEX_PROPERTY.VOLUME
                   && propDef != FLEX_PROPERTY.CURVELESS_LENGTH
                   && propDef != FLEX_PROPERTY.CHILDREN
                   && propDef != FLEX_PROPERTY.QUANTITY_UNIT
                   && propDef != FLEX_PROPERTY.REQUIRED_COMPONENTS
                   && propDef != FLEX_PROPERTY.COMPONENT_TEXT
                   && propDef != FLEX_PROPERTY.COMPONENT_NUMBER
                   && propDef != FLEX_PROPERTY.COMPONENT_IDS
                   && propDef != FLEX_PROPERTY.ENG_C_TYPE_NUMMERIC
                   && propDef != FLEX_PROPERTY.DATA_OF_CREATION
                   && propDef != FLEX_PROPERTY.WHOLE_SALE_PRICE_TYPE_UNIT
                   && propDef != FLEX_PROPERTY.PART
                   && propDef != FLEX_PROPERTY.PROPERTY_PART_NAME
                   && propDef != FLEX_PROPERTY.PROPERTY_MANUFACTURER_TYPE_DESCRIPTION
                   && propDef != FLEX_PROPERTY.PROPERTY_ARTICLE_NUMBER
                   && propDef != FLEX_PROPERTY.MDM_MAPPING_STATUS
                   && propDef != FLEX_PROPERTY.PROPERTY_BUNDLE_LENGTH
                   && propDef != FLEX_PROPERTY.WHOLE_SALE_PRICE_TYPE
                   && propDef != FLEX_PROPERTY.WHOLE_SALE_PRICE_UNIT;
        }

        protected override Join GetWhereJoin(PropDef propdef)
        {
            // A left join keeps parts that have no stored value for the property in the result,
            // with NULL columns; the COALESCE defaults in GetPropvalColumn then fill those
            // columns.
            var joinSubSelect = new JoinSelect(GetTableAlias(propdef))
                {
                    Type = JoinType.Left
                };
            // The subselect picks the value rows of this one property: property-value rows are
            // joined to their property definition and filtered by the property's own SQL
            // condition.
            var subSelect = new Select
                {
                    From = Hpd.Propval.TableName,
                    Columns = new SqlExpr[]
                    {
                        Hpd.Propval.IdPart,
                        Hpd.Propval.NumVal0,
                        Hpd.Propval.NumVal1,
                        Hpd.Propval.StrVal,
                        Hpd.Propval.Unit,
                        Hpd.Propval.VarType
                    },
                    Join = new Join(Hpd.Property.TableName, Hpd.Property.Id, Hpd.Propval.IdProp),
                    Where = propdef.ToSqlExpression(Hpd)
                };

            joinSubSelect.Select(subSelect);
            // Links each value row to its part by part id, using the alias that the subselect
            // gives its IdPart column.
            joinSubSelect.On(Hpd.Part.Id == new SqlExprIdentifier(joinSubSelect.GetColAlias(Hpd.Propval.IdPart)));

            // The subselect is chained after the mapping-part join, so the part table named in the
            // ON condition is present in the query.
            return QueryMappingBuilder.GetJoin_HpdMappingPart(Hpd).JoinTo(joinSubSelect);
        }

        protected override SqlExpr GetPropertyExpression(PropDef propDef)
        {
            return null;
        }

        /// <summary>
        /// Compares the clause against the string column, wrapped in the property's default where
        /// it has one.
        /// </summary>
        protected override SqlExpr GetWhereExpressionStrval(Clause clause)
        {
            PropDef propDef = clause.Property.PropDef;

            ValueHolder defVal = GetDefaultValue(propDef);
            var col = GetPropvalColumn(Hpd.Propval.StrVal, propDef, defVal);

            return ClauseSqlExpresserFactory.ToSqlExpression(clause, col);
        }

        /// <summary>
        /// Numeric clauses compare against NumVal1; NumVal0 is not used for filtering.
        /// </summary>
        protected override SqlExpr GetWhereExpressionNumval(Clause clause)
        {
            PropDef propDef = clause.Property.PropDef;

            ValueHolder defVal = GetDefaultValue(propDef);
            var col = GetPropvalColumn(Hpd.Propval.NumVal1, propDef, defVal);

            return ClauseSqlExpresserFactory.ToSqlExpression(clause, col);
        }

        /// <summary>
        /// Unlike IsPropdefImplemented, this checks only the base rule, so user-defined properties
        /// and the listed excluded ones still get a join and columns here. Each value column is
        /// selected under an alias built from the property's table alias, and GetCategoryTreeValue
        /// reads the columns back by those names.
        /// </summary>
        public virtual bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns,
                                                           out Join joinExpr)
        {
            columns = null;
            joinExpr = null;

            if (!base.IsPropdefImplemented(propDef))
            {
                return false;
            }

            joinExpr = GetWhereJoin(propDef);
            ValueHolder defVal = GetDefaultValue(propDef);
            string tableAlias = GetTableAlias(propDef);

            columns = new[]
            {
                GetPropvalColumn(Hpd.Propval.NumVal0, propDef, defVal).As(Join.GetColAlias(tableAlias, Hpd.Propval.NumVal0)),
                GetPropvalColumn(Hpd.Propval.NumVal1, propDef, defVal).As(Join.GetColAlias(tableAlias, Hpd.Propval.NumVal1)),
                GetPropvalColumn(Hpd.Propval.StrVal, propDef, defVal).As(Join.GetColAlias(tableAlias, Hpd.Propval.StrVal)),
                GetPropvalColumn(Hpd.Propval.Unit, propDef, defVal).As(Join.GetColAlias(tableAlias, Hpd.Propval.Unit)),
                GetPropvalColumn(Hpd.Propval.VarType, propDef, defVal).As(Join.GetColAlias(tableAlias, Hpd.Propval.VarType))
            };
            return true;
        }

        /// <summary>
        /// The property name becomes the alias of its subselect, so each property gets its own
        /// joined subselect and its own column aliases.
        /// </summary>
        internal static string GetTableAlias(PropDef propDef)
        {
            return propDef.Name;
        }

        /// <summary>
        /// Reads the five columns under the aliases set by GetCategoryTreeSelectStatement. A row
        /// from a query built some other way does not carry these aliases.
        /// </summary>
        public virtual Property GetCategoryTreeValue(PropDef propDef, SqlData row)
        {
            if (!base.IsPropdefImplemented(propDef))
            {
                return null;
            }
            string tableAlias = GetTableAlias(propDef);

            // The Coalesce defaults from GetPropvalColumn fill some columns, but properties with
            // no default can yield NULL here; such values are read as the type's default.
            var prop = new Property(propDef)
            {
                    ValueHolder =
                        new ValueHolder(row[null, Join.GetColAlias(tableAlias, Hpd.Propval.NumVal1)] as double? ?? default(double),
                                        row[null, Join.GetColAlias(tableAlias, Hpd.Propval.NumVal0)] as double? ?? default(double),
                                        row[null, Join.GetColAlias(tableAlias, Hpd.Propval.StrVal)] as string,
                                        row[null, Join.GetColAlias(tableAlias, Hpd.Propval.Unit)] as int? ?? default(int),
                                        row[null, Join.GetColAlias(tableAlias, Hpd.Propval.VarType)] as int? ?? default(int))
            };

            return prop.WithSetUpStrVal();
        }

        /// <summary>
        /// Supplies the value that stands in for a part with no stored value: the library mapping
        /// status, true for the two flag properties, the basic cable type, and an empty holder for
        /// the coupling factor. Any other property gets null, so its columns are not wrapped in
        /// COALESCE.
        /// </summary>
        protected ValueHolder GetDefaultValue(PropDef propDef)
        {
            if (propDef == FLEX_PROPERTY.MDM_MAPPING_STATUS)
            {
                return new ValueHolder().SetUpEnum(PartStatus.LIBRARY, "Library");
            }

            if (propDef == FLEX_PROPERTY.DELETABLE_RECORD_WHEN_UNUSED || propDef == FLEX_PROPERTY.IS_MULTI_TERMINAL)
            {
                return new ValueHolder().SetUp(true);
            }

            if (propDef == FLEX_PROPERTY.CABLE_TYPE)
            {
                return new ValueHolder().SetUpEnum(CableType.BASIC, "Library");
            }

            if (propDef == FLEX_PROPERTY.COUPLING_FACTOR)
            {
                return new ValueHolder();
            }

            return null;
        }

        protected SqlExpr GetAliasedColumnId(TableColumnKey col, PropDef propdef)
        {
            return new SqlExprIdentifier(Join.GetColAlias(GetTableAlias(propdef), col));
        }

        /// <summary>
        /// Picks the default's field that matches the column: NumVal_Lower for NumVal0, NumVal for
        /// NumVal1, then StrVal, UNIT and ValFormat. It returns COALESCE(aliased column, that
        /// value). With no default, a null field or a column outside these five, it returns the
        /// bare aliased column. For CABLE_TYPE, a part with no stored value therefore reads as the
        /// basic cable type.
        /// </summary>
        private SqlExpr GetPropvalColumn(TableColumnKey column, PropDef propDef, ValueHolder defVal = null)
        {
            if (defVal != null)
            {
                object setVal = null;
                if (column.Column == Hpd.Propval.NumVal0.Column)
                {
                    setVal = defVal.NumVal_Lower;
                }
                else if (column.Column == Hpd.Propval.NumVal1.Column)
                {
                    setVal = defVal.NumVal;
                }
                else if (column.Column == Hpd.Propval.StrVal.Column)
                {
                    setVal = defVal.StrVal;
                }
                else if (column.Column == Hpd.Propval.Unit.Column)
                {
                    setVal = defVal.UNIT;
                }
                else if (column.Column == Hpd.Propval.VarType.Column)
                {
                    setVal = defVal.ValFormat;
                }

                if (setVal != null)
                {
                    return SqlFunction.Coalesce(GetAliasedColumnId(column, propDef), SqlExpr.Value(setVal));
                }
            }
            return GetAliasedColumnId(column, propDef);
        }

        /// <summary>
        /// Builds the alias of an extra table joined for this property from the property alias and
        /// the table name, separated by an underscore; with no table, the fixed word table is used
        /// instead of a table name.
        /// </summary>
        protected string GetTableFullAlias(PropDef propDef, Table table = null)
        {
            if (table == null)
            {
                return JoinSelect.GetTableFullAlias(GetTableAlias(propDef), "table", "_");
            }
            return JoinSelect.GetTableFullAlias(GetTableAlias(propDef), table.TableName, "_");

        }
    }
}
