// Stand-in for the host's QUADATO.Harness.Common.Extensions helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class CommonExtensions
    {
        public static string FormatMe(this string format, params object[] args) { return string.Format(format, args); }
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items) { return items ?? Enumerable.Empty<T>(); }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
