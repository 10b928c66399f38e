// Stand-in for the host's QUADATO.Harness.Common basics as the XML library calls them (logging, application info, exceptions, events).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace QUADATO.Harness.Common
{
    public static partial class Log
    {
        public enum VerbosityLevel { Public, Verbose, Low, Medium, High, INFORMATIONS, VeryDetailed }
        public static void WriteVerbose(string format, params object[] args) { }
        public static void WriteSuperVerbose(string text) { }
        public static void Warn(string text) { Console.Error.WriteLine("[warn] " + text); }
        public static void Error(string text, VerbosityLevel level) { Console.Error.WriteLine("[error] " + text); }
        public static void Write(string text, VerbosityLevel level) { Console.Error.WriteLine("[log] " + text); }
    }

    public static partial class RedPillMod
    {
        public static void Fail(string who, string text, bool silent = false) { Console.Error.WriteLine("[fail] " + text); }
        public static void ShowMessage(string who, string text) { Console.Error.WriteLine("[message] " + text); }
    }

    /// <summary>The running host application; its name steers what the providers may show or do.</summary>
    public static partial class ApplicationInfo
    {
        public static string ApplicationName { get; set; } = "Harness";
    }
}

namespace QUADATO.Harness.Common.Exceptions
{
    public partial class MultiLangException : Exception
    {
        public MultiLangException() { }
        public MultiLangException(string message) : base(message) { }
    }
}

namespace QUADATO.Harness.Common.Utils
{
    public static partial class Enum<T> where T : struct
    {
        public static bool IsDefined(T value) { return Enum.IsDefined(typeof(T), value); }
    }
}

namespace QUADATO.Harness.Common.Events
{
    /// <summary>Cancelable event data carrying the object the event is about.</summary>
    public partial class CancelableEventArgs<T> : CancelEventArgs
    {
        public CancelableEventArgs(T obj) { Object = obj; }
        public T Object { get; set; }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class CommonExtensions
    {
        public static IEnumerable<T> WhereNot<T>(this IEnumerable<T> items, Func<T, bool> predicate) { return items.Where(x => !predicate(x)); }
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class { return items.Where(x => x != null); }
        public static LinkedList<T> ToLinkedList<T>(this IEnumerable<T> items) { return new LinkedList<T>(items); }
        public static IEnumerable<T> Order<T>(this IEnumerable<T> items) { return items.OrderBy(x => x); }
        public static string Aggregate(this IEnumerable<string> items, string separator) { return string.Join(separator, items); }
        public static string Aggregate(this IEnumerable<string> items, char separator) { return string.Join(separator.ToString(), items); }
        public static IEnumerable<T> Enumerate<T>(this T item) { yield return item; }
        public static bool IsNullOrEmpty(this string s) { return string.IsNullOrEmpty(s); }
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) { return items == null || !items.Any(); }
        public static bool TestFlag(this Enum value, Enum flags) { return (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0; }

        public static IEnumerable<T> BeforeEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
                yield return item;
            }
        }

        public static Dictionary<K, V> ToDictionary<K, V>(this IEnumerable<Tuple<K, V>> pairs) { return pairs.ToDictionary(p => p.Item1, p => p.Item2); }

        public static V TryGet<K, V>(this IDictionary<K, V> dict, K key) { V v; return dict.TryGetValue(key, out v) ? v : default(V); }

        public static void RemoveWhere<K, V>(this IDictionary<K, V> dict, Func<K, V, bool> predicate)
        {
            foreach (var k in dict.Where(kv => predicate(kv.Key, kv.Value)).Select(kv => kv.Key).ToList())
                dict.Remove(k);
        }
    }
}
