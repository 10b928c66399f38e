using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Identifiers;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    /// <summary>
    /// Query builder for the system Name property; it only produces clauses for part and
    /// accessory-list queries.
    /// </summary>
    [QueryMapping("PartNameMapping")]
    internal class PartNameQueryBuilder : QueryMappingBuilder
    {
        public override bool IsPropdefImplemented(PropDef propDef)
        {
            return propDef == SystemPropertiesIds.Name; // Name
        }

        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;

            // Check if we evaluate the ProdDef we have implemented as property
            if (!IsClauseForSystemProp(clause, SystemPropertiesIds.Name))
                return false;

            if (type == QueryType.AccessoryList)
            {
                // When the Query to implement is the AccessoryListQuery, then we compare the part name with the value we compare the part number
                whereExpr = ClauseSqlExpresserFactory.ToSqlExpression(clause, Cpm.AccessoryList.Name);
                // Accessory lists are compared only on their own name column; no part-name
                // fallback applies here.
                joinExpr = GetJoin_HpdMappingAccessory();
            }
            else if (type == QueryType.Part)
            {
                // When the Query to implement is the PartQuery, then we compare the part name with the given value 
                // or we compare the part number and take the part name if there is no one
                var partNumberExpr = ClauseSqlExpresserFactory.ToSqlExpression(clause, Cpm.Part.PartNumber);
                // Both expressions are built from the same clause, so operator and value are
                // identical for number and name.
                var nameExpr = ClauseSqlExpresserFactory.ToSqlExpression(clause, Hpd.PartName.Name);

                // For NotEqual both columns must differ, and a part with no name row (NULL) counts
                // as differing; otherwise a match on either part number or name is enough.
                // Example: a part with number "A1" and no name does not match Name != "A1", but
                // does match Name == "A1".
                whereExpr = clause.Comparation == Comparation.NotEqual
                    ? partNumberExpr & (nameExpr | ((SqlExpr)Hpd.PartName.Name).IsNull())
                    : partNumberExpr | nameExpr;
                // Left joins keep parts that have no HPD mapping or no name row, so the
                // part-number comparison still applies to them.
                joinExpr = GetJoin_HpdMapping()
                    .JoinTo(Hpd.Part.TableName, Hpd.Mapping.Guid, Hpd.Part.Guid, JoinType.Left)
                    .JoinTo(Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart, JoinType.Left);
            }
            else
                return false;

            // Reached only for Part and AccessoryList queries; any other type leaves both outputs
            // null and returns false.
            return true;
        }

        public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
        {
            columns = Enumerable.Empty<string>();
            joinExpr = null;

            if (propDef != SystemPropertiesIds.Name)
                return false;

            // Both columns are selected so that GetCategoryTreeValue can fall back to the part
            // number when the name is NULL.
            columns = new TableColumnKey[]
                {
                    Cpm.Part.PartNumber,
                    Hpd.PartName.Name
                };
            // The name table joins through the part id, as in the Part query.
            joinExpr = GetJoin_HpdMapping()
                .JoinTo(Hpd.Part.TableName, Hpd.Mapping.Guid, Hpd.Part.Guid, JoinType.Left)
                .JoinTo(Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart, JoinType.Left);

            return true;
        }

        /// <summary>
        /// Returns null for other properties so the caller can ask another builder.
        /// </summary>
        public override Property GetCategoryTreeValue(PropDef propDef, SqlData row)
        {
            // Check if the propDef is ours
            if (propDef != SystemPropertiesIds.Name)
                return null;

            // If there is a name, use this as Name else use the PartNumber
            var prop = new Property(propDef)
                           {
                               ValueHolder = {StrVal = ((string)row[Hpd.PartName.Name]) ?? ((string)row[Cpm.Part.PartNumber])}
                           };
            return prop;
        }
    }
}
