/*
 * Stores a serializable many-to-one link between integer positions and GUID strings: one position
 * can hold several GUIDs. MappingLinkData wraps an IntStringBiDict; that dictionary keeps the base
 * multi-map for lookups in both directions, plus an ordered pair list that is the only serialized
 * field. Every add or remove updates both, and after deserialization the dictionaries are rebuilt
 * from the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.Persistence;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Common.Utility;
using QUADATO.Harness.Common.Base;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Map;

namespace QUADATO.Harness.StdProviders.MasterData
{
    [SerializedClassAttribute("maplnkdata")]
    public class MappingLinkData
    {
        [SerializedAttribute("FTMap")] private IntStringBiDict FTRowsToGuidsMapping;

        public MappingLinkData()
        {
            FTRowsToGuidsMapping = new IntStringBiDict();
        }

        /// <summary>
        /// When the position has no GUIDs yet, it creates one new GUID, stores it and returns true.
        /// When it already has GUIDs, it returns the existing list and false without adding one.
        /// </summary>
        public bool TryAddPosition(int position, out List<string> partIDs)
        {
            FTRowsToGuidsMapping.TryGetByFirst(position, out partIDs);
            if (partIDs == null)
            {
                partIDs = new List<string>();
                var partID = Core.Utils.Utils.NewGuidStr();
                partIDs.Add(partID);
                FTRowsToGuidsMapping.Add(position, partID);
                return true;
            }
            return false;
        }

        public void Add(int linkKey, string guid)
        {
            FTRowsToGuidsMapping.Add(linkKey, guid);
        }

        public bool TryGetByFirst(int linkKey, out List<string> guids)
        {
            return FTRowsToGuidsMapping.TryGetByFirst(linkKey, out guids);
        }

        /// <summary>
        /// A position of 0 counts as not found, even when a GUID is stored under it.
        /// </summary>
        public bool TryGetBySecond(string guid, out int linkKey)
        {
            return FTRowsToGuidsMapping.TryGetBySecond(guid, out linkKey) && linkKey != 0;
        }

        public void RemoveByFirst(int linkKey)
        {
            FTRowsToGuidsMapping.RemoveByFirst(linkKey);
        }

        public void RemoveBySecond(string guid)
        {
            FTRowsToGuidsMapping.RemoveBySecond(guid);
        }

        public void ClearSecond(int linkKey)
        {
            FTRowsToGuidsMapping.ClearSecond(linkKey);
        }

        public IEnumerable<int> GetAllPositions()
        {
            return FTRowsToGuidsMapping.GetAllFirst();
        }

        /// <summary>
        /// Largest stored position, or 0 when there are none. Because GetAllFirst can list a
        /// position once for each of its GUIDs, repeats do not change the result.
        /// </summary>
        public int MaximumHpdLink
        {
            get
            {
                var allExistingLinks = GetAllPositions();
                return !allExistingLinks.IsNullOrEmpty() ? allExistingLinks.Max() : 0;
            }
        }
    }

    [Serializable]
    [SerializedClassAttribute("strInDict")]
    public class IntStringBiDict : DictionaryMultiMap<int, string>, ICustomSerializable
    {
        /// <summary>
        /// Pairs are kept in insertion order as (guid, position), the reverse order of the Add
        /// arguments.
        /// </summary>
        [SerializedAttribute("items")] protected
            PairList _orderedLinks = new PairList();

        public IntStringBiDict()
        {
        }

        public void BeforeSerialize()
        {
        }

        public void AfterSerialize()
        {
        }

        /// <summary>
        /// Starts from an empty list so that pairs read during deserialization are not mixed with
        /// existing ones.
        /// </summary>
        public void BeforeDeserialize()
        {
            _orderedLinks = new PairList();
        }

        public void AfterDeserialize()
        {
            // Uses base.Add because the pairs are already in the list; the overridden Add would
            // append each of them again.
            InitDicts(_orderedLinks.Count);
            foreach (var item in _orderedLinks)
                base.Add(item.Second, item.First);
        }

        public bool ShouldSerialize(string fieldName)
        {
            return true;
        }

        public override void Add(int linkKey, string guid)
        {
            base.Add(linkKey, guid);
            _orderedLinks.Add(new StringIntPair(guid, linkKey));
        }

        /// <summary>
        /// Both remove methods delete every pair matching the key, keeping the list in step with
        /// the base dictionaries.
        /// </summary>
        public override void RemoveBySecond(string guid)
        {
            base.RemoveBySecond(guid);
            _orderedLinks.RemoveAll(x => x.First.Equals(guid)); //very slow collection, each time iterate throught all
        }

        public override void RemoveByFirst(int linkKey)
        {
            base.RemoveByFirst(linkKey);
            _orderedLinks.RemoveAll(x => x.Second.Equals(linkKey));
        }

        /// <summary>
        /// Declared with new rather than override, so only calls made through an IntStringBiDict
        /// reference also clear the matching pairs from the list.
        /// </summary>
        public new void ClearSecond(int linkKey)
        {
            base.ClearSecond(linkKey);
            _orderedLinks.RemoveAll(x => x.Second.Equals(linkKey));
        }

        /// <summary>
        /// Lists come from the ordered pairs, so they keep insertion order. A position with several
        /// GUIDs appears once for each of them.
        /// </summary>
        public override IEnumerable<int> GetAllFirst()
        {
            return _orderedLinks.Select(x => x.Second);
        }

        public override IEnumerable<string> GetAllSecond()
        {
            return _orderedLinks.Select(x => x.First);
        }

        #region Serialized subclasses

        [Serializable]
        [SerializedClassAttribute("bipairlst")]
        public class PairList : List<StringIntPair>
        {
            public PairList() : base()
            {
            }

            public PairList(int count) : base(count)
            {
            }
        }

        [Serializable]
        [SerializedClassAttribute("stritpr")]
        public class StringIntPair : Common.DataStructures.Pair<string, int>
        {
            public StringIntPair() : base()
            {
            }

            public StringIntPair(string key, int value) : base(key, value)
            {
            }
        }

        #endregion
    }
}
