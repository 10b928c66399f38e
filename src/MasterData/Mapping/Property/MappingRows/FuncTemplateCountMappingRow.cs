/*
 * Counts the function templates that match the configured category and id sets and stores the
 * number in one property. An optional Filter can narrow the count; it gets each template row
 * together with the whole template list. RevMap does nothing, so the count flows only from data to
 * part.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System.Linq;
using System.Globalization;
using FPROP = QUADATO.Harness.Core.Props.FLEX_PROPERTY;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
	using Property = QUADATO.Harness.Core.Props.Property;

	/// <summary>
	/// Naplní vlastnost dílu počtem funkčních charakteristik určitého typu
	/// </summary>
	public class FuncTemplateCountMappingRow : MappingRowBase
	{
		protected readonly Dictionary<FuncDefCategory, List<FuncDefId>> _definitionIDs;
		protected readonly FPROP _destination;
		
		/// <summary>
		/// The list argument is the full function template list from the dictionary and may be
		/// null.
		/// </summary>
		public delegate bool FTFilter(SqlData ftData, List<SqlData> functionTemp);

		public FTFilter Filter { get; set; }

		public FuncTemplateCountMappingRow(Dictionary<FuncDefCategory, List<FuncDefId>> definitionIDs, FPROP destination)
		{
			_definitionIDs = definitionIDs;
			_destination = destination;
		}

		/// <inheritdoc />
		public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
		{
			// A missing function template list leaves this null, like the null-tolerant
			// lookup used by the template rows.
			var functionTemp = dataDict.TryGetFunctionTemplates();
			// If Filter is null, every matching template is counted; with 3 matches and a filter
			// that accepts 2, the count is 2.
			int count = dataDict.GetFilteredFunctionTemplates(_definitionIDs).Count(ft => Filter == null || Filter(ft, functionTemp));
			// The text is formatted with the invariant culture, so 2 gives "2" whatever the UI
			// culture.
			ValueHolder newVal = new ValueHolder(count, count.ToString(CultureInfo.InvariantCulture));
			part.Properties[_destination] = new Property(_destination, newVal);
			return true;
		}

		public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict) => true;
	}
}
