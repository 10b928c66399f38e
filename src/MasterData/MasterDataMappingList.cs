/*
 * Builds a fixed table that pairs product classification keys (top group, group, subgroup, and for
 * some entries a platform part type) with a CategoryType and a property-mapping object, then
 * answers lookups against it in both directions. The table is filled once by the private
 * constructor, which runs when Instance is first read, and the constructor then registers the
 * object with SimpleIoCContainer as the IGetMeMasterDataMapping implementation. MapMePlease
 * searches by the full four-part key and returns the category of the first match, falling back to
 * ManufacturingPart. GetPlatformPartTypeFromCategoryType goes the other way, from a category to
 * the platform part type of the first entry that carries it, falling back to Harness. Several
 * entries share a key or a category, so what a lookup returns depends on which match
 * FirstOrDefault reaches first, and adding an entry with an existing key or category can change
 * what callers get back.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property;
using System.Linq;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.Interfaces;
using QUADATO.Harness.Common.IoC;

namespace QUADATO.Harness.StdProviders.MasterData
{
	/// <summary>
	/// Implements IGetMeMasterDataMapping over one table. Callers reach it either through Instance
	/// or through the container registration made in the constructor.
	/// </summary>
	public class MasterDataMappingList : IGetMeMasterDataMapping
	{
		/// <summary>
		/// Holds the object returned by Instance. Nothing in this class sets it back to null.
		/// </summary>
		static MasterDataMappingList _instance = null;
		/// <summary>
		/// Assigned only in InitializeMappings, so it is set once the constructor has returned.
		/// Both lookup methods read it.
		/// </summary>
		MappingInfoList _mappings;

		public static MasterDataMappingList Instance
		{
			get
			{
				// The object is created on the first read. That read also runs the constructor,
				// which fills the table and registers with SimpleIoCContainer, so this class's
				// registration happens only after some code has read Instance.
				if (_instance == null)
				{
					_instance = new MasterDataMappingList();
				}
				return _instance;
			}
		}

		public MappingInfoList Mappings
		{
			get { return _mappings; }
		}

		/// <summary>
		/// Private, so Instance is the only way to obtain the table from outside this class.
		/// </summary>
		MasterDataMappingList()
		{
			// The table is filled before the registration below, so the object handed out through
			// the container already has its entries.
			InitializeMappings();
			// The factory reads Instance when the container invokes it rather than capturing this,
			// so resolution goes through the same static field.
			SimpleIoCContainer.Register(typeof(IGetMeMasterDataMapping), LifeDefinition.SINGLETON, () => Instance, "pleaseMapMe");
		}

		/// <summary>
		/// Adds every table entry in a fixed sequence. Entries built with three arguments leave the
		/// platform part type to MasterDataPartType's own default, while later entries pass it
		/// explicitly (Harness, CMPROVE or None). MapMePlease also compares ProductClass, so a
		/// three-argument entry matches only callers whose pt equals that default.
		/// </summary>
		void InitializeMappings()
		{
			_mappings = new MappingInfoList(120);

			// One mapping object per part kind, each passed to both the Und and Plug entries of
			// its group below. The Gerätetechnik entries instead construct a new TerminalMapping
			// for each entry.
			var connectorMapping = new ConnectorMapping();
			var cableMapping = new CableMapping();
			var ribbonCableMapping = new RibbonCableMapping();
			var wireMapping = new WireMapping();
			var spliceMapping = new SpliceMapping();
			var lightMapping = new LightMapping();
			var capacitorMapping = new CapacitorMapping();
			var resistorMapping = new ResistorMapping();
			var fuseMapping = new FuseMapping();


			// Five separate ConnectableObjectMapping objects are built with the same
			// FuncTemplatePinBaseEntity argument. Each goes to a different family below:
			// pinMapping to Verbindungstechnik, pinMapping1 to Kontaktierung, pinMapping2 to
			// Dichtung, pinMapping3 to Fixiermittel and pinMapping4 to Schlauch_Isolierschlauch.
			// The families therefore do not receive one and the same object.
			var pinMapping = new ConnectableObjectMapping(FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
			var pinMapping1 = new ConnectableObjectMapping(FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
			var pinMapping2 = new ConnectableObjectMapping(FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
			var pinMapping3 = new ConnectableObjectMapping(FuncTemplateRowTypes.FuncTemplatePinBaseEntity);
			var pinMapping4 = new ConnectableObjectMapping(FuncTemplateRowTypes.FuncTemplatePinBaseEntity);

			// Most Electric groups from here are listed with both their Und and Plug subgroups so
			// that both resolve to the same category. Some groups add further named subgroups with
			// that same category.
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Und),
				CategoryType.Connector, connectorMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Plug),
				CategoryType.Connector, connectorMapping);

			// Coax_KabelStil splits by subgroup. Und and Plug give ElectricalCoreCable with
			// cableMapping, while RibonCable gives FlatRibbonCable with its own
			// ribbonCableMapping.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Coax_KabelStil, ProductSubGroups.Und),
				CategoryType.ElectricalCoreCable, cableMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Coax_KabelStil, ProductSubGroups.Plug),
				CategoryType.ElectricalCoreCable, cableMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Coax_KabelStil, ProductSubGroups.RibonCable),
				CategoryType.FlatRibbonCable, ribbonCableMapping);


			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Litze, ProductSubGroups.Und),
				CategoryType.SingleWire, wireMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Litze, ProductSubGroups.Plug),
				CategoryType.SingleWire, wireMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Spleiss, ProductSubGroups.Und),
				CategoryType.Splice, spliceMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Spleiss, ProductSubGroups.Plug),
				CategoryType.Splice, spliceMapping);


			// All three Gerätetechnik entries map to InstallationMaterial, including the
			// Untypisiert subgroup, and each gets its own TerminalMapping object.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Gerätetechnik, ProductSubGroups.Untypisiert),
				CategoryType.InstallationMaterial, new TerminalMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Gerätetechnik, ProductSubGroups.Plug),
				CategoryType.InstallationMaterial, new TerminalMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Gerätetechnik, ProductSubGroups.Und),
				CategoryType.InstallationMaterial, new TerminalMapping());


			// This entry has the same three-part key as the Unknown entry with CommonMapping added
			// later. For that key MapMePlease returns the category of whichever of the two
			// FirstOrDefault reaches first, so it cannot return both WireEndProcessingComponent
			// and Unknown.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Und, ProductSubGroups.Und),
				CategoryType.WireEndProcessingComponent, new ConnectableObjectMapping(FuncTemplateRowTypes.FuncTemplatePinBaseEntity));

			// Six Verbindungstechnik subgroups, including Plug and Und, receive the same
			// pinMapping object and the WireEndProcessingComponent category.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Verbindungstechnik, ProductSubGroups.Und),
				CategoryType.WireEndProcessingComponent, pinMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Verbindungstechnik, ProductSubGroups.Plug),
				CategoryType.WireEndProcessingComponent, pinMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Verbindungstechnik, ProductSubGroups.Aderendhülse),
				CategoryType.WireEndProcessingComponent, pinMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Verbindungstechnik, ProductSubGroups.Kabelschuh),
				CategoryType.WireEndProcessingComponent, pinMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Verbindungstechnik, ProductSubGroups.Quetschverbinder),
				CategoryType.WireEndProcessingComponent, pinMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Verbindungstechnik, ProductSubGroups.Lötverbinder),
				CategoryType.WireEndProcessingComponent, pinMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Kontaktierung, ProductSubGroups.Und),
				CategoryType.WireEndProcessingComponent, pinMapping1);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Kontaktierung, ProductSubGroups.Plug),
				CategoryType.WireEndProcessingComponent, pinMapping1);

			// The Fixiermittel, Schlauch_Isolierschlauch and Dichtung families that follow each
			// list Plug and Und plus named subgroups. Every entry in a family takes that family's
			// one pin mapping object and category.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Fixiermittel, ProductSubGroups.Plug),
				CategoryType.GluePart, pinMapping3);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Fixiermittel, ProductSubGroups.Und),
				CategoryType.GluePart, pinMapping3);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Fixiermittel, ProductSubGroups.Kabelbinder),
				CategoryType.GluePart, pinMapping3);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Fixiermittel, ProductSubGroups.Klebeband),
				CategoryType.GluePart, pinMapping3);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Schlauch_Isolierschlauch, ProductSubGroups.Plug),
				CategoryType.InsulationMaterial, pinMapping4);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Schlauch_Isolierschlauch, ProductSubGroups.Und),
				CategoryType.InsulationMaterial, pinMapping4);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Schlauch_Isolierschlauch, ProductSubGroups.Wellrohr),
				CategoryType.InsulationMaterial, pinMapping4);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Schlauch_Isolierschlauch, ProductSubGroups.Schrumpfschlauch),
				CategoryType.InsulationMaterial, pinMapping4);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Schlauch_Isolierschlauch, ProductSubGroups.Isolierschlauch),
				CategoryType.InsulationMaterial, pinMapping4);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Schlauch_Isolierschlauch, ProductSubGroups.Gewebeschlauch),
				CategoryType.InsulationMaterial, pinMapping4);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Plug),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Und),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Einzeladerdichtung),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Blindstopfen),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Tülle),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Mattendichtung),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Gehäusedichtung),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Kappe),
				CategoryType.SealingComponent, pinMapping2);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Dichtung, ProductSubGroups.Dichtring),
				CategoryType.SealingComponent, pinMapping2);


			// This entry shares its key with the WireEndProcessingComponent entry above.
			// GetPlatformPartTypeFromCategoryType(Unknown) still finds it, because that search
			// goes by category, not by key.
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Und,
					ProductSubGroups.Und),
				CategoryType.Unknown, new CommonMapping());

			// Netzwerk_Stromeinspeisung is listed only with the Sicherung subgroup. Its Und or
			// Plug subgroups therefore fall through to the ManufacturingPart default of
			// MapMePlease.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Netzwerk_Stromeinspeisung,
					ProductSubGroups.Sicherung),
				CategoryType.Fuse, fuseMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Microelektronik, ProductSubGroups.Und),
				CategoryType.Light, lightMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Microelektronik, ProductSubGroups.Plug),
				CategoryType.Light, lightMapping);


			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Kondensator, ProductSubGroups.Und),
				CategoryType.Capacitor, capacitorMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Kondensator, ProductSubGroups.Plug),
				CategoryType.Capacitor, capacitorMapping);


			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Widerstand, ProductSubGroups.Und),
				CategoryType.Resistor, resistorMapping);

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Widerstand, ProductSubGroups.Plug),
				CategoryType.Resistor, resistorMapping);

			// These six entries, ending with WorkMaterial, all use the key Und/Und/Und/Harness and
			// differ only in category. A MapMePlease call with that key returns just one of them.
			// The others matter for GetPlatformPartTypeFromCategoryType, which gives Harness for
			// each category here, for example WireMarker gives Harness. ManufacturingPart is also
			// MapMePlease's fallback, so if that entry is the one reached, a hit and a miss look
			// the same to a caller.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.ManufacturingPart, new ManufacturingMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Compound, new CommonMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.GroundingClamp, new CommonMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.LabelOrTied, new CommonMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.WireMarker, new CommonMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.WorkMaterial, new CommonMapping());

			//================================================================================================
			//
			// HpdSpecificGlobalParts
			//
			//================================================================================================
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.None, new HpdSpecificPartsMapping());

			// The Harness top-group entries with Und group and subgroup all share one key and
			// differ only in category and mapping class. As in the block above, MapMePlease can
			// return only one category for that key, and the rest are reached through
			// GetPlatformPartTypeFromCategoryType, which yields Harness for each.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.CrossReference, new HpdSpecificPartsMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.ConnectorSpecification, new HpdSpecificPartsMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.PartitionProtection, new SurfProtectionMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.FlexibleTube, new FlexTubeMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.BundleComponent, new LoomMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.BraidedSleeve, new BraidedSleeveMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.ShrinkTube, new ShrinkTubeMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Tape, new WrapTapeMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Tie, new TieMapping());

			// Manifold reuses HpdSpecificPartsMapping instead of a dedicated mapping class, as do
			// None, CrossReference, ConnectorSpecification and PartsPerUnit in this block.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Manifold, new HpdSpecificPartsMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Label, new LabelMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.CrimpingApplicator, new CrimpApplicatorMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.CavityPlug, new CavityPlugMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.CavitySeal, new CavitySealMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.PartsPerUnit, new HpdSpecificPartsMapping());

			// All three WireTerminal entries pass Harness explicitly.
			// GetPlatformPartTypeFromCategoryType(WireTerminal) therefore gives Harness whichever
			// one it reaches first.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.WireTerminal, new WireTerminalMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.ElecContact,
					ProductSubGroups.Konfektionszentrum, PlatformPartType.Harness),
				CategoryType.WireTerminal, new WireTerminalMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.ElecContact,
					ProductSubGroups.LokalerUntergruppenNamenWird_1017_zugeordnet, PlatformPartType.Harness),
				CategoryType.WireTerminal, new WireTerminalMapping());


			// Adds CMPROVE entries for eight Electric groups crossed with Plug and Und, two
			// entries per pair, which gives 8 × 2 × 2 = 32 entries. Each entry gets a fresh
			// CpmPartsMapping.
			foreach (ProductGroups group in new ProductGroups[]
			{
				ProductGroups.ElecContact,
				ProductGroups.Kondensator,
				ProductGroups.Widerstand,
				ProductGroups.Microelektronik,
				ProductGroups.Spleiss,
				ProductGroups.Gerätetechnik,
				ProductGroups.Verbindungstechnik,
				ProductGroups.Kontaktierung
			})
			{
				foreach (ProductSubGroups subGroup in new ProductSubGroups[] {ProductSubGroups.Plug, ProductSubGroups.Und})
				{
					// The two Adds for each pair use the identical key, so MapMePlease(group,
					// subGroup, Electric, CMPROVE) yields only one of CrimpingProcessModule and
					// CoreCrossSectionProcessingUnit. Both categories map back to CMPROVE in
					// GetPlatformPartTypeFromCategoryType, because no entry before this loop
					// carries either category.
					_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, subGroup, PlatformPartType.CMPROVE),
						CategoryType.CrimpingProcessModule, new CpmPartsMapping());
					_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, subGroup, PlatformPartType.CMPROVE),
						CategoryType.CoreCrossSectionProcessingUnit, new CpmPartsMapping());
				}
			}

			// Gerätetechnik also has the Untypisiert subgroup, which the loop's Plug/Und list does
			// not cover. Its two CMPROVE entries are therefore added separately, with the same
			// pair of categories.
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Gerätetechnik, ProductSubGroups.Untypisiert,
					PlatformPartType.CMPROVE),
				CategoryType.CrimpingProcessModule, new CpmPartsMapping());
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Gerätetechnik, ProductSubGroups.Untypisiert,
					PlatformPartType.CMPROVE),
				CategoryType.CoreCrossSectionProcessingUnit, new CpmPartsMapping());

			//================================================================================================
			//
			// Hpd specific global parts
			//
			//================================================================================================

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Bundle, new HpdSpecificPartsMapping());
			// Like the Bundle entry just above, this Clip entry and the File and None entries
			// after it reuse the Harness/Und/Und/Harness key already in the table. They add
			// categories for the reverse lookup, while MapMePlease on that key still returns a
			// single category.
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.Clip, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.File, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.None, new HpdSpecificPartsMapping());

			// From here the Harness entries name a concrete product group (Bracket, Clip,
			// DoorProtection, FoamSponge, Kleber_Compound, KeyKeyway, Extruder). Each group lists
			// its named subgroups, if any, plus Plug and Und, all with category None and
			// HpdSpecificPartsMapping. For example, MapMePlease(Bracket, Attachement, Harness,
			// Harness) matches only the entry below and returns None.
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Bracket,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Bracket,
				ProductSubGroups.Attachement,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Bracket,
				ProductSubGroups.Und,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Clip,
				ProductSubGroups.PlugInClip,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Clip,
				ProductSubGroups.EdgeClip,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Clip,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Clip,
				ProductSubGroups.TieClip,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Clip,
				ProductSubGroups.ScrewClip,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Clip,
				ProductSubGroups.Und,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.DoorProtection,
				ProductSubGroups.Plastic,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.DoorProtection,
				ProductSubGroups.Rubber,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.DoorProtection,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.DoorProtection,
				ProductSubGroups.Und,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.FoamSponge,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.FoamSponge,
				ProductSubGroups.Und,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Primer,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Resin,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Other,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Sealant,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Paste,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
					ProductSubGroups.Tape,
					PlatformPartType.Harness), CategoryType.None,
				new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Adhesive,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Kleber_Compound,
				ProductSubGroups.Und,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());

			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.KeyKeyway, ProductSubGroups.Plug,
					PlatformPartType.Harness),
				CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(
				new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.KeyKeyway, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.None, new HpdSpecificPartsMapping());

			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.CoverCap,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.Cap,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.Boot,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.Nozzle,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.Sleeve,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder,
				ProductSubGroups.Grommet,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Harness, ProductGroups.Extruder, ProductSubGroups.Und,
					PlatformPartType.Harness),
				CategoryType.None, new HpdSpecificPartsMapping());

			// Title_Schild_Label sits under the Electric top group but, like the Harness entries
			// above, carries the Harness part type and category None.
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Title_Schild_Label,
				ProductSubGroups.Plug,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Title_Schild_Label,
				ProductSubGroups.Und,
				PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());

			// Adds eight connector-part subgroups for both ElecContact and Gerätetechnik, 2 × 8 =
			// 16 entries, each with category None and a fresh HpdSpecificPartsMapping. None of
			// these subgroups is used elsewhere in the table, so each of these keys appears once
			// and MapMePlease returns None for it.
			foreach (ProductGroups group in new ProductGroups[] {ProductGroups.ElecContact, ProductGroups.Gerätetechnik})
			{
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Buchse,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Stift,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Kupplung,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Einbaustecker,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Steckdose,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Adapter,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Gehäuse,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
				_mappings.Add(new MasterDataPartType(ProductTopGroups.Electric, group, ProductSubGroups.Zubehör,
					PlatformPartType.Harness), CategoryType.None, new HpdSpecificPartsMapping());
			}

			// This is the only entry that passes PlatformPartType.None explicitly and the only one
			// with AccessoryList. GetPlatformPartTypeFromCategoryType(AccessoryList) therefore
			// returns PlatformPartType.None rather than the Harness fallback.
			_mappings.Add(new MasterDataPartType(ProductTopGroups.Und, ProductGroups.Und, ProductSubGroups.Und,
					PlatformPartType.None),
				CategoryType.AccessoryList, new AccessoryListMapping());
		}

		/// <summary>
		/// Looks up a category by the four-part key. The parameter order here (group, subgroup, top
		/// group, part type) differs from the MasterDataPartType constructor order (top group,
		/// group, subgroup, part type). Example: MapMePlease(Bracket, Attachement, Harness,
		/// PlatformPartType.Harness) returns None, while the same call with
		/// PlatformPartType.CMPROVE matches nothing and returns ManufacturingPart.
		/// </summary>
		public CategoryType MapMePlease(ProductGroups gr, ProductSubGroups ps, ProductTopGroups tg, PlatformPartType pt)
		{
			// Returns the same fallback as a miss instead of throwing when there is no table.
			if (Mappings == null)
				return CategoryType.ManufacturingPart;

			// All four fields must be equal and none of them acts as a wildcard. An Und in the
			// table matches only a caller who passes Und, not any value.
			MappingInfo mappingInfo = Mappings.FirstOrDefault(m =>
				m.PartType.ProductGroup == gr && m.PartType.ProductSubGroup == ps &&
				m.PartType.ProductTopGroup == tg && m.PartType.ProductClass == pt);

			// A null result from FirstOrDefault becomes ManufacturingPart through ?. and ??. A
			// found entry returns its own CategoryType, even when that category is Unknown or
			// None.
			return mappingInfo?.CategoryType ?? (CategoryType.ManufacturingPart);
		}

		/// <summary>
		/// Reverse lookup that takes the ProductClass of the first entry FirstOrDefault finds with
		/// the given category. Examples: CrimpingProcessModule gives CMPROVE, AccessoryList gives
		/// None, and a category with no entry gives Harness.
		/// </summary>
		public PlatformPartType GetPlatformPartTypeFromCategoryType(CategoryType category)
		{
			// The ?. makes the result nullable, and it is null only when no entry carries the
			// category.
			PlatformPartType? category1 = _mappings.FirstOrDefault(p => p.CategoryType == category)?.PartType.ProductClass;
			// When HasValue is true, GetValueOrDefault returns that value, so only a miss maps to
			// Harness. A miss and a category whose entry passes Harness give the same answer.
			return !category1.HasValue ? PlatformPartType.Harness : category1.GetValueOrDefault();
		}
	}
}
