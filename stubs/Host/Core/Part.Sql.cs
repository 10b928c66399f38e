// Stand-in for the host's part model members used by the SQL library (QUADATO.Harness.Core.Library, .Common, .Props).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.Core.Common
{
    public partial class PartVersion
    {
        public int ToInt() { return Value; }
    }
}

namespace QUADATO.Harness.Core.Library
{
    public partial class GenericPart
    {
        public GenericPart() { }
        public int iTag { get; set; }
        public bool Registered { get; set; }
    }

    public partial class QueryManager
    {
        public ILibraryQuery CreateQuery() { return _factory(); }
    }

}

namespace QUADATO.Harness.Core.Utils
{
    public static partial class Utils
    {
        public static string Real2Str(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        public static ValueHolder GetVersionVH(int version) { return new ValueHolder((double)version); }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class SqlAreaCollectionExtensions
    {
        public static bool IsEmpty<T>(this ICollection<T> items) { return items.Count == 0; }
        public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> items, IComparer<T> comparer) { return items.OrderBy(x => x, comparer); }

        /// <summary>Aggregate that gives default(T) for no items.</summary>
        public static T AggregateSafe<T>(this IEnumerable<T> items, Func<T, T, T> f) { var list = items.ToList(); return list.Count == 0 ? default(T) : list.Aggregate(f); }
    }
}

namespace QUADATO.Harness.Core.Library.Collections
{
    public partial class GenericPartDict : IAddable<GenericPart> { }
}
