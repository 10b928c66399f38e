/*
 * Stores one row of values keyed by table and column, and exposes it through IDataRecord by
 * ordinal. Add gives each new key the next ordinal in insertion order. Remove renumbers the
 * remaining keys so the ordinals stay 0..n-1. The constructor that takes an IDataRecord copies
 * every field. It reads each column's table name through reflection on non-public reader metadata;
 * when that metadata is not there, the table name stays null. The typed getters unbox the stored
 * value directly, so the value must already be that exact type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    public class SqlData : IEnumerable<Tuple<TableColumnKey, object>>, IDataRecord
    {
        /// <summary>
        /// Highest ordinal handed out so far. It starts at -1 so the first Add gets 0.
        /// </summary>
        private int _idMax = -1;
        private readonly Dictionary<int, TableColumnKey> _idToTabCol = new Dictionary<int, TableColumnKey>();
        /// <summary>
        /// Keys are compared with TableColumnKeyComparer, so keys it treats as equal share one
        /// entry.
        /// </summary>
        private readonly Dictionary<TableColumnKey, object> _data = new Dictionary<TableColumnKey, object>(new TableColumnKeyComparer());

        public SqlData()
        {
        }

        public SqlData(IDataRecord record)
        {
            var metaData = record.GetType().GetProperty("MetaData", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(record, null);
            // .NET Framework names the field metaDataArray, Mono and .NET Core _metaDataArray.
            var mdField = metaData?.GetType().GetField("metaDataArray", BindingFlags.Instance | BindingFlags.NonPublic) ?? metaData?.GetType().GetField("_metaDataArray", BindingFlags.Instance | BindingFlags.NonPublic);
            // md stays null when the property or field is not found. Every table name is then null
            // and only the column name tells keys apart.
            var md = (Array)mdField?.GetValue(metaData);
            for (int i = 0; i < record.FieldCount; i++)
            {
                string column = record.GetName(i);
                object data = record.GetValue(i);
                string tableName = null;
                if (md != null && i < md.Length)
                {
                    object tableInfo = md.GetValue(i);
                    tableName = tableInfo?.GetType().GetProperty("tableName", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(tableInfo, null)?.ToString();
                }
                var tableColumnKey = new TableColumnKey(tableName, column);
                // If two fields give the same key, the later value replaces the earlier one and
                // keeps the earlier ordinal, so FieldCount can end up lower than
                // record.FieldCount.
                Add(tableColumnKey, data);
            }
        }

        public string GetName(int i)
        {
            if (_idToTabCol.ContainsKey(i))
                return _idToTabCol[i].Column;
            return null;
        }

        public string GetDataTypeName(int i)
        {
            // Returns the full name of the value's runtime type (DBNull gives "System.DBNull"), or
            // null when the ordinal is unknown.
            return GetValue(i)?.GetType().ToString();
        }

        public Type GetFieldType(int i)
        {
            return GetValue(i).GetType();
        }

        public object GetValue(int i)
        {
            if (_idToTabCol.ContainsKey(i))
                return _data[_idToTabCol[i]];
            return null;
        }

        public int GetValues(object[] values)
        {
            // Values in ordinal order. If values is null, only the count is returned. Otherwise
            // the call copies as many as fit: with 3 stored and an array of 2, it copies the first
            // two and returns 2.
            var result = (from key in _idToTabCol.Keys.OrderBy(key => key) select _data[_idToTabCol[key]]).ToArray();

            if (values == null)
                return result.Length;
            var count = Math.Min(values.Length, result.Length);
            Array.Copy(result, values, count);
            return count;
        }

        public int GetOrdinal(string name)
        {
            // Matches the column name exactly, whatever the table.
            var data = _idToTabCol.FirstOrDefault(kv => kv.Value.Column == name);
            // A name that is not found leaves a default entry with a null key, which gives -1.
            if (data.Value?.Column != null)
                return data.Key;
            return -1;
        }

        public bool GetBoolean(int i)
        {
            // Unboxing needs the exact type here and in the getters below: a stored long read
            // through GetInt32 throws InvalidCastException, and so does DBNull.
            return (bool)GetValue(i);
        }

        public byte GetByte(int i)
        {
            return (byte)GetValue(i);
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
        {
            var ary = (byte[])GetValue(i);
            // Copies the smallest of the requested length, the bytes left in the field and the
            // space left in the buffer. A 10-byte field read from offset 4 into an 8-byte buffer
            // at offset 2 with length 100 gives min(100, 6, 6) = 6.
            var len = Math.Min(length, Math.Min(ary.Length - fieldOffset, buffer.Length - bufferOffset));
            Array.Copy(ary, fieldOffset, buffer, bufferOffset, len);
            return len;
        }

        public char GetChar(int i)
        {
            return (char)GetValue(i);
        }

        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
        {
            // The stored value must be a char[]; a string value fails this cast.
            var ary = (char[])GetValue(i);
            var len = Math.Min(length, Math.Min(ary.Length - fieldOffset, buffer.Length - bufferOffset));
            Array.Copy(ary, fieldOffset, buffer, bufferOffset, len);
            return len;
        }

        public Guid GetGuid(int i)
        {
            return (Guid)GetValue(i);
        }

        public short GetInt16(int i)
        {
            return (short)GetValue(i);
        }

        public int GetInt32(int i)
        {
            return (int)GetValue(i);
        }

        public long GetInt64(int i)
        {
            return (long)GetValue(i);
        }

        public float GetFloat(int i)
        {
            return (float)GetValue(i);
        }

        public double GetDouble(int i)
        {
            return (double)GetValue(i);
        }

        public string GetString(int i)
        {
            var value = GetValue(i);
            // DBNull becomes an empty string. An unknown ordinal yields null, and (string)null is
            // null.
            if (value is DBNull)
                return String.Empty;
            return (string)value;
        }

        public decimal GetDecimal(int i)
        {
            return (decimal)GetValue(i);
        }

        public DateTime GetDateTime(int i)
        {
            return (DateTime)GetValue(i);
        }

        /// <summary>
        /// With error set to true, any call to this member is a compile error.
        /// </summary>
        [Obsolete("Not implemented", true)]
        public IDataReader GetData(int i)
        {
            throw new NotSupportedException();
        }

        public bool IsDBNull(int i)
        {
            // An unknown ordinal gives null, so the result is false.
            return this[i] is DBNull;
        }

        /// <summary>
        /// Counts stored values; this equals the highest ordinal plus one.
        /// </summary>
        public int FieldCount => _data.Count;

        [Obsolete("Should not be used because of issue with overwriting values of columns with the same name after joining tables", true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public object this[string name]
        {
            get { return this[null, name]; }
        }

        public object this[string table, string name]
        {
            get
            {
                // With a null table, the first key whose column matches is used. When none
                // matches, FirstOrDefault gives a null key, and the TableColumnKey indexer returns
                // null for it.
                return table == null
                    ? this[_idToTabCol.FirstOrDefault(kv => kv.Value.Column == name).Value]
                    : this[new TableColumnKey(table, name)];
            }
        }

        public object this[int i]
        {
            get
            {
                return _idToTabCol.ContainsKey(i) 
                    ? _data[_idToTabCol[i]] 
                    : null;
            }
        }

        public object this[TableColumnKey tableColumnKey]
        {
            get
            {
                return tableColumnKey != null && ContainsKey(tableColumnKey) 
                    ? _data[tableColumnKey] 
                    : null;
            }
            set
            {
                // Setting inserts a new key at the next ordinal or replaces the value of an
                // existing key.
                Add(tableColumnKey, value);
            }
        }

        public IEnumerator<Tuple<TableColumnKey, object>> GetEnumerator()
        {
            // Pairs come in the dictionary's enumeration order, not by ordinal; GetValues gives
            // ordinal order.
            return _data.Select(kv => new Tuple<TableColumnKey, object>(kv.Key, kv.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(TableColumnKey tableColumnKey, object value)
        {
            // An existing key keeps its ordinal. Adding A and B gives 0 and 1, and adding A again
            // still leaves FieldCount at 2.
            if (_data.ContainsKey(tableColumnKey))
            {
                _data[tableColumnKey] = value;
            }
            else
            {
                var id = ++_idMax;
                _data.Add(tableColumnKey, value);
                _idToTabCol.Add(id, tableColumnKey);
            }
        }

        public bool ContainsKey(TableColumnKey tableColumnKey)
        {
            return _data.ContainsKey(tableColumnKey);
        }

        public void Remove(TableColumnKey tableColumnKey)
        {
            // Removes the value and renumbers the remaining ordinals in their existing order.
            if (_data.Remove(tableColumnKey))
            {
                // Keeps the old ordinal order of the surviving keys. With keys at 0, 1 and 2,
                // removing 1 moves the former 2 to ordinal 1.
                var keys = _idToTabCol.OrderBy(kv => kv.Key).Select(kv => kv.Value).Where(k => _data.ContainsKey(k)).ToList();
                _idToTabCol.Clear();
                for (int i = 0; i < keys.Count; i++)
                    _idToTabCol.Add(i, keys[i]);
                // Resets the counter so the next Add continues at keys.Count.
                _idMax = keys.Count - 1;
            }
        }
    }
}
