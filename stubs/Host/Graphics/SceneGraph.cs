// Stand-in for the host's 3D scene graph and its chunk (de)serialization (QUADATO.Harness.Graphics.*), as far as the scene storage extensions call it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.LoadContext;

namespace QUADATO.Harness.Graphics.LoadContext
{
    public partial class LoadingContext : IDisposable
    {
        public LoadingContext(string name = null) { Name = name; }
        public string Name { get; }
        public void Dispose() { }
    }
}

namespace QUADATO.Harness.Graphics.Geometrics
{
    /// <summary>A node of a part's 3D scene: a name, geometries and child nodes.</summary>
    public partial class SceneNode : IDisposable
    {
        public string Name { get; set; }
        public List<SceneNode> Children { get; } = new List<SceneNode>();
        public List<object> Geometries { get; } = new List<object>();
        public Renderable Renderable { get; private set; }
        public object Loader { get; set; }

        public static SceneNode CreateNewNode(LoadingContext context)
        {
            var node = new SceneNode { Name = "root" };
            node.Renderable = new Renderable(node);
            return node;
        }

        /// <summary>This node and all nodes below it.</summary>
        public IEnumerable<SceneNode> AllSubNodes() { return new[] { this }.Concat(Children.SelectMany(c => c.AllSubNodes())); }

        public void Dispose() { Children.ForEach(c => c.Dispose()); Children.Clear(); Geometries.Clear(); }
    }

    /// <summary>What draws a scene node.</summary>
    public partial class Renderable
    {
        public Renderable(SceneNode node) { SceneNode = node; }
        public SceneNode SceneNode { get; }
    }
}

namespace QUADATO.Harness.Graphics.Geometrics.Geometries.Base
{
    public partial class SharedGeometry
    {
        public bool IsSaved { get; set; }
    }

    /// <summary>A geometry that points at geometry shared between nodes.</summary>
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

    /// <summary>Writes a scene's node tree into a named chunk of a part (one line per node: depth and name).</summary>
    public partial class SceneLoaderStd
    {
        private readonly IStorageRead _storage;
        private readonly string _chunk;
        private Writer _serializer;

        public SceneLoaderStd(IStorageRead storage, string chunk, bool write) { _storage = storage; _chunk = chunk; }
        public int FID { get; set; }
        public IDisposable Serializer { get { return _serializer == null || _serializer.Disposed ? (_serializer = new Writer(this)) : _serializer; } }

        private class Writer : ISceneNodeSerializer
        {
            private readonly SceneLoaderStd _loader;
            public Writer(SceneLoaderStd loader) { _loader = loader; }
            public bool Disposed { get; private set; }
            public void Dispose() { Disposed = true; }

            public void Serialize(SceneNode root)
            {
                var text = new StringBuilder();
                Action<SceneNode, int> write = null;
                write = (n, depth) => { text.AppendLine(depth + " " + n.Name); n.Children.ForEach(c => write(c, depth + 1)); };
                write(root, 0);
                root.Loader = root.Loader ?? _loader;
                ((IStorage)_loader._storage).StorageSaveImmediately(_loader.FID, _loader._chunk, Encoding.UTF8.GetBytes(text.ToString()));
            }
        }
    }
}

namespace QUADATO.Harness.Graphics
{
    public static partial class LibPartLoader
    {
        /// <summary>Rebuilds the node tree stored in the part's "MainStruct" chunk below the renderable's node.</summary>
        public static void LoadEntityGraphics3D(object entity, LoadingContext context, int fid, IStorageRead storage, Renderable renderable, bool flag, out Dictionary<string, string> info)
        {
            info = new Dictionary<string, string>();
            var data = storage.StorageGetDataBuffer(fid, "MainStruct");
            if (data == null)
                return;
            var path = new List<SceneNode> { renderable.SceneNode };
            foreach (var line in Encoding.UTF8.GetString(data).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                var parts = line.TrimEnd('\r').Split(new[] { ' ' }, 2);
                int depth = int.Parse(parts[0]);
                var node = new SceneNode { Name = parts[1] };
                path[depth - 1].Children.Add(node);
                path.RemoveRange(depth, path.Count - depth);
                path.Add(node);
            }
        }
    }
}
