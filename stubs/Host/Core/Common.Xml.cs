// Stand-in for host helpers in QUADATO.Harness.Core (versions, collections, message box, progress, utils) as the XML library calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QUADATO.Harness.Core.Common
{
    /// <summary>A part version packed in an int: major*1000000 + minor*10000 + build*100 + revision.</summary>
    public partial class PartVersion : IEquatable<PartVersion>
    {
        public const int RevisionSpan = 100;
        public int Major { get { return Value / 1000000; } }
        public int Minor { get { return Value / 10000 % 100; } }
        public static bool SameMajorMinor(int a, int b) { return a / 10000 == b / 10000; }
        public static int VersionWithoutRevision(int v) { return v - v % RevisionSpan; }
        public bool Equals(PartVersion o) { return o != null && o.Value == Value; }
        public override bool Equals(object obj) { return Equals(obj as PartVersion); }
        public override int GetHashCode() { return Value; }
    }
}

namespace QUADATO.Harness.Core.Collections
{
    /// <summary>A list of values per key.</summary>
    public partial class DictionaryKeyList<K, V>
    {
        private readonly Dictionary<K, List<V>> _lists = new Dictionary<K, List<V>>();
        public void Add(K key, V value)
        {
            List<V> list;
            if (!_lists.TryGetValue(key, out list))
                _lists[key] = list = new List<V>();
            list.Add(value);
        }
        public List<V> this[K key] { get { List<V> l; return _lists.TryGetValue(key, out l) ? l : new List<V>(); } }
        public IEnumerable<List<V>> Values { get { return _lists.Values; } }
    }
}

namespace QUADATO.Harness.Core.Controls
{
    /// <summary>The host's message box: prints the text and answers so the job goes on.</summary>
    public static partial class FlexMessageBox
    {
        public static void Error(string ns, string key, params object[] args) { Show("error", key, args); }
        public static void Warning(string ns, string key, params object[] args) { Show("warning", key, args); }
        private static void Show(string kind, string key, object[] args) { Console.WriteLine("[{0}] {1} {2}", kind, key, string.Join(" ", args)); }
    }
}

namespace QUADATO.Harness.Core.Interfaces
{
    public interface IProgressWithMessage
    {
        void BeginProgress(string header, bool cancelable);
        void DoProgress(float value, string message);
        void EndProgress();
    }

    /// <summary>The host's progress window: prints the messages.</summary>
    [QUADATO.Harness.Common.IoC.IoCRegister(QUADATO.Harness.Common.IoC.LifeDefinition.ByCall, typeof(IProgressWithMessage))]
    public partial class ConsoleProgress : IProgressWithMessage
    {
        public void BeginProgress(string header, bool cancelable) { Console.WriteLine("[progress] " + header); }
        public void DoProgress(float value, string message) { Console.WriteLine("[progress] " + message); }
        public void EndProgress() { }
    }
}

namespace QUADATO.Harness.Core.Utils
{
    public static partial class Utils
    {
        /// <summary>Marks controls that can show their content as invalid.</summary>
        public interface IValidateControl
        {
            bool IsControlInvalid { get; set; }
        }

        /// <summary>A one-way hash of the text, Base64 (same text, same hash).</summary>
        public static string GetCData(this string text)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        public static bool IsInDesigner() { return System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime; }

        /// <summary>The next build version, revision reset: 1.2.3.4 gives 1.2.4.0.</summary>
        public static int IncrementBuildVersion(this int version) { return Core.Common.PartVersion.VersionWithoutRevision(version) + Core.Common.PartVersion.RevisionSpan; }

        public static void AddToStringBuilder(this StringBuilder sb, string label, string text) { sb.AppendLine(label + " " + text); }
    }
}

namespace QUADATO.Harness.Core.Library.Appearance { public static partial class LibraryAppearanceNamespace { } }
namespace QUADATO.Harness.Core.Enums { public static partial class EnumsNamespace { } }
