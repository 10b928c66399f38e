// Stand-in for host chunk names, category groups, function definitions and small helpers the master-data library calls.
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.PlatformCore.Enums;

namespace QUADATO.Harness.Core
{
    public enum LibraryProviderType { STANDARD = 0, SQL = 1, CLOUD = 2 }

    /// <summary>Marks a chunk that only some providers keep.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ProviderSpecific : Attribute
    {
        public ProviderSpecific(LibraryProviderType chunkType) { ChunkType = chunkType; }
        public LibraryProviderType ChunkType { get; }
    }

    /// <summary>Names of part chunks; a name ending in '_' stands for a family of numbered chunks.</summary>
    public static class Chunks
    {
        public const string PinList = "pin_list";
        public const string SuperpinInfo = "superpin_info";
        public const string CableStructure = "cable_structure";
        public const string Compositions = "compositions";
        public const string AttachedDoc = "Attached_Doc";
        public const string MainStruct = "MainStruct";
        public const string MainStructNodes = "MainStructNodes";
        public const string MainStructGeometries = "MainStructGeometries";
        public const string NewSerFlag = "NewSerFlag";
        public const string Imported3DFlag = "Imported3DFlag";
        [ProviderSpecific(LibraryProviderType.SQL)] public const string FtMap = "FT_map";
        public const string Bitmap = "bitmap_";

        public static bool IsDynamic(string chunk) { return chunk != null && chunk.EndsWith("_"); }
    }

    public static class CategoryTypeExtension
    {
        /// <summary>The category types that any of the filters takes.</summary>
        public static IEnumerable<CategoryType> GetTypes(params Func<CategoryType, bool>[] filters)
        {
            return Enum.GetValues(typeof(CategoryType)).Cast<CategoryType>().Distinct().Where(t => filters.Any(f => f(t)));
        }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    using QUADATO.Harness.Core.Props;

    public static partial class MasterDataAreaExtensions
    {
        public static bool EmptyOrAny<T>(this IEnumerable<T> items, Func<T, bool> predicate) { return !items.Any() || items.Any(predicate); }
        public static T[] ToOneItemArray<T>(this T item) { return new[] { item }; }
        public static bool IsCloseToZero(this double value) { return Math.Abs(value) < 1e-9; }

        /// <summary>A file name with the characters a file system refuses replaced by '_'.</summary>
        public static string ToValidFileName(this string name) { return new string((name ?? "").Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()); }


        public static T? GetValueCast<T>(this IDictionary<string, object> dict, string key) where T : struct
        {
            object v;
            if (dict == null || !dict.TryGetValue(key, out v) || v == null) return null;
            if (v is T) return (T)v;
            try { return (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch { return null; }
        }

        public static T? GetValueCast<T>(this IDictionary<string, string> dict, string key) where T : struct
        {
            string v;
            if (dict == null || !dict.TryGetValue(key, out v) || v == null) return null;
            try { return (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch { return null; }
        }
    }
}

namespace QUADATO.Harness.Core.Extensions
{
    public static partial class CategoryGroupExtensions
    {
        public static string GetString<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) { TValue v; return dict != null && dict.TryGetValue(key, out v) ? v?.ToString() : null; }
        private static bool In(CategoryType t, params CategoryType[] set) { return set.Contains(t); }
        public static bool IsInConnectorGroup(this CategoryType t) { return In(t, CategoryType.Connector, CategoryType.ConnectorSpecification, CategoryType.Housing); }
        public static bool IsInCableGroup(this CategoryType t) { return In(t, CategoryType.ElectricalCoreCable, CategoryType.FlatRibbonCable); }
        public static bool IsInLeadingPartGroup(this CategoryType t) { return t == CategoryType.SingleWire || t.IsInCableGroup(); }
        public static bool IsInSpecialComponentGroup(this CategoryType t) { return In(t, CategoryType.ElectricalComponent, CategoryType.Fuse, CategoryType.Light, CategoryType.Capacitor, CategoryType.Resistor, CategoryType.SymbolPart); }
        public static bool IsIn2DElementGroup(this CategoryType t) { return In(t, CategoryType.Label, CategoryType.WireMarker, CategoryType.LabelOrTied); }
        public static bool IsInSurfaceProtectionGroup(this CategoryType t) { return In(t, CategoryType.FlexibleTube, CategoryType.BraidedSleeve, CategoryType.ShrinkTube, CategoryType.Tape, CategoryType.PartitionProtection, CategoryType.InsulationMaterial); }
        public static bool IsInAssemblyGroup(this CategoryType t) { return In(t, CategoryType.Bundle, CategoryType.BundleComponent, CategoryType.Manifold); }
        public static bool IsInPartGroup(this CategoryType t)
        {
            return In(t, CategoryType.ManufacturingPart, CategoryType.InstallationMaterial, CategoryType.GluePart, CategoryType.Compound, CategoryType.Clip, CategoryType.Tie, CategoryType.GroundingClamp,
                CategoryType.WorkMaterial, CategoryType.SealingComponent, CategoryType.CavityPlug, CategoryType.CavitySeal, CategoryType.WireEndProcessingComponent, CategoryType.WireTerminal, CategoryType.Splice, CategoryType.CrimpingApplicator, CategoryType.Part);
        }
        public static bool IsInternalType(this CategoryType t) { return In(t, CategoryType.AccessoryList, CategoryType.Material, CategoryType.Pattern, CategoryType.None, CategoryType.Unknown, CategoryType.Unspecified); }

    }
}

namespace QUADATO.Harness.Common
{
    public static partial class Log
    {
        public static void Error(string format, params object[] args) { Console.Error.WriteLine("[error] " + (args.Length == 0 ? format : string.Format(format, args))); }
    }
}

namespace QUADATO.Harness.Common.LrsSystem
{
    public partial class LRS
    {
        /// <summary>The display text of an enum value: the stand-in has no texts and gives its name.</summary>
        public string GetEnum(string ns, Enum value) { return value.ToString(); }
    }
}

namespace QUADATO.Harness.Core.Utils
{
    using QUADATO.Harness.Core.Props;

    public static partial class Utils
    {
        public static bool ParseDate(string text, ref ValueHolder holder)
        {
            var vh = new ValueHolder();
            if (!ValueHolder.ParseDate(text, vh)) return false;
            holder = vh;
            return true;
        }
    }
}

namespace QUADATO.Harness.Core.Library
{
    using QUADATO.Harness.Common;

    public static class ConvertProp
    {
        /// <summary>A base-unit value as text in the given unit, with its unit name if asked, cut to maxLen.</summary>
        public static string ValueToStringWithoutRounding(float value, UNIT_CLASS cls, int unit, int maxLen, bool includeUnit)
        {
            var c = cls.ToUnitClass();
            var u = c.Find((UNIT)unit) ?? c.DefaultUnit;
            var s = c.ValueToUnit(value, (int)u.UnitID).ToString(System.Globalization.CultureInfo.InvariantCulture) + (includeUnit && u.Name.Length > 0 ? " " + u.Name : "");
            return s.Length > maxLen ? s.Substring(0, maxLen) : s;
        }
    }
}

namespace QUADATO.Harness.PlatformCore.FunctionDefinitions
{
    /// <summary>A pin function: category, group and id, fixed or variable pin count.</summary>
    public partial class FunctionDefinition
    {
        public int Category { get; set; }
        public int Group { get; set; }
        public int Id { get; set; }
        public bool IsVariable { get; set; }
        public int PinCountConductorWire { get; set; } = 1;
    }

    public static partial class FunctionDefinitionFactory
    {
        /// <summary>The definition of a category/group/id triple; none for negative numbers. Terminal rows have a variable pin count.</summary>
        public static FunctionDefinition GetFunctionDefinition(int category, int group, int id, bool withVariable = false)
        {
            if (category < 0 || group < 0 || id < 0) return null;
            return new FunctionDefinition { Category = category, Group = group, Id = id, IsVariable = withVariable && (FuncDefCategory)category == FuncDefCategory.Terminal };
        }
    }
}

namespace QUADATO.Harness.PlatformCore
{
    using QUADATO.Harness.Core.Collections;

    public static class GenderQuerrySupport
    {
        public static readonly DictionaryBidirectional<Gender, FuncDefId> GenderConversion = Conversion();

        private static DictionaryBidirectional<Gender, FuncDefId> Conversion()
        {
            var d = new DictionaryBidirectional<Gender, FuncDefId>();
            d.Add(Gender.Male, FuncDefId.ConnectorMale); d.Add(Gender.Female, FuncDefId.ConnectorFemale); d.Add(Gender.Default, FuncDefId.ConnectorHermaphrodite);
            return d;
        }

        public static bool IsMaleFunctionDefinition(int category, int group, int id) { return (FuncDefId)id == FuncDefId.ConnectorMale; }
        public static bool IsFemaleFunctionDefinition(int category, int group, int id) { return (FuncDefId)id == FuncDefId.ConnectorFemale; }
        public static bool IsHermaphroditeFunctionDefinition(int category, int group, int id) { return (FuncDefId)id == FuncDefId.ConnectorHermaphrodite; }
    }
}

namespace QUADATO.Harness.Common.DataStructures
{
    [Serializable]
    public class Pair<TFirst, TSecond>
    {
        public Pair() { }
        public Pair(TFirst first, TSecond second) { First = first; Second = second; }
        public TFirst First { get; set; }
        public TSecond Second { get; set; }
    }
}

namespace QUADATO.Harness.Core.Collections
{
    public partial class DictionaryBidirectional<TFirst, TSecond>
    {
        public bool ContainsSecond(TSecond second) { TFirst f; return TryGetBySecond(second, out f); }
        public void RemoveBySecond(TSecond second) { TFirst f; while (TryGetBySecond(second, out f)) RemoveByFirst(f); }
        public void Clear() { foreach (var f in _byFirst.Keys.ToList()) RemoveByFirst(f); }
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    /// <summary>Wire sizes: core cross-section in mm² against diameter in m.</summary>
    public static partial class Wire
    {
        public static double ConvertDiameterToCoreSize(double diameter) { var mm = diameter * 1000; return Math.PI * mm * mm / 4; }
        public static double ConvertCoreSizeToDiameter(double coreSize) { return Math.Sqrt(4 * coreSize / Math.PI) / 1000; }
    }
}

namespace QUADATO.Harness.MathLib
{
    /// <summary>A closed interval [Min, Max].</summary>
    public struct Range<T> where T : IComparable<T>
    {
        public Range(T min, T max) { Min = min; Max = max; }
        public T Min { get; }
        public T Max { get; }
        public bool ContainsValue(T value) { return value.CompareTo(Min) >= 0 && value.CompareTo(Max) <= 0; }
    }
}

namespace QUADATO.Harness.MathLib.Extensions
{
    public static partial class DoubleExtensions
    {
        public static bool EqualsWithEps(this double a, double b, double eps) { return Math.Abs(a - b) <= eps; }
    }
}

namespace QUADATO.Harness
{
    /// <summary>Typed enum helpers (found from every namespace below QUADATO.Harness).</summary>
    public static class Enum<T>
    {
        public static IEnumerable<T> GetValues() { return Enum.GetValues(typeof(T)).Cast<T>(); }
        public static bool IsDefined(T value) { return Enum.IsDefined(typeof(T), value); }
        public static bool IsDefined(int value) { return Enum.GetValues(typeof(T)).Cast<object>().Any(v => Convert.ToInt32(v) == value); }
    }
}

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum SpliceType { None = 0 }
    public enum ConnectorOptions { None = 0 }
}

namespace QUADATO.Harness.Core.LibEntities
{
    public static partial class Wire
    {
        /// <summary>True when the outer diameter (m) is at least the diameter of the core size (mm²), which is given back.</summary>
        public static bool CheckOuterDiameterVSCoreSize(double outerDiameter, double coreSize, out double coreDiameter)
        {
            coreDiameter = ConvertCoreSizeToDiameter(coreSize);
            return outerDiameter >= coreDiameter;
        }
    }

    public partial class Category
    {
        /// <summary>True when the list holds a category of this path and type.</summary>
        public static bool TestCatType(Library.CategoryList list, string path, CategoryType type) { return list.Any(c => c.Path == path && c.Type == type); }
    }
}

namespace QUADATO.Harness.Common
{
    /// <summary>Marks a class meant to exist once; nothing reads it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SingletonAttribute : Attribute { }

    /// <summary>Names the service a class provides; nothing reads it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvidesAttribute : Attribute
    {
        public ProvidesAttribute(Type service, string name, string group) { Service = service; Name = name; Group = group; }
        public Type Service { get; }
        public string Name { get; }
        public string Group { get; }
    }
}

namespace QUADATO.Harness.Core.Appearance
{
    /// <summary>What materials and patterns share: identity, name and the chunk they are stored in.</summary>
    [Serializable]
    public abstract class AppearanceBase
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string ChunkName { get { return GetType().Name; } }
    }
}

namespace QUADATO.Harness.Core.Library.Interfaces
{
    public interface ICurrencyProvider { System.Collections.Generic.List<QUADATO.Harness.Common.Unit> GetCurrencyUnits(); }
    public interface ITransactionProvider { System.Data.IDbTransaction BeginTransaction(); }
    public interface ILibraryProviderWithCache { void ClearCache(); }
    public interface IProviderWithInternalCopy { void CopyPartInternal(QUADATO.Harness.Core.Common.GUIDVer orginalPartGuidVer, Library.GenericPart copyPart); }
}
