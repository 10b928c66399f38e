/*
 * Maps free-form custom properties between a part and the list of SQL rows stored under the
 * free-properties meta key. Map turns each row into a custom property, using its current-language
 * description and value plus its unit, and tags the property with the row's id, position and unit.
 * RevMap walks the part's custom properties and uses those tags to decide between a delete row and
 * a synchronised row. The tags are the only link between a property and its source row, so
 * properties added without them are written as new rows.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.MultiLanguage;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
	using Property = QUADATO.Harness.Core.Props.Property;

	// ---------------------------------------------------------
	/// <summary>
	/// Mapování volně přidaných vlastností
	/// </summary>
	public class FreePropertyMappingRow : MappingRowBase
	{
		// ---------------------------------------------------------
		#region Override

		/// <inheritdoc />
		public override bool Map(MasterDataProcessorDict dataDict, Core.Library.GenericPart part)
		{
			// The value under this key must be a List<SqlData>; any other type makes the cast
			// throw.
			var freeAttributes = (List<SqlData>)dataDict[new MetaDataKey(MetaKey.FreeProperties)];
			foreach (var item in freeAttributes)
			{
				MultiLangString descriptions = new MultiLangString(item[Cpm.FreeProperty.Description] as string);
				var description = descriptions.GetCurrent();

				// A row with no description in the current language produces no property, so
				// RevMap never writes it back from this part.
				if (string.IsNullOrEmpty(description))
				{
					continue;
				}

				MultiLangString valuesList = new MultiLangString(item[Cpm.FreeProperty.Value] as string);
				var unit = item[Cpm.FreeProperty.Unit] as string;
				// With unit "mm" and current value "12", the text parsed below is "12 mm"; without
				// a unit it is just the value, or "" when there is none.
				var valueString = valuesList.GetCurrent() ?? "";
				if (unit != null)
				{
					valueString = string.Format("{0} {1}", valuesList.GetCurrent(), unit);
				}
				var prop = Singleton<UnitClassHolder>.Instance.ParseCustomProperty(valueString, description, PROP_TYPE.CUSTOM);

				// Id is stored as int and position as short; the short is unboxed first and then
				// widened, so another stored type throws here.
				var partId = (int)item[Cpm.FreeProperty.Id];

				int posIdx = (short)item[Cpm.FreeProperty.Position];

				// RevMap reads these tags back to recognise existing rows; a property without them
				// is treated as a new row.
				prop.Tag.Add("cpmPartId", partId);
				prop.Tag.Add("cpmPosIdx", posIdx);
				prop.Tag.Add("cpmUnit", unit); // Unit from CPM is a req for correct sync of numbers with unit symbols


				part.Properties.Add(prop);
			}

			return true;
		}

		/// <inheritdoc />
		public override bool RevMap(Core.Library.GenericPart part, MasterDataProcessorDict dataDict)
		{
			List<SqlData> freeAttributes = new List<SqlData>();
			// Holds the positions of properties already written in this pass; a deleted property
			// whose position is listed gets no delete row, so the order of part.Properties
			// matters.
			var usedPositions = new List<int>();

			foreach (var attribute in part.Properties)
			{
				if (attribute.Key.Type.HasFlag(PROP_TYPE.CUSTOM))
				{
					Property prop = attribute.Value;
					int? partId = prop.Tag.GetValue<int>("cpmPartId");
					int? posIdx = prop.Tag.GetValue<int>("cpmPosIdx");
					var unit = prop.Unit;
					var valueString = prop.ValueHolder.StrVal;
					// Remove data
					bool? deleted = prop.Tag.GetValue<bool>("deleted");
					// A delete row needs both id and position to address the source row; a deleted
					// property that has both is never written as data.
					if (deleted == true && partId.HasValue && posIdx.HasValue)
					{
						if (!usedPositions.Contains(posIdx.Value))
						{
							var str = new SqlDataDelete()
							{
								{ Cpm.FreeProperty.Id, partId.Value },
								{ Cpm.FreeProperty.Position, posIdx.Value }
							};
							freeAttributes.Add(str);
						}

						continue;
					}
					// For numeric properties with no unit of their own, the unit remembered from
					// the source is cut off the end of the text, for example "12 mm" with "mm"
					// gives value "12" and unit "mm"; if it is not found, the text is kept whole
					// and the unit stays empty.
					if (prop.PropDef.Unit_Class == UNIT_CLASS.NUMERIC)
					{
						var cpmUnit = prop.Tag.GetString<string, object>("cpmUnit");
						if (string.IsNullOrEmpty(unit) && !string.IsNullOrEmpty(cpmUnit))
						{
							var idx = valueString.LastIndexOf(cpmUnit, StringComparison.InvariantCulture);
							if (idx != -1)
							{
								unit = cpmUnit;
								valueString = valueString.Substring(0, idx).TrimEnd(' ');
							}
						}
					}

					// Id and position are null for properties that did not come from a stored row.
					SqlDataWithSync str2 = new SqlDataWithSync()
					{
						{ Cpm.FreeProperty.Description, prop.PropDef.Name},
						{ Cpm.FreeProperty.Id, partId.HasValue?partId.Value:(int?)null },
						{ Cpm.FreeProperty.Position, posIdx.HasValue?posIdx.Value:(int?)null },
						{ Cpm.FreeProperty.Unit, unit},
						{ Cpm.FreeProperty.Value, valueString },

					};
					// Handling addition of new attribute in SyncData method
					if (!partId.HasValue && !posIdx.HasValue)
					{
						// For a new property, the id and position assigned during synchronisation
						// are copied into its tags, so the next RevMap addresses that row instead
						// of adding another one.
						str2.Synchronize += (data) =>
						{
							prop.Tag.Add("cpmPartId", data[Cpm.FreeProperty.Id]);
							prop.Tag.Add("cpmPosIdx", data[Cpm.FreeProperty.Position]);
						};
					}
					if(posIdx.HasValue)
					{
						usedPositions.Add(posIdx.Value);
					}
					freeAttributes.Add(str2);
				}
			}
			// The rows are published under the same key that Map reads.
			dataDict.Add(new MetaDataKey(MetaKey.FreeProperties), freeAttributes);

			return true;
		}
		#endregion
	}
}
