/*
 * Handles only the MANUFACTURER system property, which is read directly from the part's
 * manufacturer column rather than from a property-value subselect. Filters compare the clause
 * against that column, and category trees select it with no extra join.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    internal class ManufacturerQueryBuilder: QueryMappingBuilder
    {
        public override bool IsPropdefImplemented(PropDef propDef)
        {
            return propDef == FLEX_PROPERTY.MANUFACTURER;
        }

        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;

            // Accessory-list queries get no manufacturer filter from this builder; both outputs
            // stay null.
            if (type == QueryType.AccessoryList)
            {
                return false;
            }

            if (!IsClauseForSystemProp(clause, FLEX_PROPERTY.MANUFACTURER))
            {
                return false;
            }

            // COALESCE turns a NULL manufacturer into an empty string, so a clause testing for an
            // empty value also matches parts with no manufacturer.
            whereExpr = ClauseSqlExpresserFactory.ToSqlExpression(clause,
                SqlFunction.Coalesce(Cpm.Part.Manufacturer, ""));

            return true;
        }

        public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
        {
            columns = Enumerable.Empty<string>();
            joinExpr = null;

            if (propDef != FLEX_PROPERTY.MANUFACTURER)
            {
                return false;
            }

            columns = new[] { Cpm.Part.Manufacturer };

            return true;
        }

        public override Property GetCategoryTreeValue(PropDef propDef, SqlData row)
        {
            if (propDef != FLEX_PROPERTY.MANUFACTURER)
            {
                return null;
            }

            // Both DBNull and null become an empty string, which matches the COALESCE used in the
            // filter.
            object val = row[Cpm.Part.Manufacturer];

            var prop = new Property(propDef)
            {
                ValueHolder =
                    {
                        StrVal = val is System.DBNull || val == null? string.Empty: (string)val
                    }
            };

            return prop;
        }
    }
}
