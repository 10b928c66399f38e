// Stand-in for host members the master-data library calls on the host's pins, parts, links, categories, settings, files and renderables.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.Core.Constants
{
    public static class Constants
    {
        public const string EmptyGuid = "{00000000-0000-0000-0000-000000000000}";
        public static readonly DateTime Default1900DateTime = new DateTime(1900, 1, 1);
    }
}

namespace QUADATO.Harness.Core.Common
{
    public partial class GUIDVer
    {
        public const int MAX_VER = int.MaxValue;
        public static GUIDVer Empty { get { return new GUIDVer(Constants.Constants.EmptyGuid, 0); } }
    }


    [Serializable] public partial class GUIDVerList : List<GUIDVer> { }


    public static class VersionPropGenerator
    {
        public static int GetDefaultVersionValue() { return 1000000; }
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    public partial class PinInfo
    {
        public List<GUIDVer> WireTerminals { get; set; } = new GUIDVerList();
        public List<GUIDVer> Seals { get; set; } = new GUIDVerList();
        public GUIDVerClass Plug { get; set; }
        public Color Color { get; set; }
        public int HpdLink { get; set; }
        public PinType PinType { get; set; }
        public bool Enabled { get; set; } = true;
        public string Level { get; set; } = "";
        public string PlugDesignation { get; set; } = "";
        public string ContactCoilIndex { get; set; } = "";
        public int FunctionDefinitionCategory { get; set; } = -1;
        public int FunctionDefinitionGroup { get; set; } = -1;
        public int FunctionDefinitionId { get; set; } = -1;
        public int FunctionDefinitionRowOrder { get; set; }
        public int FunctionDefinitionPinOrder { get; set; }
        public ValueHolder WireAddOnLen { get; set; }
        public ValueHolder StripLength { get; set; }
        public string ConnectionPointDesignationString { get { return string.Join(",", ConnectionPointDesignations); } }
        public bool HasAssignedFunctionDefinition() { return FunctionDefinitionCategory >= 0 && FunctionDefinitionGroup >= 0 && FunctionDefinitionId >= 0; }
        /// <summary>Pins named as fuses get the fuse pin type.</summary>
        public void FuseProperties(PinType pinTypeForNaming) { PinType = pinTypeForNaming; }

        public PinInfo Clone(bool newId)
        {
            var c = (PinInfo)MemberwiseClone();
            c.ConnectionPointDesignations = new StringList(ConnectionPointDesignations);
            if (newId) c.ID = Guid.NewGuid().ToString("B").ToUpperInvariant();
            return c;
        }
    }

    public partial class PinInfoList
    {
        /// <summary>The lowest pin number among the pins whose names start with the prefix and go on with a number.</summary>
        public int LowestPinNo(string prefix)
        {
            var numbers = this.Select(p => p.Name ?? "").Where(n => n.StartsWith(prefix)).Select(n => { int i; return int.TryParse(n.Substring(prefix.Length), out i) ? i : int.MaxValue; }).ToList();
            return numbers.Count == 0 ? 1 : numbers.Min();
        }
    }

    public partial class AttachedDocInfo
    {
        public string Description { get; set; }
        public Core.MultiLanguage.MultiLangString DescriptionMultiLang { get; set; }
        public string UrlTranslated { get { return Url; } }
    }

    public partial class LibEntity
    {
        /// <summary>Parts counted by length (wires, cables, tubes) rather than by pieces.</summary>
        public bool IsNotCountable() { var t = ExportGenericPart()?.PartType; return t == CategoryType.SingleWire || t == CategoryType.ElectricalCoreCable || t == CategoryType.FlatRibbonCable || t == CategoryType.FlexibleTube || t == CategoryType.ShrinkTube || t == CategoryType.Tape; }
    }

    public static partial class LibEntityFactory
    {
        public static LibEntity CreateInstance(GenericPart part) { return new LibEntity(part); }
    }

    public partial class CableEntity
    {
        public void AddRange(IEnumerable<CableEntity> children) { foreach (var c in children.ToList()) Add(c); }
        public void Remove(CableEntity child) { if (Children.Remove(child)) child.Parent = null; }
        public IEnumerable<CableEntity> ChildrenFlat() { return Children.SelectMany(c => new[] { c }.Concat(c.ChildrenFlat())); }
        public bool IsOfType<T>() { return this is T; }
        public bool OfTypeExact<T>() { return GetType() == typeof(T); }
        public MathLib.Styling.FlexColor Color { get; set; }
        /// <summary>Outer diameter (m) of the bundle: the largest wire diameter times the count's packing factor.</summary>
        public float ComputeOutsideDiameter()
        {
            var wires = ChildrenFlat().OfType<CableEntWireBase>().ToList();
            if (wires.Count == 0) return 0;
            var d = wires.Max(w => w.OutDiameter_VH?.NumVal ?? 0);
            return (float)(wires.Count == 1 ? d : d * (1 + 2 / Math.Sqrt(3)) * Math.Sqrt(wires.Count / 3.0));
        }
    }

    public partial class CableEntWireBase
    {
        public string ID { get { return Guid; } }
        public string ColorCode { get; set; } = "";
        public Property CoreSize { get; set; } = new Property(FLEX_PROPERTY.CORE_DIAMETER, new ValueHolder());
        public Property OutsideDiameter { get; set; } = new Property(FLEX_PROPERTY.PC_DIAMETER, new ValueHolder());
        public ValueHolder CoreSize_VH { get { return CoreSize?.ValueHolder; } }
        public bool IsShield { get { return this is CableEntShield; } }
    }

    public partial class CableEntWire
    {
        public Property Insulation { get; set; } = new Property(FLEX_PROPERTY.HALOGEN_OFF, new ValueHolder(false));
    }

    public partial class CableEntShield
    {
        public bool ActAsWire { get; set; }
    }

    public static partial class Wire { }
}

namespace QUADATO.Harness.Core.Library
{
    public partial class GenericPart
    {
        public string GetErp() { return Properties[FLEX_PROPERTY.T99RM_ERP_NUMBER]?.ValueHolder?.StrVal ?? ""; }
        public bool HasBomUnit { get; set; }
    }

    public partial class GUIDVerLinkEntry
    {
        /// <summary>Same target (GUID or name and variant) and the same kind of link.</summary>
        public bool EqualsSpecial(GUIDVerLinkEntry o, bool ignoreGuid = false, bool ignoreVersion = true, bool ignoreCount = true, bool ignorePlacement = true)
        {
            return o != null && (ignoreGuid || GUID == o.GUID) && PartName == o.PartName && Variant == o.Variant && Category == o.Category && Type == o.Type
                && (ignoreVersion || Version == o.Version) && (ignoreCount || Count_Unit == o.Count_Unit) && (ignorePlacement || Placement == o.Placement);
        }
    }

    public partial class CategoryDynamic
    {
        public CategoryDynamic(string name, PartQueryExpression query) : base(name, CategoryType.Part) { PartQuery = query ?? new PartQueryExpression(); }
        public PartQueryExpression PartQuery { get; set; } = new PartQueryExpression();
        /// <summary>The names of the tree levels down to this category.</summary>
        public List<string> TreeLevels { get; set; } = new List<string>();
    }

    /// <summary>A node of a category tree built from property values; its path gives a category.</summary>
    public partial class CategoryDynamicTreeItem
    {
        public CategoryDynamicTreeItem(CategoryDynamicTreeItem parent, string name, Property data)
        {
            Parent = parent; Name = name; Data = data;
            parent?.Children.Add(this);
        }
        public CategoryDynamicTreeItem Parent { get; }
        public string Name { get; }
        public Property Data { get; }
        public List<CategoryDynamicTreeItem> Children { get; } = new List<CategoryDynamicTreeItem>();
        public bool DataEquals(CategoryDynamicTreeItem o) { return o != null && Name == o.Name && Data?.PropDef?.Name == o.Data?.PropDef?.Name; }
        /// <summary>Drops children without a name.</summary>
        public void PruneChildren() { Children.RemoveAll(c => c.Name == null); Children.ForEach(c => c.PruneChildren()); }

        /// <summary>One category per node below the root, its query the conditions on the path, all of which hold.</summary>
        public IEnumerable<CategoryDynamic> GetCategoryTree()
        {
            foreach (var child in Children)
            {
                var path = new List<CategoryDynamicTreeItem>();
                for (var n = child; n != null && n.Parent != null; n = n.Parent) path.Insert(0, n);
                var query = new PartQueryExpression();
                query.Add(new Term(path.Select(n => new Clause(n.Data, n.Data.PropDef.DataType == typeof(string) ? Comparation.LIKE : Comparation.Equal)))); // text is equal by LIKE
                // A category below a part-type level is of that type.
                var typeNode = path.LastOrDefault(n => n.Data?.PropDef == SystemPropertiesIds.PartType);
                yield return new CategoryDynamic(string.Join("\\", path.Select(n => n.Name)), query) { TreeLevels = path.Select(n => n.Name).ToList(), Type = typeNode == null ? CategoryType.Part : (CategoryType)(int)typeNode.Data.ValueHolder.NumVal };
                foreach (var c in child.GetCategoryTree()) yield return c;
            }
        }
    }

    /// <summary>Builds and filters category trees of parts.</summary>
    public static partial class Categories
    {
        public static string GetCategoryName(Property prop) { return prop?.ValueHolder?.StrVal ?? ""; }

        public static IEnumerable<GenericPart> FilterParts(IEnumerable<GenericPart> parts, Expression expression)
        {
            return expression == null ? parts : parts.Where(p => p != null && expression.Matches(p));
        }

        /// <summary>Categories below parent, one per distinct value of each level among the parts.</summary>
        public static IEnumerable<CategoryDynamic> GetCategoryTree(IEnumerable<GenericPart> parts, PropDef[] levels, CategoryDynamic parent)
        {
            var root = new CategoryDynamicTreeItem(null, null, null);
            foreach (var part in parts)
            {
                var node = root;
                foreach (var level in levels)
                {
                    var prop = part.Properties[level.Name];
                    if (prop == null) continue;
                    var name = GetCategoryName(prop);
                    node = node.Children.FirstOrDefault(c => c.Name == name && c.Data.PropDef.Name == level.Name) ?? new CategoryDynamicTreeItem(node, name, prop);
                }
            }
            foreach (var cat in root.GetCategoryTree())
            {
                if (parent != null)
                {
                    cat.PartQuery.PropertyPart.Single().InsertRange(0, parent.PartQuery.SelectMany(t => t));
                    cat.TreeLevels.InsertRange(0, parent.TreeLevels);
                    cat.Path = string.IsNullOrEmpty(parent.Path) ? cat.Path : parent.Path + "\\" + cat.Path;
                }
                yield return cat;
            }
        }
    }

    public partial class PropertyCollection
    {
        public bool TryGetValue(PropID id, out Property p) { p = this[id.Name]; return p != null; }
        public Property this[PropID id] { get { return this[id.Name]; } set { if (value == null) _items.Remove(id.Name); else _items[id.Name] = value; } }
    }

    public partial interface IDataUpgradeManager
    {
        bool RequiresUpdate(int propsVersion, int dataVersion);
    }
}

namespace QUADATO.Harness.Core.Logic
{
    public partial class PartQueryExpression
    {
        /// <summary>True when a clause of the expression asks for this category type.</summary>
        public bool ContainsCategory(CategoryType type)
        {
            return this.SelectMany(t => t).Any(c => c.Property?.PropDef?.Name == FLEX_PROPERTY.Category_Type.ToString() && (int)(c.Property.ValueHolder?.NumVal ?? -1) == (int)type);
        }
    }

    public static partial class QueryExtensions
    {
        public static List<GenericPart> FilterParts(this IEnumerable<GenericPart> parts, CategoryDynamic category)
        {
            return category == null ? parts.ToList() : parts.FilterParts(category.PartQuery);
        }

        public static IEnumerable<CategoryDynamic> GetCategoryTree(this IEnumerable<GenericPart> parts, IEnumerable<PropDef> levels)
        {
            return Categories.GetCategoryTree(parts, levels.ToArray(), null);
        }
    }
}

namespace QUADATO.Harness.Core.Props
{
    public partial class PropDef
    {
        public bool IsEmptyType { get { return (Type & ~(PROP_TYPE.User_Property | PROP_TYPE.CUSTOM | PROP_TYPE.RUNTIME)) == PROP_TYPE.STRING; } }
        public override bool Equals(object obj) { var o = obj as PropDef; return o != null && o.Name == Name; }
        public override int GetHashCode() { return (Name ?? "").GetHashCode(); }
    }

    public partial class PropDefArray
    {
        private readonly Dictionary<string, PropDef> _user = new Dictionary<string, PropDef>();
        public void Load() { }
        public IEnumerable<PropDef> Iterator { get { return GetSystemPropDefs().Concat(_user.Values); } }
        public PropDef GetProperty(FLEX_PROPERTY fp) { return this[fp]; }

        /// <summary>The definition of that name: a system one, else a user one made on first request.</summary>
        public PropDef this[PROP_TYPE type, string name, UNIT_CLASS unitClass]
        {
            get
            {
                FLEX_PROPERTY fp;
                if (Enum.TryParse(name, out fp) && Enum.IsDefined(typeof(FLEX_PROPERTY), fp)) return this[fp];
                PropDef pd;
                if (!_user.TryGetValue(name, out pd)) _user[name] = pd = new PropDef(unitClass, name, type | PROP_TYPE.User_Property);
                return pd;
            }
        }
    }

    public partial class ValueHolder
    {
        public ValueHolder SetUp(bool value) { NumVal = value ? 1 : 0; StrVal = value ? "1" : "0"; return this; }
        public ValueHolder SetUpEnum(Enum value, string ns) { NumVal = Convert.ToDouble(value); StrVal = value.ToString(); return this; }
    }

    public partial class Property
    {
        public Property(PropDef def) : this(def, new ValueHolder()) { }
        public Property(UNIT_CLASS unitClass, string name, PROP_TYPE type, bool userDefined) : this(new PropDef(unitClass, name, userDefined ? type | PROP_TYPE.User_Property : type)) { }
        public bool IsUserDefined { get { return PropDef?.IsUserDefined ?? false; } }
        public bool IsEmptyType { get { return PropDef?.IsEmptyType ?? true; } }
        public void Set(int index, string value) { ValueHolder = ValueHolder ?? new ValueHolder(); ValueHolder.StrVal = value; }
        /// <summary>Reads a text: a number (with its unit) where it reads as one, else the text.</summary>
        public bool Parse(string text)
        {
            double d;
            var number = double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
            ValueHolder = number ? new ValueHolder(d, text.Trim()) : new ValueHolder(text ?? "");
            return true;
        }
        public Property WithSetUpStrVal() { SetUpStrVal(); return this; }
        public static explicit operator float(Property p) { return (float)(p?.ValueHolder?.NumVal ?? 0); }
    }
}

namespace QUADATO.Harness.Core.Settings
{
    public partial class GraphicsSettings3D { public PlatformCore.DriverType DisplayDriver { get; set; } = PlatformCore.DriverType.Software; }

    public partial class CommonSettings
    {
        public Library.CategoryViewSettings CategoryTreeLevels { get; set; } = new Library.CategoryViewSettings();
        public GraphicsSettings3D GraphicsSettings3D { get; } = new GraphicsSettings3D();
    }

    public partial class Settings
    {
        public static CommonSettings Common { get; } = new CommonSettings();
        /// <summary>The file of the library connection in use; none here.</summary>
        public static string GetActualLibrary() { return null; }
    }

    public partial class LibrarySettings
    {
        public Color SuperPinColor { get; set; } = Color.Orange;
        public Exchange.QuadatoProducts PreferredLicenseType { get; set; }
    }
}

namespace QUADATO.Harness.PlatformCore
{
    public enum DriverType { Software = 0, OpenGL = 1, DirectX = 2 }
}

namespace QUADATO.Harness.Common
{
    public static partial class Log
    {
        public static void StartTaskGroup(string text) { Console.Error.WriteLine("[log] " + text); }
        public static void EndTaskGroup() { }
    }

    public static partial class RedPillMod
    {
        public static bool IsActive { get { return false; } }
    }
}

namespace QUADATO.Harness.Common.LrsSystem
{
    public partial class LRS
    {
        public static LRS Instance { get { return Singleton<LRS>.Instance; } }
        public string this[string ns, string key] { get { return key; } }
        public string GetEnum<T>(string ns, T value) { return value.ToString(); }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    using QUADATO.Harness.Core.Collections;

    public static partial class MasterDataAreaExtensions
    {
        public static int FirstUnusedValue(this HashSet<int> used) { int i = 1; while (used.Contains(i)) i++; return i; }
        public static IEnumerable<T> ExactType<T>(this IEnumerable<object> items) { return items.Where(x => x != null && x.GetType() == typeof(T)).Cast<T>(); }
        public static List<string> CloneAllInMemory(this IEnumerable<string> items) { return items.ToList(); }
        public static string Truncate(this string s, int maxLength, string ellipsis) { return s == null || s.Length <= maxLength ? s : s.Substring(0, maxLength - ellipsis.Length) + ellipsis; }
        public static string ToStringEx(this int? value, string nullText) { return value?.ToString() ?? nullText; }
        public static bool IsEmpty(this Guid g) { return g == Guid.Empty; }
        public static bool IsEmpty(this object o) { return o == null || (o is string s && s.Length == 0); }
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) { return items.GroupBy(key).Select(g => g.First()); }
        public static Dictionary<TKey, List<TValue>> ToDictionary<TKey, TValue>(this IEnumerable<IGrouping<TKey, TValue>> groups) { return groups.ToDictionary(g => g.Key, g => g.ToList()); }
        public static bool IsZero(this float f) { return Math.Abs(f) < 1e-6f; }
        public static bool FloatLessOrEqual(this float a, float b) { return a <= b + 1e-6f; }
        public static int GetMasterDataCopyOrder(this string chunk) { return chunk == Core.Chunks.FtMap ? 0 : 1; }
    }
}

namespace QUADATO.Harness.IO
{
    public static partial class FlexIOBase
    {
        public static string AddExtension(string name, string ext) { return name + "." + ext.TrimStart('.'); }
    }
}

namespace QUADATO.Harness.Common.Utils
{
    public static partial class IOTools
    {
        public static string GetExtensionSafe(string path) { try { return Path.GetExtension(path ?? "").TrimStart('.'); } catch (ArgumentException) { return ""; } }
    }
}

namespace QUADATO.Harness.Core.Utils
{
    public static partial class Utils
    {
        public static string NewGuidStr() { return Guid.NewGuid().ToString("N"); }
    }
}

namespace QUADATO.Harness.MathLib
{
    public partial struct Point3
    {
        public static Point3 Zero { get { return new Point3(0, 0, 0); } }
    }

    public partial struct Vector3
    {
        public Vector3(Point3 from, Point3 to) : this(to.X - from.X, to.Y - from.Y, to.Z - from.Z) { }
        public static Vector3 Invalid { get { return new Vector3(float.NaN, float.NaN, float.NaN); } }
        public static Vector3 UnitZ { get { return new Vector3(0, 0, 1); } }
        public float x { get { return X; } }
        public Vector3 ToNormalized() { var l = (float)Math.Sqrt(X * X + Y * Y + Z * Z); return l == 0 ? this : new Vector3(X / l, Y / l, Z / l); }
    }
}

namespace QUADATO.Harness.MathLib.Styling
{
    public partial struct FlexColor
    {
        public static FlexColor Blue { get { return new FlexColor { Argb = unchecked((int)0xFF0000FF) }; } }
    }
}
