// Stand-in for the host's 3D scene graph (QUADATO.Harness.Graphics.*): scene nodes with renderables,
// written as one serialized chunk into a part's storage and read back from it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.Graphics.LoadContext
{
    public partial class LoadingContext : IDisposable
    {
        public LoadingContext(string name) { Name = name; }
        public string Name { get; }
        public object InstanceMaterialResolver { get; set; }
        public void Dispose() { }
    }

    public partial class StdSystemMaterialStyleResolver { }
}

namespace QUADATO.Harness.Graphics.Renderables
{
    public partial class RenderableParams
    {
        public LoadingContext LoadingContext { get; set; }
    }

    /// <summary>Something drawn in the scene: a name, a colour and an id.</summary>
    [Serializable]
    public abstract partial class RenderableBase
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public string ID { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
    }

    [Serializable]
    public abstract partial class R3DPinBase : RenderableBase
    {
        protected R3DPinBase(Point3 center, float size) { Center = center; Size = size; }
        public Point3 Center { get; set; }
        public float Size { get; }

        /// <summary>Gives the pin the given id (a new one when it is empty).</summary>
        public void CreateNewID(bool deep, bool notify, string id) { ID = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("B").ToUpperInvariant() : id; }
    }

    public partial class RenderableList : List<RenderableBase> { }
}


namespace QUADATO.Harness.Graphics.Renderables.Lib3D
{
    /// <summary>A box from its origin corner and its size along X, Y and Z.</summary>
    [Serializable]
    public partial class R3DBox : QUADATO.Harness.Graphics.Renderables.Common.BaseRenderable_New
    {
        public R3DBox(Point3 origin, Vector3 size, Vector3 rotation, RenderableParams rp) { Origin = origin; Size = size; Rotation = rotation; }
        public Point3 Origin { get; }
        public Vector3 Size { get; }
        public Vector3 Rotation { get; }
    }

    [Serializable]
    public partial class R3DPin : R3DPinBase
    {
        public R3DPin(Point3 center, float size, Vector3 rotation, RenderableParams rp, PinType type) : base(center, size) { PinType = type; }
        public PinType PinType { get; }
    }
}

namespace QUADATO.Harness.Graphics.Geometrics
{
    /// <summary>A node of the scene with its renderables and sub-nodes.</summary>
    public partial class SceneNode : IDisposable
    {
        public static SceneNode CreateNewNode(LoadingContext context) { return new SceneNode(); }
        public RenderableList Renderable { get; } = new RenderableList();
        public List<SceneNode> Nodes { get; } = new List<SceneNode>();
        public List<object> Geometries { get; } = new List<object>();
        public object Loader { get; set; }
        public IEnumerable<SceneNode> AllSubNodes() { return new[] { this }.Concat(Nodes.SelectMany(n => n.AllSubNodes())); }
        public void Dispose() { Renderable.Clear(); Nodes.Clear(); }
    }
}

namespace QUADATO.Harness.Graphics.Geometrics.Geometries.Base
{
    public partial class SharedGeometry
    {
        public bool IsSaved { get; set; }
    }

    public interface IGeometryReference
    {
        SharedGeometry GetSharedGeometry(SceneNode node);
    }
}

namespace QUADATO.Harness.Graphics.Serializers
{
    public interface ISceneNodeSerializer : IDisposable
    {
        void Serialize(SceneNode root);
    }

    /// <summary>The scene of a part: the renderables of the root and its sub-nodes, in one chunk.</summary>
    public partial class SceneLoaderStd
    {
        public SceneLoaderStd(IStorage storage, string chunkName, bool saveSharedGeometry)
        {
            Storage = storage;
            ChunkName = chunkName;
            Serializer = new ChunkSerializer(this);
        }

        public IStorage Storage { get; }
        public string ChunkName { get; }
        public int FID { get; set; }
        public ISceneNodeSerializer Serializer { get; }

        private class ChunkSerializer : ISceneNodeSerializer
        {
            private readonly SceneLoaderStd _loader;
            public ChunkSerializer(SceneLoaderStd loader) { _loader = loader; }

            public void Serialize(SceneNode root)
            {
                var all = new List<RenderableBase>(root.AllSubNodes().SelectMany(n => n.Renderable));
                _loader.Storage.StorageSaveImmediately(_loader.FID, _loader.ChunkName, FileManager.SerializeObject(all));
            }

            public void Dispose() { }
        }
    }
}

namespace QUADATO.Harness.Graphics
{
    using QUADATO.Harness.Core.LibEntities;

    public static partial class LibPartLoader
    {
        public const string SceneChunk = "MainStruct";

        /// <summary>Adds the renderables of the part's scene chunk to target; false when it has none.</summary>
        public static bool LoadEntityGraphics3D(LibEntity entity, LoadingContext context, int fid, IStorageRead storage, RenderableList target, bool fastAccess, out Dictionary<string, string> errors)
        {
            errors = new Dictionary<string, string>();
            var scene = FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, SceneChunk)) as List<RenderableBase>;
            if (scene == null)
                return false;
            target.AddRange(scene);
            return true;
        }
    }
}
