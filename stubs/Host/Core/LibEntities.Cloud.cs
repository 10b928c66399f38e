// Stand-in for the host's part data (QUADATO.Harness.Core.LibEntities and neighbours): pins, attached
// documents, the library settings of pins and boxes, and the entity loader that reads them from a storage.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables;

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum PinType { Female, Male, Terminal = 2 }
}

namespace QUADATO.Harness.Core.Extensions
{
    using QUADATO.Harness.Core.LibEntities;

    public static partial class CategoryTypeExtensions
    {
        /// <summary>Terminals carry male pins, every other category female ones.</summary>
        public static PinType GetPinType(this CategoryType type) { return type == CategoryType.Terminal ? PinType.Male : PinType.Female; }
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    [Serializable]
    public partial class PinInfo
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public QUADATO.Harness.Core.Common.StringList ConnectionPointDesignations { get; set; } = new QUADATO.Harness.Core.Common.StringList();
    }

    [Serializable]
    public partial class PinInfoList : List<PinInfo>
    {
        public PinInfoList() { }
        public PinInfoList(IEnumerable<PinInfo> pins) : base(pins) { }
    }

    [Serializable]
    public partial class AttachedDocInfo
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        public bool IsLinked { get; set; }
        public string Extension { get; set; }
        public byte[] Data { get; set; }
    }

    [Serializable]
    public partial class AttachedDocInfoList : List<AttachedDocInfo>
    {
        public AttachedDocInfoList() { }
        public AttachedDocInfoList(List<AttachedDocInfo> docs) : base(docs) { }
    }

    public static partial class LibEntityFactory
    {
        private static FLEX_PROPERTY[] With(FLEX_PROPERTY[] basis, params FLEX_PROPERTY[] more) { return basis.Concat(more).ToArray(); }

        // The properties each kind of entity carries: every part its revision and class, made parts
        // their maker and order numbers, pin-carrying parts their contact data, and so on.
        private static readonly FLEX_PROPERTY[] Common = { FLEX_PROPERTY.T99RM_REVISION, FLEX_PROPERTY.T99RM_CLASS };
        private static readonly FLEX_PROPERTY[] Made = With(Common, FLEX_PROPERTY.MANUFACTURER, FLEX_PROPERTY.CUSTOM_MANUFACTURER_NAME, FLEX_PROPERTY.ORDER_NUMBERX, FLEX_PROPERTY.ORDER_NUMBER);
        private static readonly FLEX_PROPERTY[] Pins = With(Made, FLEX_PROPERTY.ARTICLE_NUMBER, FLEX_PROPERTY.PLATING, FLEX_PROPERTY.FUNCTION_TYPE, FLEX_PROPERTY.MATERIAL_CODE, FLEX_PROPERTY.SPECIFICATION);
        private static readonly FLEX_PROPERTY[] Contact = With(Pins, FLEX_PROPERTY.SEAL, FLEX_PROPERTY.GENDER);
        private static readonly FLEX_PROPERTY[] Component = With(Pins, FLEX_PROPERTY.T99RM_LONG_TEXT, FLEX_PROPERTY.T99RM_PART_NO);
        private static readonly FLEX_PROPERTY[] Protection = With(Made, FLEX_PROPERTY.MATERIAL_DESCRIPTION, FLEX_PROPERTY.WIRELENGTH, FLEX_PROPERTY.DESIRED_ROLL_LENGTH);
        private static readonly FLEX_PROPERTY[] CableBase = With(Made, FLEX_PROPERTY.T99RM_LENGTH, FLEX_PROPERTY.T99RM_LONG_TEXT);

        private static readonly Dictionary<CategoryType, FLEX_PROPERTY[]> Carried = new Dictionary<CategoryType, FLEX_PROPERTY[]>
        {
            { CategoryType.Connector, Contact }, { CategoryType.InstallationMaterial, Contact }, { CategoryType.WireEndProcessingComponent, Contact },
            { CategoryType.GluePart, Contact }, { CategoryType.InsulationMaterial, Contact }, { CategoryType.SealingComponent, Contact },
            { CategoryType.WireTerminal, With(Contact, FLEX_PROPERTY.ADDITIONAL_PARTS, FLEX_PROPERTY.RETENTION_FORCE, FLEX_PROPERTY.CONNECTION_TYPE, FLEX_PROPERTY.STRIP_LENGTH, FLEX_PROPERTY.MECH_SECUR_ELEMENT, FLEX_PROPERTY.ART_NR) },
            { CategoryType.ElectricalCoreCable, With(CableBase, FLEX_PROPERTY.T99RM_CABLE_TYPE) },
            { CategoryType.FlatRibbonCable, With(CableBase, FLEX_PROPERTY.COLOR, FLEX_PROPERTY.NAME, FLEX_PROPERTY.PITCH) },
            { CategoryType.SingleWire, With(Made, FLEX_PROPERTY.CORE_DIAMETER, FLEX_PROPERTY.INNER_COLOR, FLEX_PROPERTY.RESISTANCE_PER_UNIT_LENGTH, FLEX_PROPERTY.INIT_PO, FLEX_PROPERTY.INDUKCNOST, FLEX_PROPERTY.KAPACITA, FLEX_PROPERTY.L_DIN, FLEX_PROPERTY.HALOGEN_OFF) },
            { CategoryType.Splice, With(Component, FLEX_PROPERTY.COLOR_CODE, FLEX_PROPERTY.PART_NUMBER) },
            { CategoryType.Light, With(Component, FLEX_PROPERTY.T99RM_LUMINOUS_VALUE, FLEX_PROPERTY.T99RM_CURRENT) },
            { CategoryType.Capacitor, With(Component, FLEX_PROPERTY.T99RM_CAPACITY, FLEX_PROPERTY.T99RM_VOLTAGE) },
            { CategoryType.Resistor, With(Component, FLEX_PROPERTY.T99RM_TOLERANCE, FLEX_PROPERTY.T99RM_RESISTANCE) },
            { CategoryType.Fuse, With(Component, FLEX_PROPERTY.T99RM_CURRENT, FLEX_PROPERTY.T99RM_FUSE_TIME) },
            { CategoryType.PartitionProtection, Protection },
            { CategoryType.FlexibleTube, With(Protection, FLEX_PROPERTY.T99RM_PART_NO, FLEX_PROPERTY.T99RM_DIAMETER, FLEX_PROPERTY.T99RM_TEMPERATURE_RANGE, FLEX_PROPERTY._3DPARTS_MATERIAL) },
            { CategoryType.BundleComponent, With(Protection, FLEX_PROPERTY.T99RM_LOOM_DEVIATION, FLEX_PROPERTY.T99RM_DIAMETER) },
            { CategoryType.BraidedSleeve, With(Protection, FLEX_PROPERTY.T99RM_PART_NO, FLEX_PROPERTY.T99RM_WALL_THICKNESS, FLEX_PROPERTY.T99RM_SURFACE_COVERAGE, FLEX_PROPERTY.T99RM_MATERIAL_COMPOSITION) },
            { CategoryType.ShrinkTube, With(Protection, FLEX_PROPERTY.ART_NR, FLEX_PROPERTY.SHRINK_RATIO, FLEX_PROPERTY.PROTECTION_SPECIFICATION) },
            { CategoryType.Tape, With(Protection, FLEX_PROPERTY.HFE, FLEX_PROPERTY.WIDTH, FLEX_PROPERTY.COLOR) },
            { CategoryType.Tie, With(Made, FLEX_PROPERTY.PC_DIAMETER, FLEX_PROPERTY.COLOR, FLEX_PROPERTY.MATERIAL_DESCRIPTION) },
            { CategoryType.Label, With(Made, FLEX_PROPERTY.T99RM_HPD_LABEL_COMMENT, FLEX_PROPERTY.T99RM_HPD_LABEL_TYPE, FLEX_PROPERTY.T99RM_LONG_TEXT) },
            { CategoryType.CrimpingApplicator, With(Made, FLEX_PROPERTY.T99RM_HPD_CRIMPAP_COMMENT1, FLEX_PROPERTY.T99RM_HPD_CRIMPAP_COMMENT2, FLEX_PROPERTY.T99RM_HPD_CRIMPAP_COMMENT3) },
            { CategoryType.CavityPlug, With(Made, FLEX_PROPERTY.T99RM_HPD_COLOR) },
            { CategoryType.CavitySeal, With(Made, FLEX_PROPERTY.T99RM_PART_NO, FLEX_PROPERTY.T99RM_HPD_COLOR) },
            { CategoryType.ManufacturingPart, Made }, { CategoryType.CrossReference, Made }, { CategoryType.ConnectorSpecification, Made }, { CategoryType.Manifold, Made },
            { CategoryType.PartsPerUnit, Made }, { CategoryType.CrimpingProcessModule, Made }, { CategoryType.CoreCrossSectionProcessingUnit, Made },
        };

        /// <summary>
        /// A new entity of the category, valid and Released as every new part, with the (empty)
        /// properties its kind carries; none for CategoryType.None.
        /// </summary>
        public static LibEntity CreateInstance(CategoryType type)
        {
            var part = new GenericPart(null, 0) { Category = new Category(type.ToString(), type), ValidationState = PartValidationState.Valid };
            FLEX_PROPERTY[] carried;
            foreach (var fp in Carried.TryGetValue(type, out carried) ? carried : Common)
                part.Properties[fp] = new Property(fp, new ValueHolder(""));
            part.Properties[FLEX_PROPERTY.PART_STATUS] = new Property(FLEX_PROPERTY.PART_STATUS, new ValueHolder((double)PartStatus.Released));
            return type == CategoryType.None ? null : new LibEntity(part);
        }
    }

    public partial class LibEntity
    {
        public PinInfoList Pins { get; private set; }
        public AttachedDocInfoList Documents { get; private set; }
        public RenderableList Graphics3D { get; } = new RenderableList();

        /// <summary>Reads the pin list, the attached documents with their bytes and the 3D scene through the storage.</summary>
        public void Load(int fid, IStorageRead storage, object context)
        {
            Pins = FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "pin_list")) as PinInfoList ?? new PinInfoList();
            Documents = FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "Attached_Doc")) as AttachedDocInfoList ?? new AttachedDocInfoList();
            foreach (var doc in Documents)
                doc.Data = doc.Data ?? storage.StorageGetDataBuffer(fid, "Attached_Doc" + doc.Id);
            Dictionary<string, string> errors;
            if (storage.StorageGetDataBuffer(fid, "NEW_SER_FLAG") != null && storage.StorageGetDataBuffer(fid, "NEW_SER_POOL") != null)
                LibPartLoader.LoadEntityGraphics3D(this, new LoadingContext("Load"), fid, storage, Graphics3D, false, out errors);
        }
    }
}

namespace QUADATO.Harness.Core.Settings
{
    /// <summary>Library-wide drawing settings.</summary>
    public partial class LibrarySettings
    {
        public static LibrarySettings Instance { get; } = new LibrarySettings();
        public ValueHolder PinSize { get; set; } = new ValueHolder(2.0);
        public Color DefaultColor { get; set; } = Color.Gray;
        public Color PinColor { get; set; } = Color.Gold;
    }
}

namespace QUADATO.Harness.Core.Monolithic.Logic
{
    public static partial class ControlSceneManager
    {
        /// <summary>Marks a part whose scene is stored in the chunk format of SceneLoaderStd.</summary>
        public static readonly byte[] NEW_SER_FLAG_BIN = { 1 };
        /// <summary>The (empty) shared-geometry pool of such a part.</summary>
        public static readonly byte[] NEW_SER_POOL_BIN = { 0, 0, 0, 0 };
    }
}

namespace QUADATO.Harness.Core.ModelData { public static partial class ModelDataNamespace { } }
