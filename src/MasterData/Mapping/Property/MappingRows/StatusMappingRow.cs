using System;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
	using Property = QUADATO.Harness.Core.Props.Property;

	// ---------------------------------------------------------
	/// <summary>
	/// Mapování statusu dílu na vlastnost
	/// </summary>
	public class StatusMappingRow : PropertyMappingRow
	{
		// ---------------------------------------------------------
		#region Construction

		/// <summary>
		/// Create a new mapping row for status
		/// </summary>
		public StatusMappingRow()
			: base(FLEX_PROPERTY.PART_STATUS)
		{ }

		#endregion

		// ---------------------------------------------------------
		#region Override

		/// <inheritdoc />
		public override bool Map(MasterDataProcessorDict dataDict, Core.Library.GenericPart part)
		{
			if (!base.Map(dataDict, part))
			{
				return false;
			}

			// Zjistím příznák o ukončení dodávek
			object discontinued;
			// The discontinued flag is optional. Without it the status set by the base mapping
			// stays as is and is not localized again.
			if (dataDict.TryGetValue(Cpm.Part.Discontinued, out discontinued))
			{
				// Uložím jeho aktuální hodnotu získanou z generiky
				bool discontinuedVal = (bool)discontinued;
				Property statusProperty = part.Properties[_flexProperty];
				// The status enum is read back from the numeric value that the base mapping just
				// stored.
				PartStatus partStatus = (PartStatus)statusProperty.ValueHolder.NumVal;
				if (discontinuedVal)
				{
					// Pokud je vlajka ukončení dodávek nastavena, přepíšu data zdrojem a znovu lokalizuji
					partStatus = PartStatus.Obsolete;
				}
				// Pokud není nastavena a díl byl zastaralý, vrátím jej do stavu uvolněno; jinak se aktuální hodnota pouze znovu lokalizuje
				else if (partStatus == PartStatus.Obsolete)
				{
					// Only an Obsolete status is undone when the flag is cleared. Every other
					// status is kept and just gets its localized text again.
					partStatus = PartStatus.Released;
				}

				// The numeric value and the localized text are set together, so the two always
				// describe the same status.
				statusProperty.ValueHolder.SetUp(Convert.ToDouble(partStatus), Singleton<LRS>.Instance.GetEnum("Library", partStatus));
			}
			return true;
		}

		public override bool RevMap(Core.Library.GenericPart part, MasterDataProcessorDict dataDict)
		{
			if (!base.RevMap(part, dataDict))
			{
				return false;
			}
			// Zjistím co u generiky je jménem vlajky dodávek
			PartStatus discVal = PartStatus.NONE;
			Property statusProperty = part.Properties[_flexProperty];
			// With no status property the value stays NONE, so the flag written back is false.
			if (statusProperty != null)
			{
				discVal = (PartStatus)statusProperty.ValueHolder.NumVal;
			}

			// The flag is true only for Obsolete. Every other status, including NONE, writes
			// false.
			dataDict.Add(Cpm.Part.Discontinued, discVal == PartStatus.Obsolete);
			return true;
		}

		#endregion
	}
}
