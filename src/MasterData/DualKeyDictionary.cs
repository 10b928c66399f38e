/*
 * Stores values under a first key and keeps a one-to-one link from each first key to a second key,
 * so a value can be found, replaced or removed through either key. Values live only in the
 * dictionary keyed by the first key. A lookup by the second key goes through the bidirectional key
 * map to find the first key, and then to the value. Add, both removals and Clear update both maps,
 * which keeps them in step as long as entries change only through these methods.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.DataStructures;
using QUADATO.Harness.Core.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData
{
    public class DualKeyDictionary<TKey1, TKey2, TValue>
    {
        /// <summary>
        /// Holds the values; its key set defines which first keys exist, and Count, FirstKeys and
        /// Values all read from it.
        /// </summary>
        private readonly Dictionary<TKey1, TValue> _valueDict;
        private readonly DictionaryBidirectional<TKey1, TKey2> _keyDict;

        public int Count
        {
            get { return _valueDict.Count; }
        }

        public ICollection<TKey1> FirstKeys
        {
            get { return _valueDict.Keys; }
        }

        public ICollection<TKey2> SecondKeys
        {
            // Builds a new list on every call, so the result is a snapshot, whereas FirstKeys and
            // Values are live views of the dictionary.
            get { return _keyDict.Select((Func<Pair<TKey1, TKey2>, TKey2>)(keyPair => keyPair.Second)).ToList(); }
        }

        public ICollection<TValue> Values
        {
            get { return _valueDict.Values; }
        }

        public DualKeyDictionary()
        {
            _valueDict = new Dictionary<TKey1, TValue>();
            _keyDict = new DictionaryBidirectional<TKey1, TKey2>();
        }

        public void Add(TKey1 key1, TKey2 key2, TValue value)
        {
            // The value dictionary is written first, so a duplicate first key throws
            // ArgumentException here before the key map is touched.
            _valueDict.Add(key1, value);
            _keyDict.Add(key1, key2);
        }

        public void RemoveByFirst(TKey1 key1)
        {
            // Dictionary.Remove returns false rather than throwing when the key is missing.
            _valueDict.Remove(key1);
            _keyDict.RemoveByFirst(key1);
        }

        public void RemoveBySecond(TKey2 key2)
        {
            // The first key is needed to remove the value, so a second key that is not present
            // makes this call a silent no-op.
            if (TryGetFirstKey(key2, out var key1))
            {
                _valueDict.Remove(key1);
                _keyDict.RemoveBySecond(key2);
            }
        }

        public TValue GetByFirst(TKey1 key1)
        {
            return _valueDict[key1];
        }

        public TValue GetBySecond(TKey2 key2)
        {
            if (!_keyDict.TryGetBySecond(key2, out var key1))
            {
                throw new KeyNotFoundException();
            }

            return GetByFirst(key1);
        }

        public void SetByFirst(TKey1 key1, TValue value)
        {
            // Only replaces an existing value and never adds a key, because a new entry needs both
            // keys through Add.
            if (_valueDict.ContainsKey(key1))
            {
                _valueDict[key1] = value;
                return;
            }

            throw new KeyNotFoundException();
        }

        public void SetBySecond(TKey2 key2, TValue value)
        {
            if (!_keyDict.TryGetBySecond(key2, out var key1))
            {
                throw new KeyNotFoundException();
            }

            SetByFirst(key1, value);
        }

        public bool TryGetByFirst(TKey1 key1, out TValue value)
        {
            return _valueDict.TryGetValue(key1, out value);
        }

        public bool TryGetBySecond(TKey2 key2, out TValue value)
        {
            value = default(TValue);
            // The lookup short-circuits: the value is fetched only when the second key maps to a
            // first key, and otherwise value stays at its default.
            return _keyDict.TryGetBySecond(key2, out var key1) && _valueDict.TryGetValue(key1, out value);
        }

        public bool ContainsFirstKey(TKey1 key1)
        {
            return _valueDict.ContainsKey(key1);
        }

        public bool ContainsSecondKey(TKey2 key2)
        {
            return _keyDict.ContainsSecond(key2);
        }

        public bool TryGetFirstKey(TKey2 key2, out TKey1 key1)
        {
            return _keyDict.TryGetBySecond(key2, out key1);
        }

        public bool TryGetSecondKey(TKey1 key1, out TKey2 key2)
        {
            return _keyDict.TryGetByFirst(key1, out key2);
        }

        public void Clear()
        {
            _valueDict.Clear();
            _keyDict.Clear();
        }

        /// <summary>
        /// A public GetEnumerator is enough for foreach to work on this class; it enumerates
        /// first-key/value pairs in the dictionary's own order.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey1, TValue>> GetEnumerator()
        {
            return GetFirstEnumerator();
        }

        public IEnumerator<KeyValuePair<TKey1, TValue>> GetFirstEnumerator()
        {
            return _valueDict.GetEnumerator();
        }
    }
}
