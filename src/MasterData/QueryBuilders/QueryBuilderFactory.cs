/*
 * Chooses the query builders for each master-data mapping row by the row's runtime type. The type
 * switch is built once in the static constructor. Part name, property and status rows share
 * builders from QueryMappingBuilder.GetSingleton. Multistring, user-and-date, simple string and
 * free property rows get new builders on each call, built from the row's columns or the
 * application language. Rows of other types fall to the default case and yield null.
 * GetQueryMappings flattens the builders of all rows into one sequence.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core.Logging;
using QUADATO.Harness.Core.Lrs;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
	internal class QueryBuilderFactory : Singleton<QueryBuilderFactory>
	{
		private static readonly TypeSwitchReturn<IEnumerable<QueryBuilderBase>> _switch;

		static QueryBuilderFactory()
		{
			// Part name rows bring supplier and manufacturer builders along, and property rows
			// bring connector type and material pattern builders.
			_switch = new TypeSwitchReturn<IEnumerable<QueryBuilderBase>>()
				.Case((PartnameMappingRow pm) => new QueryBuilderBase[3]
				{
					QueryMappingBuilder.GetSingleton<PartNameQueryBuilder>(),
					QueryMappingBuilder.GetSingleton<SupplierQueryBuilder>(),
					QueryMappingBuilder.GetSingleton<ManufacturerQueryBuilder>()
				})
				.Case((PropertyMappingRow pm) => new QueryBuilderBase[3]
				{
					QueryMappingBuilder.GetSingleton<GeneralPropertyQueryBuilder>(),
					QueryMappingBuilder.GetSingleton<ConnectorTypeQueryBuilder>(),
					QueryMappingBuilder.GetSingleton<MaterialPatternQueryBuilder>()
				})
				.Case((StatusMappingRow smr) => new QueryBuilderBase[1]
				{
					QueryMappingBuilder.GetSingleton<StatusQueryBuilder>()
				})
				.Case((MultistringMappingRow ms) => new MultistringQueryBuilder[1]
				{
					new MultistringQueryBuilder(ms.Source, ms.Destination, Lrs.GetApplicationLanguage())
				})
				.Case((UserAndDateMappingRow ud) => new SimpleMappingQueryBuilder[1]
				{
					new UserQueryBuilder(ud.SourceCombined, ud.SourceSingleUser, ud.DestinationUser)
				})
				.Case((SimpleStringMappingRow ss) => new SimpleMappingQueryBuilder[1]
				{
					new SimpleStringMappingQueryBuilder(ss.Source, ss.Destination)
				})
				.Case((FreePropertyMappingRow pm) => new FreePropertyQueryBuilder[1]
				{
					new FreePropertyQueryBuilder(Lrs.GetApplicationLanguage())
				})
				.Default((object mr) => null);
		}

		public IEnumerable<QueryBuilderBase> GetQueryMappings(IEnumerable<MappingRowBase> mappingRows)
		{
			// WhereNotNull removes null entries left inside the returned builder arrays.
			return mappingRows.SelectMany(GetQueryMapping).WhereNotNull();
		}

		private IEnumerable<QueryBuilderBase> GetQueryMapping(MappingRowBase mapping)
		{
			// EmptyIfNull turns the default case's null into an empty sequence, so SelectMany
			// never gets a null.
			return _switch.Evaluate(mapping).EmptyIfNull();
		}
	}
}
