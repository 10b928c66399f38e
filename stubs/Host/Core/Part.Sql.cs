// Stand-in for the host's part model members used by the SQL library (QUADATO.Harness.Core.Library, .Common, .Props).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.Core.Common
{
    [Serializable]
    public partial class StringList : List<string> { }

    public partial class PartVersion
    {
        public int Major { get { return Value / 1000000; } }
        public int Minor { get { return Value / RevisionBlock % 100; } }
        public int ToInt() { return Value; }
        public static bool SameMajorMinor(int a, int b) { return a / RevisionBlock == b / RevisionBlock; }
    }

    public enum UniquePartNameMethod { RandomValue, Counter }

    /// <summary>A part name at a major.minor version; equal when all three match.</summary>
    public partial class PartNameMinorMajorVer : IEquatable<PartNameMinorMajorVer>
    {
        public PartNameMinorMajorVer(string name, int minor, int major) { PartName = name; Minor = minor; Major = major; }
        public string PartName { get; set; }
        public int Minor { get; }
        public int Major { get; }

        /// <summary>A name not yet used at this version, at most maxLength long; null if none is found.</summary>
        public string GetUniquePartName(List<PartNameMinorMajorVer> used, int maxLength, UniquePartNameMethod method)
        {
            var rnd = new Random();
            for (int i = 1; i < 1000; i++)
            {
                string suffix = "_" + (method == UniquePartNameMethod.Counter ? i : rnd.Next(1000, 99999));
                string name = (PartName.Length + suffix.Length > maxLength ? PartName.Substring(0, maxLength - suffix.Length) : PartName) + suffix;
                if (!used.Contains(new PartNameMinorMajorVer(name, Minor, Major)))
                    return name;
            }
            return null;
        }

        public bool Equals(PartNameMinorMajorVer o) { return o != null && o.PartName == PartName && o.Minor == Minor && o.Major == Major; }
        public override bool Equals(object obj) { return Equals(obj as PartNameMinorMajorVer); }
        public override int GetHashCode() { return (PartName ?? "").GetHashCode() ^ Minor * 31 ^ Major * 997; }
    }
}

namespace QUADATO.Harness.Core.Library
{
    [Serializable]
    public partial class PartnameValue
    {
        public PartnameValue(string name, PartnameType type, string company) { Name = name; Type = type; Company = company; }
        public string Name { get; set; }
        public PartnameType Type { get; set; }
        public string Company { get; set; }
    }

    [Serializable]
    public partial class PartNameList : List<PartnameValue>
    {
        public void Add(string name, PartnameType type, string company) { Add(new PartnameValue(name, type, company)); }
    }

    public partial class GenericPart
    {
        public GenericPart() { }
        public int iTag { get; set; }
        public string Family { get; set; }
        public bool Bom { get; set; }
        public int PropsVersion { get; set; } = 9003;
        public int DataVersion { get; set; } = 9006;
        public PartValidationState ValidationState { get; set; }
        public bool IsVariant { get; set; }
        public string GroupId { get; set; }
        public bool Registered { get; set; }
        public StringList Tags { get; set; } = new StringList();
        public GUIDVerLinkEntryList Links { get; set; } = new GUIDVerLinkEntryList();
        public PartNameList PartNames { get; set; } = new PartNameList();

        /// <summary>The variants of one part share name and major.minor version.</summary>
        public string ComposeGroupId() { return Name + "_" + Version / PartVersion.RevisionBlock; }

        /// <summary>True when both parts hold the same property values.</summary>
        public bool VariantCommonPropertyEquals(GenericPart other)
        {
            return other != null && Properties.Count() == other.Properties.Count()
                && Properties.Values.All(p => other.Properties[p.PropDef.Name]?.ValueHolder?.StrVal == p.ValueHolder?.StrVal);
        }
    }

    public partial class PropertyCollection
    {
        public Property this[FLEX_PROPERTY fp]
        {
            get { return this[fp.ToString()]; }
            set { if (value == null) _items.Remove(fp.ToString()); else _items[fp.ToString()] = value; }
        }
    }

    /// <summary>A category whose path follows from its type (the root's path is empty).</summary>
    public partial class CategoryDynamic : Category
    {
        public CategoryDynamic(CategoryType type) : base(type == CategoryType.Root ? "" : type.ToString(), type) { }
    }

    /// <summary>Creates a query of the library for each search.</summary>
    public partial class QueryManager : IQueryManager
    {
        private readonly Func<ILibraryQuery> _create;
        public QueryManager(Func<ILibraryQuery> create) { _create = create; }
        public ILibraryQuery CreateQuery() { return _create(); }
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
}

namespace QUADATO.Harness.Core.Props
{
    public partial class PropDef
    {
        public static implicit operator PropDef(FLEX_PROPERTY fp) { return PropDefArray.Instance[fp]; }
    }

    public static partial class PropDefExtensions
    {
        public static FLEX_PROPERTY GetFlexProperty(this PropDef pd) { return PropDefArray.Instance.GetFlexProperty(pd); }
    }

    /// <summary>Identity of a property definition: name, type and unit class.</summary>
    public partial class PropID
    {
        public string Name { get; set; }
        public PROP_TYPE Type { get; set; }
        public UNIT_CLASS Class { get; set; }
        public static explicit operator PropID(PropDef pd) { return new PropID { Name = pd.Name, Type = pd.Type, Class = pd.Unit_Class }; }
        public static bool operator ==(PropDef pd, PropID id) { return !ReferenceEquals(pd, null) && !ReferenceEquals(id, null) && pd.Name == id.Name && pd.Type == id.Type && pd.Unit_Class == id.Class; }
        public static bool operator !=(PropDef pd, PropID id) { return !(pd == id); }
    }

    public partial class ValueHolder
    {
        public ValueHolder(double num, double numLower, string str, int unit, int fmt) : this(num) { NumVal_Lower = numLower; StrVal = str; UNIT = unit; ValFormat = fmt; }
        public double NumVal_Lower { get; set; }
        public int UNIT { get; set; }
        public int ValFormat { get; set; }
    }

    /// <summary>Named flags kept with a property.</summary>
    [Serializable]
    public partial class PropertyTag : Dictionary<string, object>
    {
        public PropertyTag() { }
        protected PropertyTag(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        public T? GetValue<T>(string key) where T : struct { object v; return TryGetValue(key, out v) && v is T ? (T)v : (T?)null; }
        public void SetValue(string key, object value) { this[key] = value; }
    }

    public partial class Property
    {
        public PropertyTag Tag { get; } = new PropertyTag();
        public bool IsEnumType { get { return PropDef.Type.HasFlag(PROP_TYPE.ENUM) || PropDef.Type.HasFlag(PROP_TYPE.ENUM_TABLE); } }

        /// <summary>Gives an enum value its text: the number as invariant text when none is set.</summary>
        public void SetUpStrVal()
        {
            if (string.IsNullOrEmpty(ValueHolder.StrVal))
                ValueHolder.StrVal = ValueHolder.NumVal.ToString(CultureInfo.InvariantCulture);
        }
    }
}

namespace QUADATO.Harness.Core.Utils
{
    public static partial class Utils
    {
        public static string Real2Str(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        public static ValueHolder GetVersionVH(int version) { return new ValueHolder((double)version); }
        public static int IncrementBuildVersion(int version) { return version + 1; }
    }
}

namespace QUADATO.Harness.Common
{
    public static partial class Enum<T> where T : struct
    {
        public static bool IsDefined(T value) { return Enum.IsDefined(typeof(T), value); }
    }

    public static partial class Log
    {
        public static void WriteVerbose(string format, params object[] args) { }
    }

    public static partial class RedPillMod
    {
        public static void Fail(string a, string b, bool c = false) { Console.Error.WriteLine("[fail] " + a + " " + b); }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class SqlAreaCollectionExtensions
    {
        /// <summary>True when any of the given flags is set.</summary>
        public static bool TestFlag(this Enum value, Enum flags) { return (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0; }
        public static bool IsEmpty<T>(this ICollection<T> items) { return items.Count == 0; }
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<Tuple<TKey, TValue>> pairs) { return pairs.ToDictionary(p => p.Item1, p => p.Item2); }
        public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> items, IComparer<T> comparer) { return items.OrderBy(x => x, comparer); }

        /// <summary>Aggregate that gives default(T) for no items.</summary>
        public static T AggregateSafe<T>(this IEnumerable<T> items, Func<T, T, T> f) { var list = items.ToList(); return list.Count == 0 ? default(T) : list.Aggregate(f); }
    }
}

namespace QUADATO.Harness.Core.Library.Collections
{
    public partial class GenericPartDict : IAddable<GenericPart>
    {
        public void Add(GenericPart part) { this[part.GuidVer] = part; }
    }
}
