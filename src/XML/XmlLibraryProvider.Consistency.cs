using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;

namespace QUADATO.Harness.StdProviders.XML
{
    public partial class XmlLibraryProvider
    {
        private partial class GuidVerConsistencyChecker
        {
            /// <summary>The versions in <paramref name="what"/> that <paramref name="where"/> lacks.</summary>
            private static IEnumerable<PartVersion> GetMissingVersions(HashSet<PartVersion> what, HashSet<PartVersion> where) =>
                what.Where(v => !where.Contains(v)).ToList();
        }
    }
}
