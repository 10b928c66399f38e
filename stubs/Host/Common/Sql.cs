// Stand-in for the host's QUADATO.Harness.Common helpers used by the SQL library (string matching, identifiable objects, log calls).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QUADATO.Harness.Common.Interfaces
{
    public interface IIdentifiableG { Guid ID { get; } }
    public interface IDebuggerDisplayable { string DebuggerDisplay { get; } }
}

namespace QUADATO.Harness.Common.Profiling { public static partial class ProfilingNamespace { } }

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class StringExtension
    {
        public static string FormatMe(string format, params object[] args) { return string.Format(format, args); }

        /// <summary>Equality of two strings, optionally ignoring case and surrounding blanks.</summary>
        public static bool Match(this string a, string b, bool ignoreCase = false, bool trim = false, CultureInfo culture = null)
        {
            if (a == null || b == null) return a == b;
            if (trim) { a = a.Trim(); b = b.Trim(); }
            return string.Compare(a, b, culture ?? CultureInfo.InvariantCulture, ignoreCase ? CompareOptions.IgnoreCase : CompareOptions.None) == 0;
        }
    }

    public static partial class IdentifiableExtensions
    {
        public static void LogConstructor(this Interfaces.IIdentifiableG obj) { Log.WriteVerbose(obj.GetType().Name + " created " + obj.ID); }
        public static void LogMethodCall(this Interfaces.IIdentifiableG obj, string text) { Log.WriteVerbose(text + " " + obj.ID); }
    }
}

namespace QUADATO.Harness.Common
{
    public static partial class Log
    {
        public static void Write(string text) { }
        public static void Warn(string format, params object[] args) { Console.Error.WriteLine("[warn] " + string.Format(format, args)); }
    }

    public static partial class RedPillMod
    {
        public static void Assert(bool condition, string owner, string text, bool b1 = false, bool b2 = false, bool b3 = false)
        {
            if (!condition) Console.Error.WriteLine("[assert] " + text);
        }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class SqlAreaExtensions
    {
        public static bool IsNullOrWhiteSpace(this string s) { return string.IsNullOrWhiteSpace(s); }
        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> items) { return !items.IsNullOrEmpty(); }
        public static string ToStringEx(this object o) { return o?.ToString() ?? "null"; }
        public static bool IsCloseToZero(this double d, double epsilon) { return Math.Abs(d) <= epsilon; }

        /// <summary>Same length and pairwise Equals.</summary>
        public static bool Matches<T>(this T[] a, T[] b)
        {
            if (a == null || b == null) return a == b;
            return a.Length == b.Length && a.Zip(b, (x, y) => Equals(x, y)).All(e => e);
        }

        public static LinkedListNode<T> FindFirstNode<T>(this LinkedList<T> list, Func<T, bool> match)
        {
            for (var n = list.First; n != null; n = n.Next)
                if (match(n.Value)) return n;
            return null;
        }
    }
}

namespace QUADATO.Harness.Common.Utils
{
    /// <summary>Runs the action of the first case whose type fits the value.</summary>
    public partial class TypeSwitch
    {
        private readonly List<Tuple<Func<object, bool>, Action<object>>> _cases = new List<Tuple<Func<object, bool>, Action<object>>>();
        public TypeSwitch Case<T>(Action<T> action) { _cases.Add(Tuple.Create<Func<object, bool>, Action<object>>(o => o != null && o.GetType() == typeof(T), o => action((T)o))); return this; }
        public TypeSwitch CaseIs<T>(Action<T> action) { _cases.Add(Tuple.Create<Func<object, bool>, Action<object>>(o => o is T, o => action((T)o))); return this; }
        public TypeSwitch Default(Action<object> action) { _cases.Add(Tuple.Create<Func<object, bool>, Action<object>>(o => true, action)); return this; }
        public void Evaluate(object value) { _cases.FirstOrDefault(c => c.Item1(value))?.Item2(value); }
    }

    /// <summary>Gives the result of the first case whose type fits the value.</summary>
    public partial class TypeSwitchReturn<TResult>
    {
        private readonly List<Tuple<Func<object, bool>, Func<object, TResult>>> _cases = new List<Tuple<Func<object, bool>, Func<object, TResult>>>();
        public TypeSwitchReturn<TResult> Case<T>(Func<T, TResult> f) { _cases.Add(Tuple.Create<Func<object, bool>, Func<object, TResult>>(o => o != null && o.GetType() == typeof(T), o => f((T)o))); return this; }
        public TypeSwitchReturn<TResult> CaseIs<T>(Func<T, TResult> f) { _cases.Add(Tuple.Create<Func<object, bool>, Func<object, TResult>>(o => o is T, o => f((T)o))); return this; }
        public TypeSwitchReturn<TResult> Default(Func<object, TResult> f) { _cases.Add(Tuple.Create<Func<object, bool>, Func<object, TResult>>(o => true, f)); return this; }
        public TResult Evaluate(object value) { var c = _cases.FirstOrDefault(x => x.Item1(value)); return c != null ? c.Item2(value) : default(TResult); }
    }
}
