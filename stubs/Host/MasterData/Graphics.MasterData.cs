// Stand-in for the host's 3D pieces the master-data storage builds scenes from: bounding box, renderables, the part's CAD macro and the CAD bridge.
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.MathLib.Geometries
{
    /// <summary>An axis-aligned box; Invalid has NaN corners.</summary>
    [Serializable]
    public struct Box
    {
        public Box(Point3 min, Point3 max) { this.min = min; this.max = max; }
        public Point3 min;
        public Point3 max;
        public static Box Invalid { get { return new Box(Point3.Invalid, Point3.Invalid); } }
        public bool IsValid() { return min.IsValid() && max.IsValid(); }
    }
}

namespace QUADATO.Harness.Graphics.Renderables.Common
{
    /// <summary>Base of the renderables the master-data storage creates.</summary>
    [Serializable]
    public abstract partial class BaseRenderable_New : RenderableBase { }
}

namespace QUADATO.Harness.Graphics.Renderables.Lib3D
{
    using QUADATO.Harness.Graphics.Renderables.Common;

    [Serializable]
    public partial class R3DSuperPin : BaseRenderable_New
    {
        public R3DSuperPin(Point3 center, float size, Vector3 rotation, RenderableParams rp, int a, int b) { Center = center; Size = size; }
        public Point3 Center { get; set; }
        public float Size { get; set; }
    }
}

namespace QUADATO.Harness.Graphics.LoadContext
{
    /// <summary>A named drawing style.</summary>
    public partial class Style
    {
        public Style(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace QUADATO.Harness.Core.Platform
{
    /// <summary>What the CAD platform tells of a part's macro: handles and mounting points.</summary>
    public partial class Quadato3DMacro
    {
    }
}

namespace QUADATO.Harness.Core.Exchange
{
    /// <summary>Products whose licence an import can ask for.</summary>
    public enum QuadatoProducts { None = 0, Harness = 1, Studio = 2 }
}

namespace QUADATO.Harness.IO.FileSystem
{
    /// <summary>File name patterns ("*.ema") a file must match.</summary>
    public class FilenameFilter
    {
        public FilenameFilter(params string[] patterns) { Patterns = patterns; }
        public string[] Patterns { get; }
        public bool Matches(string fileName) { return Patterns.Any(p => fileName != null && fileName.EndsWith(p.TrimStart('*'), StringComparison.OrdinalIgnoreCase)); }
    }
}

namespace QUADATO.Harness.Graphics.Interfaces
{
    public partial interface IImport3DWithProgressEvent { }
}

namespace QUADATO.Harness.MathLib
{
    public partial struct Vector3
    {
        public static Vector3 operator *(Vector3 v, float f) { return new Vector3(v.X * f, v.Y * f, v.Z * f); }
        public static Vector3 operator -(Vector3 v) { return new Vector3(-v.X, -v.Y, -v.Z); }
        public static explicit operator Point3(Vector3 v) { return new Point3(v.X, v.Y, v.Z); }
        public Point3 ToPoint3() { return new Point3(X, Y, Z); }
        public bool IsValid() { return !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z); }
    }

    public partial struct Point3
    {
        public static Point3 operator +(Point3 p, Vector3 v) { return new Point3(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        public static Point3 operator +(Point3 p, Point3 q) { return new Point3(p.X + q.X, p.Y + q.Y, p.Z + q.Z); }
    }

    [Serializable]
    public struct Quaternion
    {
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public float X, Y, Z, W;
        public static Quaternion Identity { get { return new Quaternion(0, 0, 0, 1); } }
    }

    /// <summary>A 4x4 transform (row vectors, translation in the last row).</summary>
    [Serializable]
    public struct Matrix4
    {
        private float[] _m;
        private float[] M { get { return _m ?? (_m = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); } }
        public static Matrix4 Identity { get { return new Matrix4(); } }
        public Vector3 Translation { get { return new Vector3(M[12], M[13], M[14]); } }

        public static Matrix4 FromTranslation(Vector3 t) { var r = new Matrix4(); r.M[12] = t.X; r.M[13] = t.Y; r.M[14] = t.Z; return r; }

        public static Matrix4 FromQuaternion(Quaternion q)
        {
            var r = new Matrix4(); var m = r.M;
            float x = q.X, y = q.Y, z = q.Z, w = q.W;
            m[0] = 1 - 2 * (y * y + z * z); m[1] = 2 * (x * y + z * w); m[2] = 2 * (x * z - y * w);
            m[4] = 2 * (x * y - z * w); m[5] = 1 - 2 * (x * x + z * z); m[6] = 2 * (y * z + x * w);
            m[8] = 2 * (x * z + y * w); m[9] = 2 * (y * z - x * w); m[10] = 1 - 2 * (x * x + y * y);
            return r;
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = new Matrix4(); var m = r.M;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { float s = 0; for (int k = 0; k < 4; k++) s += a.M[i * 4 + k] * b.M[k * 4 + j]; m[i * 4 + j] = s; }
            return r;
        }

        /// <summary>The inverse of a rotation-and-translation transform.</summary>
        public Matrix4 Inverse()
        {
            var r = new Matrix4(); var m = r.M;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i * 4 + j] = M[j * 4 + i];
            for (int j = 0; j < 3; j++) m[12 + j] = -(M[12] * m[j] + M[13] * m[4 + j] + M[14] * m[8 + j]);
            return r;
        }

        /// <summary>Translation, rotation (as a quaternion) and scale of a transform without shear.</summary>
        public void Decompose(out Vector3 position, out Quaternion orientation, out Vector3 scale)
        {
            position = Translation;
            float sx = (float)Math.Sqrt(M[0] * M[0] + M[1] * M[1] + M[2] * M[2]), sy = (float)Math.Sqrt(M[4] * M[4] + M[5] * M[5] + M[6] * M[6]), sz = (float)Math.Sqrt(M[8] * M[8] + M[9] * M[9] + M[10] * M[10]);
            scale = new Vector3(sx, sy, sz);
            float m00 = M[0] / sx, m11 = M[5] / sy, m22 = M[10] / sz, t = m00 + m11 + m22;
            float w = (float)Math.Sqrt(Math.Max(0, 1 + t)) / 2;
            orientation = w < 1e-6f ? Quaternion.Identity : new Quaternion((M[6] / sy - M[9] / sz) / (4 * w), (M[8] / sz - M[2] / sx) / (4 * w), (M[1] / sx - M[4] / sy) / (4 * w), w);
        }
    }

    public static class Math3D
    {
        public static float DistanceSquared(Point3 a, Point3 b) { float x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z; return x * x + y * y + z * z; }
    }

    public static class Math2D
    {
        /// <summary>The i-th of count points evenly spaced on a circle of the radius (z = 0).</summary>
        public static Point3 IthVertexOfAnArray(int count, int i, float radius)
        {
            double a = count <= 0 ? 0 : 2 * Math.PI * i / count;
            return new Point3((float)(radius * Math.Cos(a)), (float)(radius * Math.Sin(a)), 0);
        }
    }

    public static class MathUtils
    {
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
    }
}

namespace QUADATO.Harness.Graphics.Geometrics
{
    using QUADATO.Harness.Graphics.LoadContext;
    using QUADATO.Harness.Graphics.Renderables;

    public class Matrix4Transform
    {
        public Matrix4Transform(Matrix4 matrix) { Matrix = matrix; }
        public Matrix4 Matrix { get; }
    }

    public enum RENDERABLE_TYPE { None = 0, R3DPin = 1, R3DSuperPin = 2, R3DLibFileCon = 3, R3DBox = 4, R3DFileGroup = 5 }

    public partial class SceneNode
    {
        public SceneNode Parent { get; private set; }
        public IEnumerable<SceneNode> Children { get { return Nodes; } }
        public LoadingContext LoadingContext { get; set; }
        public Matrix4Transform MatrixTransform { get; set; } = new Matrix4Transform(Matrix4.Identity);
        public Vector3 Translation { get { return MatrixTransform.Matrix.Translation; } }
        /// <summary>The kind of the node's first renderable.</summary>
        public RENDERABLE_TYPE RenderableType { get { RENDERABLE_TYPE t; return Renderable.Count > 0 && Enum.TryParse(Renderable[0].GetType().Name, out t) ? t : RENDERABLE_TYPE.None; } }
        public void Add(SceneNode child) { child.Parent = this; Nodes.Add(child); }
        public void Remove(SceneNode child) { if (Nodes.Remove(child)) child.Parent = null; }
        public IEnumerable<SceneNode> ChildrenFlat() { return Nodes.SelectMany(n => new[] { n }.Concat(n.ChildrenFlat())); }
    }
}

namespace QUADATO.Harness.Graphics.Renderables
{
    using QUADATO.Harness.MathLib.Geometries;

    public interface IRenderable { string Name { get; } }

    /// <summary>Every renderable can hold child renderables.</summary>
    public abstract partial class RenderableBase : RenderableList, IRenderable, IDisposable
    {
        public RenderableBase Parent { get; set; }
        public void Dispose() { Clear(); }
    }

    [Serializable]
    public partial class RenderableList
    {
        public IEnumerable<RenderableBase> Children { get { return this; } }
        /// <summary>Box around the points of the renderables (pins and boxes); Invalid when there are none.</summary>
        public virtual Box BoundingBox
        {
            get
            {
                var pts = new List<Point3>();
                foreach (var r in this)
                {
                    if (r is Lib3D.R3DBox b) { pts.Add(b.Origin); pts.Add(new Point3(b.Origin.X + b.Size.X, b.Origin.Y + b.Size.Y, b.Origin.Z + b.Size.Z)); }
                    else if (r is R3DPinBase p) pts.Add(p.Center);
                    var inner = r.BoundingBox; if (inner.IsValid()) { pts.Add(inner.min); pts.Add(inner.max); }
                }
                if (pts.Count == 0) return Box.Invalid;
                return new Box(new Point3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new Point3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }
    }
}

namespace QUADATO.Harness.Graphics.Renderables.Lib3D
{
    using QUADATO.Harness.Core.Interfaces;
    using QUADATO.Harness.Core.LibEntities;
    using QUADATO.Harness.Core.Props;
    using QUADATO.Harness.Graphics.Renderables.Common;


    public partial class R3DPin
    {
        public Vector3 Orientation { get; set; }
        public PinInfo PinInfo { get; set; }
        public ValueHolder PinSize { get; set; } = new ValueHolder(2.0);
        public System.Drawing.Color ColorSpec { get; private set; }
        public void SetColorSpec(System.Drawing.Color c) { ColorSpec = c; }
    }

    public partial class R3DSuperPin
    {
        public ValueHolder PinSize { get; set; } = new ValueHolder(2.0);
        public List<PinInfo> Pins { get; private set; } = new List<PinInfo>();
        public void SetPins(List<PinInfo> pins) { Pins = pins; }
    }

    /// <summary>The geometry of one imported file.</summary>
    [Serializable]
    public partial class R3DFileGroup : BaseRenderable_New { public bool ImportedFromP8 { get; set; } }

    [Serializable]
    public abstract partial class R3DHandleBase : BaseRenderable_New
    {
        protected R3DHandleBase(Point3 position, RenderableParams rp) { Position = position; }
        public Point3 Position { get; }
    }

    public enum HandleGridPosition { TopLeft, TopMiddle, TopRight, MiddleLeft, Center, MiddleRight, BottomLeft, BottomMiddle, BottomRight }

    [Serializable]
    public partial class R3DHandle : R3DHandleBase
    {
        public R3DHandle(Point3 position, RenderableParams rp, HandleGridPosition grid, bool b) : base(position, rp) { Grid = grid; }
        public HandleGridPosition Grid { get; }
    }

    [Serializable]
    public partial class R3DMainHandle : R3DHandleBase
    {
        public R3DMainHandle(Point3 position, RenderableParams rp, bool a, bool b, List<string> matchingMountingPoints) : base(position, rp) { MatchingMountingPoints = matchingMountingPoints; }
        public List<string> MatchingMountingPoints { get; }
    }

    [Serializable]
    public partial class R3DMountingPoint : BaseRenderable_New
    {
        public R3DMountingPoint(Point3 position, RenderableParams rp, bool b, string name) { Position = position; Name = name; }
        public Point3 Position { get; }
    }
}

namespace QUADATO.Harness.Core.Platform
{
    using QUADATO.Harness.Graphics.Renderables.Lib3D;

    /// <summary>A named mounting point of a macro.</summary>
    public class MountingPoint
    {
        public string Name { get; set; }
        public Matrix4 Transformation { get; set; }
    }

    public partial class Quadato3DMacro
    {
        public Dictionary<HandleGridPosition, Point3> Handles { get; } = new Dictionary<HandleGridPosition, Point3>();
        public List<MountingPoint> MountingPoints { get; } = new List<MountingPoint>();
        public List<string> MatchingMountingPoints { get; } = new List<string>();
        public Matrix4 MainHandleTransformation { get; set; }
        public bool IsMainHandleSet { get; set; }
        /// <summary>A macro position relative to the corner of the imported geometry.</summary>
        public Point3 CalculateHpDPosition(Point3 position, Point3 geometryMin) { return new Point3(position.X - geometryMin.X, position.Y - geometryMin.Y, position.Z - geometryMin.Z); }
    }
}
