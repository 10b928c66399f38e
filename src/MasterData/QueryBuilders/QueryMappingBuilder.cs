/*
 * Base for master-data query builders that map properties onto the Cpm part tables and the Hpd
 * mapping tables. It keeps one shared instance per builder type and caches the mapping list for
 * all subclasses. It also supplies the joins from Cpm to the mapping tables that subclasses add to
 * their where and category-tree queries. Subclasses must supply both category-tree members: one
 * names the columns and join, the other reads the value back from a row.
 */
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
	internal abstract class QueryMappingBuilder : QueryBuilderBase, ICategoryTreeBuilder
	{
		/// <summary>
		/// One instance per concrete builder type, created on first request and kept for all
		/// callers.
		/// </summary>
		private static Dictionary<Type, QueryBuilderBase> _singletons;

		private static MappingInfoList _mapping;

		protected static Cpm Cpm => TableList.Cpm;

		protected override Hpd Hpd => TableList.HpdCpm;

		protected MappingInfoList MappingInfos
		{
			get
			{
				// The mapping list is fetched once and stored statically for every subclass; if it
				// comes back null, the next access fetches it again.
				if (_mapping != null)
				{
					return _mapping;
				}
				return _mapping = MasterDataMappingList.Instance.Mappings;
			}
		}

		public static QueryBuilderBase GetSingleton<T>() where T : QueryBuilderBase
		{
			if (_singletons == null)
			{
				_singletons = new Dictionary<Type, QueryBuilderBase>();
			}
			if (!_singletons.TryGetValue(typeof(T), out QueryBuilderBase value))
			{
				// Activator.CreateInstance<T> throws at run time if T has no public parameterless
				// constructor.
				value = (T)Activator.CreateInstance<T>();
				_singletons.Add(typeof(T), value);
			}
			return value;
		}

		public abstract bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns, out Join joinExpr);

		public abstract Property GetCategoryTreeValue(PropDef propDef, SqlData row);

		protected Join GetJoin_HpdMapping()
		{
			return GetJoin_HpdMapping(Hpd);
		}

		internal static Join GetJoin_HpdMapping(Hpd hpd)
		{
			// A left join, so parts without a mapping row stay in the result with null mapping
			// columns; a mapping row must match both variant id and part id.
			return new Join(hpd.Mapping.TableName, (SqlExpr)((SqlExpr)Cpm.Variant.VariantId == (SqlExpr)hpd.Mapping.CpmVariantId) & (SqlExpr)((SqlExpr)Cpm.Part.Id == (SqlExpr)hpd.Mapping.CpmPartId), JoinType.Left);
		}

		protected Join GetJoin_HpdMappingAccessory()
		{
			return GetJoin_HpdMappingAccessory(Hpd);
		}

		internal static Join GetJoin_HpdMappingAccessory(Hpd hpd)
		{
			return new Join(hpd.MappingAccessoryList.TableName, (SqlExpr)((SqlExpr)Cpm.AccessoryList.Id == (SqlExpr)hpd.MappingAccessoryList.CpmAccessoryListId));
		}

		internal static Join GetJoin_HpdMappingPart(Hpd hpd)
		{
			// Extends the mapping join with a left join to the Hpd part table, matched by Guid.
			return GetJoin_HpdMapping(hpd).JoinTo(hpd.Part.TableName, hpd.Mapping.Guid, hpd.Part.Guid, JoinType.Left);
		}

		protected IEnumerable<MasterDataPartType> ToMasterDataTypes(CategoryType type)
		{
			// The query is deferred and is rerun over the mapping list each time it is enumerated.
			return from mi in MappingInfos.GetByCategoryType(type)
				select mi.PartType;
		}
	}
}
