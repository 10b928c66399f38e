// Stand-in for the host's GUID helpers (QUADATO.Harness.MathLib.Utils).
using System;

namespace QUADATO.Harness.MathLib.Utils
{
    public static partial class GuidUtils
    {
        public static string GUIDtoString(this Guid guid) { return guid.ToString("B").ToUpperInvariant(); }
        public static string GenerateGUID() { return Guid.NewGuid().GUIDtoString(); }
    }
}
