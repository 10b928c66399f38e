// Stand-in for further host members the master-data storage and processors call: memory chunk files, function definitions, 3D import, the CAD bridge, the licence, exceptions and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.PlatformCore.Enums;

namespace QUADATO.Harness.Core.Serialization.FlexStream
{
    using QUADATO.Harness.Core.Serialization.Interfaces;

    public partial class FlexFile
    {
        private bool _closed;
        public FlexStreamHeaderEntry GetHeaderEntry(string name)
        {
            byte[] d;
            return _normal.TryGetValue(name, out d) || _fast.TryGetValue(name, out d) ? new FlexStreamHeaderEntry { Length = d.Length } : null;
        }
        public string TempPath { get { return Path.GetTempPath(); } }
        public bool IsFileClosed { get { return _closed; } }
        public void RemoveChunk(string name) { _normal.Remove(name); _fast.Remove(name); }
        public void ActivateDefragmentOnFlush() { }
        partial void OnClosed();
    }
}

namespace QUADATO.Harness.Common.Persistence.Serialization
{
    public static partial class Serializer
    {
        public static T Deserialize<T>(Stream stream, SerializeFormat format, bool strict) { return Deserialize<T>(stream, format); }
    }
}

namespace QUADATO.Harness.Core.Collections
{
    public partial class DictionaryBidirectional<TFirst, TSecond>
    {
        public int Count { get { return _byFirst.Count; } }
    }

    public partial class DictionaryMultiMap<TFirst, TSecond>
    {
        public int GetCountOfKeys() { return _byFirst.Count; }
        public bool TryGetByFirst(TFirst first, out List<TSecond> seconds) { return _byFirst.TryGetValue(first, out seconds); }
        public bool TryGetBySecond(TSecond second, out TFirst first)
        {
            List<TFirst> firsts;
            first = default(TFirst);
            if (!_bySecond.TryGetValue(second, out firsts) || firsts.Count == 0) return false;
            first = firsts[0];
            return true;
        }
        /// <summary>Removes the seconds paired with this first.</summary>
        public virtual void ClearSecond(TFirst first) { foreach (var s in GetByFirst(first).ToList()) RemoveBySecond(s); }
    }

}

namespace QUADATO.Harness.Core.Common
{
    /// <summary>A tree whose nodes are reached by key paths; values sit on nodes.</summary>
    public partial class Tree<TKey, TValue>
    {
        private readonly Dictionary<TKey, Tree<TKey, TValue>> _children = new Dictionary<TKey, Tree<TKey, TValue>>();
        private readonly List<TValue> _values = new List<TValue>();

        public void Add(IEnumerable<TKey> path, TValue value)
        {
            var node = this;
            foreach (var key in path)
            {
                Tree<TKey, TValue> next;
                if (!node._children.TryGetValue(key, out next)) node._children[key] = next = new Tree<TKey, TValue>();
                node = next;
            }
            node._values.Add(value);
        }

        /// <summary>The values on nodes without children.</summary>
        public IEnumerable<TValue> GetLeafs()
        {
            return _children.Count == 0 ? _values : _children.Values.SelectMany(c => c.GetLeafs());
        }
    }
}

namespace QUADATO.Harness.Core.Common
{
    public static class Constant
    {
        public static class Common
        {
            public static class IntProperty { public static readonly int Zero = 0; public static readonly int MinusOne = -1; }
        }
    }
}

namespace QUADATO.Harness.Core.Common.EntityTreeTraversers
{
    public static class EntityTreeTraverser
    {
        /// <summary>Visits the entity and all entities below it, depth first.</summary>
        public static void ForEach(CableEntity root, Action<CableEntity> action)
        {
            if (root == null) return;
            action(root);
            foreach (var c in root.Children.ToList()) ForEach(c, action);
        }
    }
}

namespace QUADATO.Harness.Core.Library.Exceptions
{
    public class LibraryProviderNotSupportMasterException : Exception
    {
        public LibraryProviderNotSupportMasterException() : base("The library needs a commercial licence.") { }
    }

    public class LibraryProviderDbCorruptedException : Exception
    {
        public LibraryProviderDbCorruptedException(string message) : base(message) { }
    }
}

namespace QUADATO.Harness.Core.Lampy
{
    /// <summary>The licence. The stand-in has no commercial licence, ever.</summary>
    public class Lamparna
    {
        public static Lamparna Instance { get; } = new Lamparna();
        public bool IsCommercial() { return false; }
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    public partial class CableEntity
    {
        public string Tag { get { return _tag; } set { _tag = value; } }
        private string _tag;
    }

    public partial class CableEntWireBase
    {
        public ValueHolder OutDiameter_VH { get { return OutsideDiameter?.ValueHolder; } set { OutsideDiameter = new Property(FLEX_PROPERTY.PC_DIAMETER, value); } }
    }

    public partial class PinInfo
    {
        public bool Customized { get; set; }
    }

    public partial class AsmInfoPart
    {
        public string Name { get; set; }
        public string R_GUID { get; set; }
        public int Version { get; set; }
        public Point3 Pos { get; set; }
    }

    public partial class ConnectionPointsPattern
    {
        public ValueHolder OverallCrossSection { get; set; }
    }

    public partial class ConnectorPinPatternItem
    {
        public ValueHolder AdditionalLengthVH { get { return new ValueHolder(AdditionalLength, AdditionalLength.ToString(System.Globalization.CultureInfo.InvariantCulture)) { UNIT = (int)QUADATO.Harness.Common.UNIT.MM }; } }
        public ValueHolder StrippingLengthVH { get { return new ValueHolder(StrippingLength, StrippingLength.ToString(System.Globalization.CultureInfo.InvariantCulture)) { UNIT = (int)QUADATO.Harness.Common.UNIT.MM }; } }
        public Point3 PositionWithOffset { get { return new Point3(Position.X + Offset.X, Position.Y + Offset.Y, Position.Z + Offset.Z); } }
    }

    public enum PinGender { Pin = 0, PlugPin = 1, SocketPin = 2 }
    public enum PhyType { Pin = 0, ReducePin = 1 }

    public static class CategoryTypeHelper
    {
        public static string GetTranslatedPlural(CategoryType type) { return type + "s"; }
    }
}

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum CableType { BASIC = 0, SHIELDED = 1 }
}

namespace QUADATO.Harness.Core.Library
{
    public partial class GUIDVerLinkEntryList
    {
        /// <summary>The links with equal target and kind merged into one, their counts added.</summary>
        public IEnumerable<GUIDVerLinkEntry> IteratorGrouped
        {
            get
            {
                return this.GroupBy(l => new { l.GUID, l.PartName, l.Variant, l.Category, l.Type, l.Placement })
                    .Select(g => { var f = g.First(); return new GUIDVerLinkEntry(f.GUID, f.PartName, f.Variant, f.Version, f.Category, f.Type, g.Sum(x => x.Count_Unit), f.Unit, f.Placement); });
            }
        }
    }

    public partial class CategoryViewSettings
    {
        public List<PropDef> TreeLevels { get; set; } = new List<PropDef>();
    }
}

namespace QUADATO.Harness.Core.Props
{
    public partial class PropDef
    {
        private string _id;
        /// <summary>The stored id of the definition; system definitions are known by name.</summary>
        public string ID { get { return _id ?? (IsUserDefined ? null : Name); } set { _id = value; } }
    }

    public static partial class SystemPropertiesIds
    {
        public const FLEX_PROPERTY Name = FLEX_PROPERTY.PartName;
        public const FLEX_PROPERTY PartType = (FLEX_PROPERTY)76;
    }
}

namespace QUADATO.Harness.PlatformCore.FunctionDefinitions
{
    public partial class FunctionDefinition
    {
        /// <summary>The connection points of the definition, one per pin.</summary>
        public ConnectionPoint[] ConnectionPoints { get; set; } = { new ConnectionPoint { Name = "1" } };

        public static PinType GetPinTypeForNamingFromCategory(int category) { return (FuncDefCategory)category == FuncDefCategory.Terminal ? PinType.Terminal : PinType.Male; }
        public PinType GetPinTypeForNamingFromCategory() { return GetPinTypeForNamingFromCategory(Category); }

        public bool HasTheSameGender(Gender gender)
        {
            var own = PlatformCore.GenderQuerrySupport.GenderConversion.TryGetBySecond((FuncDefId)Id, out var g) ? g : Gender.Undefined;
            return own == Gender.Undefined || gender == Gender.Undefined || own == gender;
        }
    }

    public static partial class FunctionDefinitionFactory
    {
        public static FunctionDefinition GetFunctionDefinition(PinInfo pin, bool withVariable)
        {
            return pin == null ? null : GetFunctionDefinition(pin.FunctionDefinitionCategory, pin.FunctionDefinitionGroup, pin.FunctionDefinitionId, withVariable);
        }
    }

    public class ConnectionPoint
    {
        public string Name { get; set; }
        public Generated.Pin.ConnPointType Type { get; set; }
    }

    namespace Generated
    {
        public static class Pin
        {
            public enum PiGender { None = 0, Male = 1, Female = 2 }
            public enum ConnPointType { ConnPointStandard = 0, ConnPointOptional = 1 }
            public enum FdId { Undefined = 0, Pin = 1, PlugPin = 2, SocketPin = 3 }
        }
    }
}

namespace QUADATO.Harness.Core.Interfaces
{
    /// <summary>The short forms the host offers for storages opened by file id.</summary>
    public static partial class StorageShortForms
    {
        public static void StorageSaveImmediately(this IStorage storage, int fid, string name, byte[] data) { storage.StorageSaveImmediately(fid, name, data, false); }
        public static void StorageClose(this IStorage storage, int fid) { storage.StorageClose(fid, true); }
        public static void StorageClose(this IStorageRead storage, int fid) { storage.StorageClose(fid, false); }
        public static IEnumerable<string> StorageGetAllParts(this IStorageRead storage, int fid) { return storage.StorageGetAllParts(fid, false); }
    }
}

namespace QUADATO.Harness.Graphics
{
    public static partial class LibPartLoader
    {
        /// <summary>Loads the entity's data through the provider's storage and saves it back.</summary>
        public static void ForceLibEntityLoadSave(LibEntity entity, Core.Library.Interfaces.ILibraryProvider provider) { }
    }
}

namespace QUADATO.Harness.Graphics.GraphicsControls
{
    using QUADATO.Harness.Graphics.Geometrics;
    using QUADATO.Harness.Graphics.LoadContext;

    /// <summary>An off-screen control that renders a scene; none is registered here.</summary>
    public interface IGraphicsControlForImport3DPreview : IDisposable
    {
        SceneNode SceneNode { get; }
        void SetLoadingContext(LoadingContext context);
        void Init();
        void Render();
    }

    public static class GraphicCtrlLoader
    {
        public static string Plugin { get; private set; }
        public static void ChangePlugin(string plugin) { Plugin = plugin; }
    }
}

namespace QUADATO.Harness.PlatformCore.Helpers
{
    public static class DefaultGraphics { public const string Plugin = "Software"; }
}

namespace QUADATO.Harness.Graphics.Importers
{
    using QUADATO.Harness.Core.Exchange;
    using QUADATO.Harness.Graphics.Geometrics;
    using QUADATO.Harness.Graphics.Interfaces;
    using QUADATO.Harness.Graphics.LoadContext;

    /// <summary>Reads 3D files into a scene; the stand-in reads none and reports the failure.</summary>
    public static class Importer3D
    {
        public static IEnumerable<ImportedGeometry> ImportFiles(string[] files, IImport3DWithProgressEvent importer, LoadingContext context, Style style)
        {
            if (importer != null) importer.OperationResult = ExchangeResult.Failed;
            return Enumerable.Empty<ImportedGeometry>();
        }
    }

    /// <summary>What an import gives: the root renderable of the file and its scene node.</summary>
    public class ImportedGeometry
    {
        public Renderables.Common.BaseRenderable_New Renderable { get; set; }
        public SceneNode SceneNode { get; set; }
        public void RegisterRenderables() { if (Renderable != null && !SceneNode.Renderable.Contains(Renderable)) SceneNode.Renderable.Add(Renderable); }
        public void Finish() { }
    }
}

namespace QUADATO.Harness.Graphics.Interfaces
{
    using QUADATO.Harness.Core.Exchange;

    public partial interface IImport3DWithProgressEvent
    {
        ExchangeResult OperationResult { get; set; }
        void SetShowProgress(bool show);
    }
}

namespace QUADATO.Harness.Core.Exchange
{
    public enum ExchangeResult { Ok = 0, Failed = 1, Cancelled = 2 }
}

namespace QUADATO.Harness.PlatformCore.PlatformApi
{
    using QUADATO.Harness.Core.Platform;

    /// <summary>
    /// The bridge to the external CAD platform. None is installed here: it writes no STEP files,
    /// reads no macros and knows no connection points.
    /// </summary>
    public class PlatformBridgeApi
    {
        public static string GetTempDir() { return Path.GetTempPath(); }
        public bool GetStepOfAPart(string partNumber, string dir, string baseName, Connection connection) { return false; }
        public void SetQuadatoBinPath(string path) { BinPath = path; }
        public string BinPath { get; private set; }
        public Quadato3DMacro ReadQuadatoMacro(string partNumber, string macroLocation, Connection connection) { return null; }
        public ConnectionPointsPattern GetLocalConnectionPoints(string macro) { return null; }
    }

    public static class PlatformUtils
    {
        public static List<string> SupportedVariants { get; } = new List<string>();
        /// <summary>Installed platform variants and their bin folders; none here.</summary>
        public static List<Tuple<System.Version, string>> GetQuadatoBinPaths() { return new List<Tuple<System.Version, string>>(); }
    }

    public static class Logger
    {
        public static void WriteError(string text) { Console.Error.WriteLine("[error] " + text); }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class MasterDataAreaExtensions
    {
        public static string ToStringEx(this string value, string nullText) { return value ?? nullText; }
    }
}
