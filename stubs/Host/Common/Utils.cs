// Stand-in for the host's QUADATO.Harness.Common.Utils path helpers.
using System.IO;

namespace QUADATO.Harness.Common.Utils
{
    public static partial class IOTools
    {
        public static string Build(string dir, string file) { return Path.Combine(dir, file); }
    }
}
