/*
 * Maps a multi-language string column to a property that shows only the current-language text. Map
 * reads the stored string and takes its current-language entry, or "" when there is none. RevMap
 * puts the property text back into the current language. It keeps the other languages already
 * stored, or creates a fresh value when the column is absent.
 */
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.MultiLanguage;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
	using Property = QUADATO.Harness.Core.Props.Property;

	public class MultistringMappingRow : SimpleMappingRowBase
	{
		public MultistringMappingRow(TableColumnKey source, FLEX_PROPERTY destination) : base(source, destination)
		{
		}

		public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
		{
			// If the column is missing, false is returned and the property is left untouched.
			if (!dataDict.TryGetValue(_source, out object val))
			{
				return false;
			}

			MultiLangString mString = new MultiLangString(val as string);
			string current = mString.GetCurrent() ?? "";

			part.Properties[_destination] = new Property(_destination, new ValueHolder(current));

			return true;
		}

		public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
		{
			Property val = part.Properties[_destination];
			// A missing property or value stops RevMap, so the column is not changed.
			if (val == null || val.ValueHolder == null)
			{
				return false;
			}
			if (!dataDict.TryGetValue(_source, out var item))
			{
				// A new value holds only the current-language entry.
				MultiLangString mString = new MultiLangString();
				mString.SetCurrent(val.ValueHolder.StrVal);
				dataDict.Add(_source, mString.ToP8String());
			}
			else
			{
				MultiLangString mString = new MultiLangString(item as string);
				mString.SetCurrent(val.ValueHolder.StrVal);
				// Any Default-language entry is removed from the merged value before it is stored.
				if (mString[Language.Default] != null) { 
					mString.Remove(Language.Default);
				}
				dataDict[_source] = mString.ToP8String();
			}
			return true;
		}
	}
}
