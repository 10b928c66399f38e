// Stand-in for the host's QUADATO.Harness.Common.Extensions helpers used by the cloud library.
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class CommonExtensions
    {
        public static bool IsEmpty(this string text) { return string.IsNullOrEmpty(text); }
        public static bool IsEmpty<T>(this IEnumerable<T> items) { return items == null || !items.Any(); }
    }
}

namespace QUADATO.Harness.Common.Plugins { public static partial class PluginsNamespace { } }
