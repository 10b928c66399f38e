// Stand-in for the host's cable structures, pin groups, assemblies, serialization attributes and storage interfaces the master-data storage uses.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.Core.Common;

namespace QUADATO.Harness.Core.LibEntities
{
    /// <summary>A node of a cable's structure tree.</summary>
    [Serializable]
    public partial class CableEntity
    {
        public CableEntity() { }
        public CableEntity(string name, string guid) { Name = name; Guid = guid; }
        public string Name { get; set; }
        public string Guid { get; set; }
        public CableEntity Parent { get; set; }
        public List<CableEntity> Children { get; } = new List<CableEntity>();
        public int ChildCount { get { return Children.Count; } }
        public void Add(CableEntity child) { child.Parent = this; Children.Add(child); }
    }

    [Serializable] public partial class CableEntWireBase : CableEntity { public CableEntWireBase() { } public CableEntWireBase(string name, string guid) : base(name, guid) { } }
    [Serializable] public partial class CableEntWire : CableEntWireBase { public CableEntWire() { } public CableEntWire(string name, string guid) : base(name, guid) { } }
    [Serializable] public partial class CableEntShield : CableEntWireBase { public CableEntShield() { } public CableEntShield(string name, string guid) : base(name, guid) { } }
    [Serializable] public partial class CableEntRoot : CableEntity { }
    [Serializable] public partial class CableEntInsulator : CableEntity { }
    [Serializable] public partial class CableEntTwist : CableEntity { }

    public enum ConnectionType { Electrical = 1, Mechanical = 2, Optical = 3 }
    public enum RoutingDirection { Straight = 0, Left = 1, Right = 2, Up = 3, Down = 4 }
    public enum ConnectionCategory { Undefined = 0, Screw = 1, Spring = 2, Crimp = 3 }

    /// <summary>One connection point of a connector's pin pattern.</summary>
    [Serializable]
    public partial class ConnectorPinPatternItem
    {
        public int Id { get; set; }
        public string ConnectionPointDesignation { get; set; }
        public string PlugDesignation { get; set; }
        public int Level { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public MathLib.Point3 Position { get; set; }
        public MathLib.Point3 Offset { get; set; }
        public RoutingDirection RoutingDirection { get; set; }
        public MathLib.Vector3 Direction { get; set; }
        public float AdditionalLength { get; set; }
        public ConnectionCategory ConnectionCategory { get; set; }
        public string ConnectionDimension { get; set; }
        public float MinCrossSection { get; set; }
        public float MaxCrossSection { get; set; }
        public int MaxNumberOfConnections { get; set; }
        public bool DualSleevePrescribed { get; set; }
        public string MinAWG { get; set; }
        public string MaxAWG { get; set; }
        public string SocketSize { get; set; }
        public float MinTighteningTorque { get; set; }
        public float MaxTighteningTorque { get; set; }
        public float StrippingLength { get; set; }
        public string BusInterfaceName { get; set; }
    }

    /// <summary>The connection points of a connector, from the CAD macro (local) or the database.</summary>
    [Serializable]
    public partial class ConnectionPointsPattern
    {
        public ConnectionPointsPattern(bool useLocal, IEnumerable<ConnectorPinPatternItem> points) { UseLocal = useLocal; if (points != null) ConnectionPoints.AddRange(points); }
        public bool UseLocal { get; set; }
        public List<ConnectorPinPatternItem> ConnectionPoints { get; } = new List<ConnectorPinPatternItem>();
        public void AddConnectionPoint(ConnectorPinPatternItem item) { ConnectionPoints.Add(item); }
    }

    /// <summary>Pins that form one super pin.</summary>
    [Serializable]
    public partial class SuperPinInfo
    {
        public string ID { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public List<PinInfo> Pins { get; set; } = new List<PinInfo>();
    }

    /// <summary>One part of an assembly, named by GUID, part number and variant.</summary>
    [Serializable]
    public partial class AsmInfoPart
    {
        public string P_GUID { get; set; }
        public string PartNumber { get; set; }
        public string Variant { get; set; }
    }

    [Serializable] public partial class AsminfoListPart : List<AsmInfoPart> { }

    [Serializable]
    public partial class Composition
    {
        public Composition() { }
        public Composition(string name) { Name = name; }
        public string Name { get; set; }
        public AsminfoListPart Parts { get; set; } = new AsminfoListPart();
    }

    [Serializable] public partial class CompositionList : List<Composition> { }

    public struct PartGuidVariant
    {
        public PartGuidVariant(string guid, string variant) { Guid = guid; Variant = variant; }
        public string Guid { get; }
        public string Variant { get; }
    }

    public struct PartNameVariant
    {
        public PartNameVariant(string name, string variant) { Name = name; Variant = variant; }
        public string Name { get; }
        public string Variant { get; }
    }
}

namespace QUADATO.Harness.Core.Library
{
    [Serializable]
    public partial class GUIDVerLinkEntryList : List<GUIDVerLinkEntry>
    {
        public GUIDVerLinkEntryList() { }
        public GUIDVerLinkEntryList(IEnumerable<GUIDVerLinkEntry> links) : base(links) { }
    }

    /// <summary>How the category tree of a library is built.</summary>
    public partial class CategoryViewSettings
    {
    }
}

namespace QUADATO.Harness.Core.Collections
{
    /// <summary>Pairs of a first and a second value, looked up from either side; several seconds per first.</summary>
    [Serializable]
    public partial class DictionaryMultiMap<TFirst, TSecond>
    {
        private Dictionary<TFirst, List<TSecond>> _byFirst = new Dictionary<TFirst, List<TSecond>>();
        private Dictionary<TSecond, List<TFirst>> _bySecond = new Dictionary<TSecond, List<TFirst>>();

        protected void InitDicts(int capacity) { _byFirst = new Dictionary<TFirst, List<TSecond>>(capacity); _bySecond = new Dictionary<TSecond, List<TFirst>>(capacity); }

        private static void AddTo<TK, TV>(Dictionary<TK, List<TV>> d, TK k, TV v) { List<TV> l; if (!d.TryGetValue(k, out l)) d[k] = l = new List<TV>(); l.Add(v); }

        public virtual void Add(TFirst first, TSecond second) { AddTo(_byFirst, first, second); AddTo(_bySecond, second, first); }

        public virtual void RemoveByFirst(TFirst first)
        {
            List<TSecond> seconds;
            if (!_byFirst.TryGetValue(first, out seconds)) return;
            _byFirst.Remove(first);
            foreach (var s in seconds) { _bySecond[s].Remove(first); if (_bySecond[s].Count == 0) _bySecond.Remove(s); }
        }

        public virtual void RemoveBySecond(TSecond second)
        {
            List<TFirst> firsts;
            if (!_bySecond.TryGetValue(second, out firsts)) return;
            _bySecond.Remove(second);
            foreach (var f in firsts) { _byFirst[f].Remove(second); if (_byFirst[f].Count == 0) _byFirst.Remove(f); }
        }

        public IEnumerable<TSecond> GetByFirst(TFirst first) { List<TSecond> l; return _byFirst.TryGetValue(first, out l) ? l : Enumerable.Empty<TSecond>(); }
        public IEnumerable<TFirst> GetBySecond(TSecond second) { List<TFirst> l; return _bySecond.TryGetValue(second, out l) ? l : Enumerable.Empty<TFirst>(); }
        public bool ContainsFirst(TFirst first) { return _byFirst.ContainsKey(first); }
        public bool ContainsSecond(TSecond second) { return _bySecond.ContainsKey(second); }
        public virtual IEnumerable<TFirst> GetAllFirst() { return _byFirst.Keys; }
        public virtual IEnumerable<TSecond> GetAllSecond() { return _bySecond.Keys; }
    }
}

namespace QUADATO.Harness.Common.Persistence
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SerializedClassAttribute : Attribute { public SerializedClassAttribute(string name) { Name = name; } public string Name { get; } }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializedAttribute : Attribute { public SerializedAttribute(string name) { Name = name; } public string Name { get; } }

    public interface ICustomSerializable { }
}

namespace QUADATO.Harness.Core.Interfaces
{
    public interface IStorageLogicWithImportableGeometry
    {
        GeometryImportStatus GeometryNotImportedImportStatus { get; }
        GeometryImportStatus ImportStatus { get; set; }
    }

    public interface IStorageLogicWithImportableGeometryFallbackGeometry<out T>
    {
        T CreateFallbackGeometry(object loadingContext, int fid, IDbTransaction transaction);
    }

    public interface IStorageLogicWithImportableGeometryBBoxCached
    {
        MathLib.Geometries.Box ImportedGeometryBoundingBox { get; set; }
    }

    public interface ICachedStorage
    {
        bool IsChunkCached(int fid, string name);
        bool IsChunkInPermanentStorage(int fid, string name);
    }

    public interface IStorageWithFidMap
    {
        int FidToFakeFid(int fid);
        int FakeFidToFid(int fakeFid);
    }

    public interface IStorageWithGeometryImport
    {
        GeometryImportStatus GetImportStatus(int fid);
        void RemoveImportStatus(int fid);
        bool StorageIs3DGeometryImported(int fid);
    }
}
