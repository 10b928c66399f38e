// Stand-in for the host's library model (QUADATO.Harness.Core.Library, .Common, .LibEntities) as the XML library calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.Core.Library
{
    public partial class GenericPart
    {
        public string Family { get; set; }
        public bool Bom { get; set; }
        public int PropsVersion { get; set; } = 9003;
        public int DataVersion { get; set; } = 9006;
        public string Variant { get; set; }
        public PartValidationState ValidationState { get; set; }
        public string GroupId { get; set; }
        public PartNameList PartNames { get; set; } = new PartNameList();
        public GUIDVerLinkEntryList Links { get; set; } = new GUIDVerLinkEntryList();
        public StringList Tags { get; set; } = new StringList();
        public bool IsVariant { get; set; }
        public CategoryType PartType { get { return Category?.Type ?? CategoryType.None; } }

        /// <summary>Parts sharing name and major/minor version form one group (their variants).</summary>
        public string ComposeGroupId()
        {
            var v = PartVersion.FromInt(Version);
            return Name + "|" + v.Major + "." + v.Minor;
        }

        public LibEntity ToLibEntity() { return new LibEntity(this); }

        /// <summary>Name, category and ERP number are shared by all variants of a part.</summary>
        public bool VariantCommonPropertyEquals(GenericPart other)
        {
            return Name == other.Name && Equals(Category, other.Category)
                && Properties[FLEX_PROPERTY.ERP_Number]?.ValueHolder.StrVal == other.Properties[FLEX_PROPERTY.ERP_Number]?.ValueHolder.StrVal;
        }
    }

    public partial class PropertyCollection
    {
        public Property this[FLEX_PROPERTY fp]
        {
            get { return this[PropDefArray.Instance[fp].Name]; }
            set { if (value == null) _items.Remove(PropDefArray.Instance[fp].Name); else _items[PropDefArray.Instance[fp].Name] = value; }
        }
    }

    [Serializable]
    public partial class PartnameValue
    {
        public PartnameValue(string name, PartnameType type, string company) { Name = name; Type = type; Company = company; }
        public string Name { get; set; }
        public PartnameType Type { get; set; }
        public string Company { get; set; }
    }

    /// <summary>A part's names; the first is its main name (GenericPart.Name).</summary>
    [Serializable]
    public partial class PartNameList : List<PartnameValue>
    {
        public void Add(string name, PartnameType type, string company) { Add(new PartnameValue(name, type, company)); }

        public string MainName
        {
            get { return Count > 0 ? this[0].Name : null; }
            set { if (Count > 0) this[0].Name = value; else Add(value, default(PartnameType), ""); }
        }
    }

    [Serializable]
    public partial class GUIDVerLinkEntry
    {
        public GUIDVerLinkEntry(string guid, string partName, string variant, int version, LinkCategory category, LinkType type, double count, int unit, string placement)
        {
            GUID = guid; PartName = partName; Variant = variant; Version = version; Category = category; Type = type; Count_Unit = count; Unit = unit; Placement = placement;
        }
        public string GUID { get; set; }
        public string PartName { get; set; }
        public string Variant { get; set; }
        public int Version { get; set; }
        public LinkCategory Category { get; set; }
        public LinkType Type { get; set; }
        public double Count_Unit { get; set; }
        public int Unit { get; set; }
        public string Placement { get; set; }
    }

    /// <summary>A category whose path follows from its type (the root's path is empty).</summary>
    public partial class CategoryDynamic : Category
    {
        public CategoryDynamic(CategoryType type) : base(type == CategoryType.Root ? "" : type.ToString(), type) { }
    }

    /// <summary>Hands each call to the query the factory makes for a new BeginQuery.</summary>
    public partial class QueryManager : IQueryManager
    {
        private readonly Func<ILibraryQuery> _factory;
        private ILibraryQuery _query;
        public QueryManager(Func<ILibraryQuery> factory) { _factory = factory; }
        public void BeginQuery(PartQueryExpression query) { _query = _factory(); _query.BeginQuery(query); }
        public void ReloadQuery() { _query?.ReloadQuery(); }
        public IEnumerable<Category> GetCategories() { return _query?.GetCategories() ?? Enumerable.Empty<Category>(); }
        public IEnumerable<GenericPart> QueryParts(Category cat) { return _query?.QueryParts(cat) ?? Enumerable.Empty<GenericPart>(); }
    }

    public partial class UpgradePartData
    {
        public UpgradePartData(GenericPart part) { Part = part; }
        public GenericPart Part { get; }
    }

    public partial interface IDataUpgradeManager
    {
        void PrepareForUpgrade();
        List<GenericPart> FullUpgrade(UpgradePartData data, ILibraryProvider provider);
    }

    /// <summary>The host's part upgrader: brings a part's props and data to the current format and saves it.</summary>
    [IoCRegister(LifeDefinition.ByCall, typeof(IDataUpgradeManager))]
    public partial class DataUpgradeManager : IDataUpgradeManager
    {
        public const int CurrentPropsVersion = 9003, CurrentDataVersion = 9006;
        public void PrepareForUpgrade() { }
        public bool RequiresUpdate(int propsVersion, int dataVersion) { return propsVersion < CurrentPropsVersion || dataVersion < CurrentDataVersion; }

        public List<GenericPart> FullUpgrade(UpgradePartData data, ILibraryProvider provider)
        {
            var part = data.Part;
            if (part.PropsVersion < CurrentPropsVersion || part.DataVersion < CurrentDataVersion)
            {
                part.PropsVersion = Math.Max(part.PropsVersion, CurrentPropsVersion);
                part.DataVersion = Math.Max(part.DataVersion, CurrentDataVersion);
                provider.UpdatePart(part);
            }
            return new List<GenericPart>();
        }
    }
}

namespace QUADATO.Harness.Core.Library.Interfaces
{
    public interface ILibraryQuery
    {
        void BeginQuery(PartQueryExpression query);
        void ReloadQuery();
        IEnumerable<Category> GetCategories();
        IEnumerable<GenericPart> QueryParts(Category cat);
    }
}

namespace QUADATO.Harness.Core.Library.Exceptions
{
    public partial class LibraryProviderWrongVersionException : Exception
    {
        public LibraryProviderWrongVersionException() { }
        public LibraryProviderWrongVersionException(string message) : base(message) { }
    }

    public partial class FlexSecurityException : Exception
    {
        public FlexSecurityException() : base("Access denied") { }
    }
}

namespace QUADATO.Harness.Core.Common
{
    using QUADATO.Harness.Core.Library;

    public partial class GUIDVer
    {
        public GUIDVer(Guid guid, PartVersion version) : this(guid, version.Value) { }
        public Guid PartGuid { get { Guid g; return Guid.TryParse(GUID, out g) ? g : Guid.Empty; } }
        public PartVersion PartVersion { get { return PartVersion.FromInt(Version); } }
    }

    /// <summary>A reference to a part by GUID and version.</summary>
    [Serializable]
    public partial class GUIDVerClass
    {
        public GUIDVerClass() { }
        public GUIDVerClass(string guid, int version) { GUID = guid; Version = version; }
        public string GUID { get; set; }
        public int Version { get; set; }
    }

    [Serializable]
    public partial class StringList : List<string>
    {
        public StringList() { }
        public StringList(IEnumerable<string> items) : base(items) { }
    }

    public partial class PartNameMinorMajorVer : IEquatable<PartNameMinorMajorVer>
    {
        public PartNameMinorMajorVer(string partName, int minor, int major) { PartName = partName; Minor = minor; Major = major; }
        public string PartName { get; set; }
        public int Minor { get; }
        public int Major { get; }
        public bool Equals(PartNameMinorMajorVer o) { return o != null && PartName == o.PartName && Minor == o.Minor && Major == o.Major; }
        public override bool Equals(object obj) { return Equals(obj as PartNameMinorMajorVer); }
        public override int GetHashCode() { return (PartName ?? "").GetHashCode() ^ Minor ^ (Major << 8); }
    }

    public enum UniquePartNameMethod { ReplaceLettingLength, RandomValue, Counter }

    public static partial class PartNameHelperMethods
    {
        /// <summary>The name with the lowest "_N" suffix not yet taken in its version, cut to fit maxLength; null if none fits.</summary>
        public static string GetUniquePartName(this PartNameMinorMajorVer name, List<PartNameMinorMajorVer> existing, int maxLength, UniquePartNameMethod method)
        {
            for (int i = 1; i < 10000; i++)
            {
                var suffix = "_" + i;
                if (suffix.Length >= maxLength)
                    return null;
                var candidate = (name.PartName.Length + suffix.Length > maxLength ? name.PartName.Substring(0, maxLength - suffix.Length) : name.PartName) + suffix;
                if (!existing.Contains(new PartNameMinorMajorVer(candidate, name.Minor, name.Major)))
                    return candidate;
            }
            return null;
        }
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    using QUADATO.Harness.Core.Library;

    public partial class Category : IEquatable<Category>
    {
        public Category(CategoryType type) { Type = type; }
        public bool Equals(Category o) { return !ReferenceEquals(o, null) && Path == o.Path && Type == o.Type; }
        public override bool Equals(object obj) { return Equals(obj as Category); }
        public override int GetHashCode() { return (Path ?? "").GetHashCode() ^ (int)Type; }
    }

    public partial class LibEntityHD : LibEntity
    {
        public LibEntityHD(GenericPart part) : base(part) { }
        public bool HasHeavyData { get; set; }
    }

    public partial class WireTerminal : LibEntityHD
    {
        public WireTerminal(GenericPart part) : base(part) { }
    }
}

namespace QUADATO.Harness.Core.Library.Collections
{
    using QUADATO.Harness.Core.Library;

    public partial class GenericPartDict
    {
        public void Add(GenericPart part) { this[part.GuidVer] = part; }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    using QUADATO.Harness.Core.Common;
    using QUADATO.Harness.Core.LibEntities;

    public static partial class LibraryProviderExtensions
    {
        /// <summary>The lowest and highest version that differ from the given one only in the revision.</summary>
        public static (int, int) GetFullRevisionRange(this int version)
        {
            return PartVersion.FromInt(version).GetRevisionsRange();
        }

        public static bool IsNonpartCategoryType(this CategoryType type) { return type == CategoryType.HarnessDynamicCategories; }
    }
}
