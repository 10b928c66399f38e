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
    public interface IImport3DWithProgressEvent { }
}
