/*
 * Maps system property 73 onto the Cpm part Supplier column for filtering and for the category
 * tree. Accessory-list queries are declined. The select statement and value reader agree on that
 * single column, with no join.
 */
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
	internal class SupplierQueryBuilder : QueryMappingBuilder
	{
		public override bool IsPropdefImplemented(PropDef propDef)
		{
			return propDef == (FLEX_PROPERTY)73;
		}

		public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
		{
			whereExpr = null;
			joinExpr = null;
			// Accessory-list queries are declined before the clause is even checked.
			if (type != QueryType.AccessoryList)
			{
				if (!IsClauseForSystemProp(clause, (FLEX_PROPERTY)73))
				{
					return false;
				}
				// Coalesce makes a null supplier compare as an empty string in the clause.
				whereExpr = ClauseSqlExpresserFactory.ToSqlExpression(clause, (SqlExpr)SqlFunction.Coalesce(new object[2] { QueryMappingBuilder.Cpm.Part.Supplier, "" }));
				return true;
			}
			return false;
		}

		public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
		{
			// On decline, columns is an empty sequence rather than null.
			columns = Enumerable.Empty<string>();
			joinExpr = null;
			if (propDef != (FLEX_PROPERTY)73)
			{
				return false;
			}
			columns = new Mapping.DataKeys.TableColumnKey[1] { QueryMappingBuilder.Cpm.Part.Supplier };
			return true;
		}

		public override Property GetCategoryTreeValue(PropDef propDef, SqlData row)
		{
			if (propDef != (FLEX_PROPERTY)73)
			{
				return null;
			}
			// A null or DBNull supplier becomes an empty string value.
			object obj = row[QueryMappingBuilder.Cpm.Part.Supplier];
			return new Property(propDef)
			{
				ValueHolder = 
				{
					StrVal = (((obj is DBNull || obj == null) ? string.Empty : ((string)obj)) ?? string.Empty)
				}
			};
		}
	}
}
