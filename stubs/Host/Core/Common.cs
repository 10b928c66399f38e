// Stand-in for the host's part identity (QUADATO.Harness.Core.Common): a GUID string and a version.
using System;
using QUADATO.Harness.MathLib.Utils;

namespace QUADATO.Harness.Core.Common
{
    [Serializable]
    public partial class PartVersion
    {
        public int Value { get; set; }
        public static PartVersion FromInt(int value) { return new PartVersion { Value = value }; }
    }

    [Serializable]
    public partial class GUIDVer : IEquatable<GUIDVer>
    {
        public GUIDVer(string guid, int version) { GUID = guid; Version = version; }
        public GUIDVer(Guid guid, int version) : this(guid.GUIDtoString(), version) { }

        public string GUID { get; set; }
        public int Version { get; set; }

        public bool isValid() { return !string.IsNullOrEmpty(GUID) && Version >= 0; }

        /// <summary>Reads "{guid}_{version}", the form of the part file names.</summary>
        public static GUIDVer Parse(string text)
        {
            int i = text.LastIndexOf('_');
            return new GUIDVer(text.Substring(0, i), int.Parse(text.Substring(i + 1)));
        }

        public bool Equals(GUIDVer other)
        {
            return !ReferenceEquals(other, null) && string.Equals(GUID, other.GUID, StringComparison.OrdinalIgnoreCase) && Version == other.Version;
        }

        public override bool Equals(object obj) { return Equals(obj as GUIDVer); }
        public override int GetHashCode() { return (GUID ?? "").ToUpperInvariant().GetHashCode() * 31 + Version; }
        public static bool operator ==(GUIDVer a, GUIDVer b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(GUIDVer a, GUIDVer b) { return !(a == b); }
        public override string ToString() { return GUID + "_" + Version; }
    }
}

namespace QUADATO.Harness.Core.Collections
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A one-to-one map that can be looked up from either side.</summary>
    public partial class DictionaryBidirectional<TFirst, TSecond> : IEnumerable<QUADATO.Harness.Common.DataStructures.Pair<TFirst, TSecond>>
    {
        private readonly Dictionary<TFirst, TSecond> _byFirst = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, List<TFirst>> _bySecond = new Dictionary<TSecond, List<TFirst>>();

        public void Add(TFirst first, TSecond second)
        {
            _byFirst.Add(first, second);
            List<TFirst> firsts;
            if (second == null)
                return;
            if (!_bySecond.TryGetValue(second, out firsts))
                _bySecond[second] = firsts = new List<TFirst>();
            firsts.Add(first);
        }

        public bool TryGetByFirst(TFirst first, out TSecond second) { return _byFirst.TryGetValue(first, out second); }

        public bool TryGetBySecond(TSecond second, out TFirst first)
        {
            List<TFirst> firsts;
            first = default(TFirst);
            if (second == null || !_bySecond.TryGetValue(second, out firsts) || firsts.Count == 0)
                return false;
            first = firsts[0];
            return true;
        }

        public bool ContainsFirst(TFirst first) { return _byFirst.ContainsKey(first); }

        public void RemoveByFirst(TFirst first)
        {
            TSecond second;
            if (!_byFirst.TryGetValue(first, out second))
                return;
            _byFirst.Remove(first);
            List<TFirst> firsts;
            if (second != null && _bySecond.TryGetValue(second, out firsts))
            {
                firsts.Remove(first);
                if (firsts.Count == 0)
                    _bySecond.Remove(second);
            }
        }

        public IEnumerator<QUADATO.Harness.Common.DataStructures.Pair<TFirst, TSecond>> GetEnumerator() { foreach (var kv in _byFirst) yield return new QUADATO.Harness.Common.DataStructures.Pair<TFirst, TSecond>(kv.Key, kv.Value); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace QUADATO.Harness.Core.Events
{
    public enum NamedEvents { Percentage, RepairLib, LibraryContentChanged, LibraryChanged }

    /// <summary>Named events; listeners subscribe to Raised.</summary>
    public partial class EventProvider
    {
        public event System.Action<NamedEvents, object, object[]> Raised;

        public void Invoke(NamedEvents name, object sender, params object[] args)
        {
            Raised?.Invoke(name, sender, args);
        }
    }
}

namespace QUADATO.Harness.Core.Electrical { public static partial class ElectricalNamespace { } }
namespace QUADATO.Harness.Core.Library.ObjMgr { public static partial class ObjMgrNamespace { } }
