// Stand-in for the host's library model (QUADATO.Harness.Core.Library and its sub-namespaces):
// connections, parts, categories, the provider contracts and the plug-in loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.Core.Library
{
    /// <summary>Settings of a connection: a string-keyed map where a missing key reads as null.</summary>
    [Serializable]
    public partial class StdProviderSettings : Dictionary<string, object>
    {
        public StdProviderSettings() { }
        protected StdProviderSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public new object this[string key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }

        public string GetString(string key, string def = "") { return this[key]?.ToString() ?? def; }
    }

    /// <summary>Names the plug-in assembly and provider of a library, with the provider's settings.</summary>
    [Serializable]
    public partial class Connection
    {
        public Connection(string assemblyFile, string pluginName)
        {
            AssemblyFile = assemblyFile;
            PluginName = pluginName;
        }

        public string AssemblyFile { get; }
        public string PluginName { get; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
        public StdProviderSettings AditionalInfo { get; } = new StdProviderSettings();

        /// <summary>Writes the connection to its Path, where one is set.</summary>
        public void Save()
        {
            if (!string.IsNullOrEmpty(Path))
                File.WriteAllBytes(Path, FileManager.SerializeObject(this));
        }

        public static Connection LoadFromFile(string path)
        {
            if (path == null) return null; // no library file in use
            var cn = (Connection)FileManager.DeserializeObject(File.ReadAllBytes(path));
            cn.Path = path;
            return cn;
        }
    }

    /// <summary>
    /// The host's library system: loads the provider that a connection names from its plug-in
    /// assembly and keeps it as the active one.
    /// </summary>
    public static partial class LibrarySystem
    {
        public static ILibraryProvider Provider { get; set; }
        public static ILibraryProvider ProviderWrite { get; set; }
        public static bool ShouldRaiseExceptions { get; set; }

        /// <summary>Creates the class in the connection's assembly whose PluginName matches.</summary>
        public static ILibraryProviderRead CreateProvider(Connection cn)
        {
            var file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cn.AssemblyFile);
            var asm = Assembly.LoadFrom(file);
            // Providers name themselves by a PluginName property (IPluginDescriptor's, or their own).
            foreach (var type in asm.GetTypes().Where(t => !t.IsAbstract && typeof(ILibraryProviderRead).IsAssignableFrom(t) && t.GetProperty("PluginName") != null && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var candidate = Activator.CreateInstance(type);
                if ((string)type.GetProperty("PluginName").GetValue(candidate) == cn.PluginName)
                    return (ILibraryProviderRead)candidate;
            }
            throw new LibraryProviderConnectionException("No provider named " + cn.PluginName + " in " + cn.AssemblyFile);
        }

        /// <summary>Loads the provider, makes a writable one the active Provider and connects it.</summary>
        public static ILibraryProviderRead Open(Connection cn, bool readOnly)
        {
            var provider = CreateProvider(cn);
            if (provider is ILibraryProvider)
                Provider = ProviderWrite = (ILibraryProvider)provider;
            provider.Connect(cn, readOnly);
            return provider;
        }
    }

    [Flags]
    public enum SupportedFeatures { None = 0, Cloud = 1, Partnames = 2, Version = 4, AccessoryList = 8, VariantLinks = 16, Bom = 32, Tags = 64, PartRevision = 128, AppearanceMaterial = 256, AppearancePattern = 512, BinaryData = 1024, PartVariants = 2048, PartFamilies = 4096, CanSaveMacro = 8192, CanSavePartAttachments = 16384, CanSavePartData = 32768, ExtendedUpgradeFrom530 = 65536, GenericPartNameUnique = 131072 }

    [Flags]
    public enum UpgradeType { None = 0, LowLevelUpgrade = 1, LowLevel = LowLevelUpgrade, HighLevelUpgrade = 2, HighLevel = HighLevelUpgrade, Low = LowLevelUpgrade, High = HighLevelUpgrade, Both = LowLevelUpgrade | HighLevelUpgrade }

    public enum CanUsePartNameResult { PartNameIsUnique, Ok = PartNameIsUnique, PartNameConflict, DifferentPart = PartNameConflict, PartNameVariantConflict, SamePartReference, Yes = PartNameIsUnique, CAN_USE_PART_NAME = PartNameIsUnique, ERROR_PART_NAME_ALREADY_USED_FOR_ANOTHER_PART = PartNameConflict, ERROR_VARIANT_NAME_ALREADY_USED_FOR_ANOTHER_SAME_PART = PartNameVariantConflict, Part = 4 }

    public partial class CategoryList : List<Category> { }

    public partial class PartNameGuidVerCat
    {
        public PartNameGuidVerCat(string name, string variant, string guid, int version, CategoryType type)
        {
            Name = name; Variant = variant; GUID = guid; Version = version; Type = type;
        }
        public string Name { get; }
        public string Variant { get; }
        public string GUID { get; }
        public int Version { get; }
        public CategoryType Type { get; }
    }

    /// <summary>A part's library data: identity, name, category and properties.</summary>
    [Serializable]
    public partial class GenericPart
    {
        public GenericPart(string guid, int version) { ID = guid; Version = version; }
        public string ID { get; set; }
        public int Version { get; set; }
        public GUIDVer GuidVer { get { return new GUIDVer(ID, Version); } }
        public string Name { get { return PartNames.MainName; } set { PartNames.MainName = value; } }
        public Category Category { get; set; }
        public PropertyCollection Properties { get; } = new PropertyCollection();
    }

    [Serializable]
    public partial class PropertyCollection : IEnumerable<KeyValuePair<PropID, Property>>
    {
        private readonly Dictionary<string, Property> _items = new Dictionary<string, Property>();
        public void Add(Property p) { _items[p.PropDef.Name] = p; }
        public IEnumerable<Property> Values { get { return _items.Values; } }
        public Property this[string name] { get { Property p; return _items.TryGetValue(name, out p) ? p : null; } }
        public IEnumerator<KeyValuePair<PropID, Property>> GetEnumerator() { return _items.Values.Select(p => new KeyValuePair<PropID, Property>((PropID)p.PropDef, p)).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace QUADATO.Harness.Core.Library.Collections
{
    using QUADATO.Harness.Core.Library;

    public partial class GenericPartList : List<GenericPart> { }
    public partial class GenericPartDict : Dictionary<GUIDVer, GenericPart> { }
}

namespace QUADATO.Harness.Core.Library.Interfaces
{
    using QUADATO.Harness.Core.Library;

    public interface IPluginDescriptor
    {
        string PluginName { get; }
        string PluginDescription { get; }
        int PluginVersion { get; }
    }

    public interface ILibraryCompressable
    {
        void RepairAndCompress();
    }

    public interface IFlexContainerStorage
    {
        bool StorageCopyDataLibImportPartUpgrade(GUIDVer source, GUIDVer target);
    }

    public interface IQueryManager { }

    public interface ILibrarySystemSettings
    {
        Connection ExportConnection();
        void LoadFromConnection(Connection cn);
        bool ValidateData(StringBuilder message);
        bool AllowCreateNew { set; }
        bool AllowOpen { set; }
        bool ReadOnly { set; }
    }

    public interface ILibraryProviderRead
    {
        IStorageRead StorageRead { get; }
        Connection ActiveConnection { get; }
        bool IsLibraryReadOnly { get; }
        SupportedFeatures SupportedFeatures { get; }
        IQueryManager Queries { get; }
        void Connect(Connection cn, bool isReadOnly);
        bool IsConnected();
        List<PropDef> GetAllProperties();
        List<string> GetAllFamilies();
        List<string> GetAllCompanies();
        List<PartNameGuidVerCat> GetAllPartNames();
        GenericPart GetPart(GUIDVer gv);
        ILibrarySystemSettings GetSystemSettings();
        IEnumerable<Material> GetAllMaterials();
        IEnumerable<Pattern> GetAllPatterns();
        Material GetMaterial(Guid uid);
        Pattern GetPattern(Guid uid);
        bool GetCategories(CategoryList categoryList, params CategoryType[] categoryTypes);
        Category GetCategory(string path);
        bool CategoryExist(Category category);
    }

    public interface ILibraryProvider : ILibraryProviderRead, IDisposable
    {
        bool GetParts(string uname, GenericPartList list);
        GenericPart GetHighestVersionPart(string guid);
        void RegisterPart(GenericPart part);
        void UpdatePart(GenericPart part, GenericPart origPart = null);
        void UpdatePartVersion(GUIDVer gv, int newver);
        void RemovePart(GenericPart part, bool removeLinks);
        void RelinkParts(GenericPart newPart, List<GenericPart> parts);
        void MergePart(GenericPart existingPart, GenericPart newPart, IStorage storage);
        bool RegisterMaterial(Material m);
        bool RegisterPattern(Pattern m);
        bool UpdateMaterial(Material m);
        bool UpdatePattern(Pattern m);
        bool DeleteMaterial(Material m);
        bool DeletePattern(Pattern m);
        void RegisterCategory(Category cat);
        void RemoveCategory(Category c);
        bool ChangeCategoryType(Category category);
        void UpdateCategoryName(string oldname, string newname);
        List<CategoryType> GetPartCategories(string partNumber, string partVariant);
        bool CanUseErp(string erp, GenericPart genericPart);
        CanUsePartNameResult CanUsePartName(string partName, string partVariant, GUIDVer guidVer, CategoryType type);
        bool CanUseNewVariantName(string partName, string partVariant, PartVersion version);
        double GetLastestAction();
        int GetPartCount(CategoryType type);
        List<string> GetAllTags();
        void DeleteTag(string tag);
        bool LockLibrary();
        bool IsSaveNeedAfterLoad(LibEntity entity);
    }

    /// <summary>The in-memory library the host resolves from its IoC container.</summary>
    public interface IMemoryLibraryProvider : ILibraryProvider
    {
        void Clear();
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    using QUADATO.Harness.Core.Library;

    [Serializable]
    public partial class Category
    {
        public Category() { }
        public Category(string path, CategoryType type) { Path = path; Type = type; }
        public string Path { get; set; }
        public CategoryType Type { get; set; }
    }

    public enum CategoryType { None = 0, Connector = 1, Wire = 2, Cable = 3, Terminal = 4, Root = 5, Closure = 6, Document = 7, Unknown = 8, UnidentifiedPartCategory = 9, Unspecified = 10, SymbolPart = 11, ElectricalComponent = 12, ElectricalCoreCable = 13, FlatRibbonCable = 14, SingleWire = 15, Splice = 16, InstallationMaterial = 17, WireEndProcessingComponent = 18, GluePart = 19, InsulationMaterial = 20, SealingComponent = 21, Fuse = 22, Light = 23, Capacitor = 24, Resistor = 25, ManufacturingPart = 26, Compound = 27, GroundingClamp = 28, LabelOrTied = 29, WireMarker = 30, WorkMaterial = 31, CrossReference = 32, ConnectorSpecification = 33, PartitionProtection = 34, FlexibleTube = 35, BundleComponent = 36, BraidedSleeve = 37, ShrinkTube = 38, Tape = 39, Tie = 40, Manifold = 41, Label = 42, CrimpingApplicator = 43, CavityPlug = 44, CavitySeal = 45, PartsPerUnit = 46, WireTerminal = 47, CrimpingProcessModule = 48, CoreCrossSectionProcessingUnit = 49, Bundle = 50, Clip = 51, File = 52, AccessoryList = 0x2000000F, _0x2000000F_AccessoryList = AccessoryList, HarnessDynamicCategories = 0x20000001, Material = 53, Pattern = 54, ProductGroup_SpecialParts = 57, Housing = 58, CompressPart = 59, CompressPartSpecial = 60, Part = 61, MANUFACTURER = 62, ACCESORY_LIST = AccessoryList, L_ACCESSORIELIST = AccessoryList, INVALID = 64, N_CABLE = ElectricalCoreCable, N_RIBBONCABLE = FlatRibbonCable, N_CONNECTOR = Connector, N_WIRE = SingleWire, N_SEAL = 70, MIXEDCOMPONENT = 71, AUXILIARYELECTRICALPART = 72, ASSEMBLY = 73, ADAPTER = 74, LINKINGADAPTER = 75, ELECTRICALCRIMP = 76, BLADE = 77, TUBECONNECTOR = 78, JUNCTION_HOUSING = 79, ELECTROMECHANIC = 80, N_SEALCOVER = 81, N_GROMMET = 82, N_SEALINGFOIL = 83, SURFACEPROTECTION = 84, TUBE = 85, LOOM = 86, BRAIDEDSLEEVE = 87, SHRINKINGTUBE = 88, TAPE = 89, CABLETIE = 90, N_INSERT = 91, N_LABEL = 92, APPLICATORTOOL = 93, CAVITYSEALPLUG = 94, CAVITYSEAL = 95, N_WIRETERMINAL = 96, WIRETERMINAL = WireTerminal, CUTTINGTOOL = 97, ARTICLE = 98, MOUNTINGMATERIAL = 99, MOUNTINGCLIP = 100, CRIMPING = 101, TABCONTACTSYSTEM_ASSEMBLY = 102, CAPACITOR = 103, RESISTOR = 104, FUSE = 105, LIGHT = 106, N_LOOM = 107, ASSEMBLYLIST = 108, NotAssigned = 109, DocumentFolder = 110, wireterminal = WireTerminal, splice = Splice, fixingplate = 111, shieldingplate = 112, distributionobject = 113, fuse = Fuse, terminal = Terminal, sensorswitchesandpushbuttons = 114, relaysandcontactors = 115, signalconversiondevices = 116, connectableobject = 117, none = None }

    /// <summary>A part with its data, as the host imports it.</summary>
    [Serializable]
    public partial class LibEntity
    {
        private readonly GenericPart _part;
        public LibEntity(GenericPart part) { _part = part; }
        public GUIDVer GuidVer { get { return _part.GuidVer; } }
        public GenericPart ExportGenericPart() { return _part; }
    }
}

namespace QUADATO.Harness.Core.Props
{
    [Serializable]
    public partial class PropDef
    {
        public PropDef(string name) { Name = name; }
        public string Name { get; set; }
    }

    [Serializable]
    public partial class ValueHolder
    {
        public ValueHolder(string value) { StrVal = value; }
        public ValueHolder(double value) { NumVal = value; StrVal = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        public string StrVal { get; set; }
        public double NumVal { get; set; }
    }

    [Serializable]
    public partial class Property
    {
        public Property(PropDef def, ValueHolder value) { PropDef = def; ValueHolder = value; }
        public PropDef PropDef { get; set; }
        public ValueHolder ValueHolder { get; set; }
    }
}

namespace QUADATO.Harness.Core.Utils
{
    public static partial class Utils
    {
        public static bool ObjectIs<T>(object obj) { return obj is T; }
    }
}

namespace QUADATO.Harness.Core.Library.Exceptions
{
    using System;

    public partial class LibraryProviderConnectionException : Exception
    {
        public LibraryProviderConnectionException(string message) : base(message) { }
    }
}

namespace QUADATO.Harness.Core.Constants
{
    public static partial class AdditionalInfoKeys
    {
        public const string CloudUrl = "CloudUrl";
        public const string DbName = "DbName";
        public const string NoGui = "NoGui";
        public const string NoSave = "NoSave";
        public const string Password = "Password";
        public const string ServerName = "ServerName";
        public const string UserName = "UserName";
        public const string WinAuthentification = "WinAuthentification";
    }
}
