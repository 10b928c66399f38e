// Stand-in for the host's points and vectors (QUADATO.Harness.MathLib).
using System;

namespace QUADATO.Harness.MathLib
{
    [Serializable]
    public partial struct Vector3
    {
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static Vector3 Zero { get { return new Vector3(0, 0, 0); } }
        public override string ToString() { return FormattableString.Invariant($"({X}, {Y}, {Z})"); }
    }

    /// <summary>A point; Invalid has NaN coordinates.</summary>
    [Serializable]
    public partial struct Point3
    {
        public Point3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Point3(Vector3 v) : this(v.X, v.Y, v.Z) { }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static Point3 Invalid { get { return new Point3(float.NaN, float.NaN, float.NaN); } }
        public bool IsValid() { return !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z); }
        public override string ToString() { return FormattableString.Invariant($"({X}, {Y}, {Z})"); }
    }
}
