/*
 * Translates queries and category-tree reads on system property 76 into SQL over the Cpm part
 * tables and the Hpd mapping table. GetWhereExpression turns the clause's number into a
 * CategoryType and builds the filter. For accessory lists only category 536870927 filters
 * anything. Category 0 selects rows whose mapping stores 0. Other categories are matched through
 * their part types plus a category test on the left-joined mapping row.
 * GetCategoryTreeSelectStatement names the columns and join that GetCategoryTreeValue then reads
 * from each row.
 */
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Processors;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
	internal class PartTypeQueryBuilder : QueryMappingBuilder
	{
		public override bool IsPropdefImplemented(PropDef propDef)
		{
			return propDef == (FLEX_PROPERTY)76;
		}

		public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
		{
			whereExpr = null;
			joinExpr = null;
			if (!IsClauseForSystemProp(clause, (FLEX_PROPERTY)76))
			{
				return false;
			}
			// The clause's double value is truncated to int before it is read as a category.
			CategoryType categoryType = (CategoryType)(int)clause.Property.ValueHolder.NumVal;
			if (type == QueryType.AccessoryList)
			{
				// On an accessory-list query, any other category returns true with no expression,
				// so the clause counts as handled but filters nothing.
				if (categoryType != (CategoryType)536870927)
				{
					return true;
				}
				whereExpr = (SqlExpr)Hpd.Part.Category == (object)536870927;
				return true;
			}
			if ((int)categoryType == 0)
			{
				joinExpr = GetJoin_HpdMapping();
				// Coalesce turns a missing mapping row from the left join into -1, so only rows
				// whose mapping explicitly stores 0 match.
				whereExpr = (SqlExpr)SqlFunction.Coalesce(new object[2] { Hpd.Mapping.CategoryType, -1 }) == (object)0;
				return true;
			}
			MasterDataPartType[] array = ToMasterDataTypes(categoryType).ToArray();
			whereExpr = MasterDataSqlHelper.ComposeWhereExpression(array);
			// Gathers the mapping infos of every part type in the category and picks a default;
			// its category stands in when the mapping row has none.
			MappingInfo defaultMappingInfo = MasterDataPartProcessor.GetDefaultMappingInfo(array.SelectMany((MasterDataPartType it) => MappingInfos.GetByPartType(it)).ToList(), null);
			if (defaultMappingInfo == null)
			{
				// Without a default mapping the clause is declined.
				return false;
			}
			CategoryType categoryType2 = defaultMappingInfo.CategoryType;
			joinExpr = GetJoin_HpdMapping();
			SqlExpr rhs = CreateCategoryWhereExpr(categoryType, categoryType2);
			whereExpr &= rhs;
			return true;
		}

		private SqlExpr CreateCategoryWhereExpr(CategoryType type, CategoryType defType)
		{
			// lhs is true when any product group level of the part differs from the mapping row's;
			// lhs2 when the part has any nonzero level; sqlExpr when the mapping row has no levels
			// at all.
			SqlExpr lhs = (SqlExpr)((SqlExpr)Cpm.Part.ProductTopGroup != (SqlExpr)Hpd.Mapping.ProductTopGroup) | (SqlExpr)((SqlExpr)Cpm.Part.ProductGroup != (SqlExpr)Hpd.Mapping.ProductGroup) | (SqlExpr)((SqlExpr)Cpm.Part.ProductSubGroup != (SqlExpr)Hpd.Mapping.ProductSubGroup);
			SqlExpr lhs2 = (SqlExpr)((SqlExpr)Cpm.Part.ProductTopGroup != (object)0) | (SqlExpr)((SqlExpr)Cpm.Part.ProductGroup != (object)0) | (SqlExpr)((SqlExpr)Cpm.Part.ProductSubGroup != (object)0);
			SqlExpr sqlExpr = ((SqlExpr)Hpd.Mapping.ProductTopGroup).IsNull() & ((SqlExpr)Hpd.Mapping.ProductGroup).IsNull() & ((SqlExpr)Hpd.Mapping.ProductSubGroup).IsNull();
			bool isFallbackType = (CategoryType)536870917 == type;
			// The mapping row's category, or defType when it is null, must equal the requested
			// one; with a null category, defType 5 and type 5, this holds.
			SqlExpr rhs = (SqlExpr)SqlFunction.Coalesce(new object[2] { Hpd.Mapping.CategoryType, defType }) == (object)type;
			// Category 536870917 also takes parts whose groups differ from their mapping, with no
			// further condition.
			if (isFallbackType)
			{
				return lhs | rhs;
			}
			return sqlExpr | rhs | (lhs & lhs2);
		}

		public override bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr)
		{
			joinExpr = null;
			columns = null;
			if (propDef != (FLEX_PROPERTY)76)
			{
				return false;
			}
			joinExpr = GetJoin_HpdMapping();
			// Part and variant columns travel with the mapping columns so GetCategoryTreeValue can
			// fall back to the part's own type.
			columns = new TableColumnKey[11]
			{
				Cpm.Variant.Id,
				Cpm.Variant.VariantId,
				Cpm.Part.Id,
				Cpm.Part.ProductTopGroup,
				Cpm.Part.ProductGroup,
				Cpm.Part.ProductSubGroup,
				Cpm.Part.Class,
				Hpd.Mapping.CategoryType,
				Hpd.Mapping.ProductTopGroup,
				Hpd.Mapping.ProductGroup,
				Hpd.Mapping.ProductSubGroup
			};
			return true;
		}

		public override Property GetCategoryTreeValue(PropDef propDef, SqlData row)
		{
			if (propDef != (FLEX_PROPERTY)76)
			{
				return null;
			}
			// A null category reads as 0.
			CategoryType categoryType = (CategoryType)(SqlHelper.SafeCastValue<int>(row[Hpd.Mapping.CategoryType]) ?? 0);
			if ((int)categoryType == 0)
			{
				MasterDataPartType it = MasterDataPartType.FromSqlRecordCpmTable(row);
				// When no mapping info exists for the part type, FirstOrDefault leaves the
				// category at 0.
				categoryType = MappingInfos.GetByPartType(it).Select((MappingInfo mi) => mi.CategoryType).FirstOrDefault();
			}
			// The value holds the category both as a number and as its translated plural.
			return new Property(propDef, new ValueHolder((double)(int)categoryType, CategoryTypeHelper.GetTranslatedPlural(categoryType))).WithSetUpStrVal();
		}
	}
}
