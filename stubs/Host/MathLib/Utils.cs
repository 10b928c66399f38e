// Stand-in for the host's GUID helpers (QUADATO.Harness.MathLib.Utils).
using System;

namespace QUADATO.Harness.MathLib.Utils
{
    public static partial class GuidUtils
    {
        /// <summary>32 hex digits, as the libraries' CHAR(32) GUID columns hold them.</summary>
        public static string GUIDtoString(this Guid guid) { return guid.ToString("N"); }
        public static string GenerateGUID() { return Guid.NewGuid().GUIDtoString(); }
    }
}
