// Stand-in for the host's chunk files (QUADATO.Harness.Core.Serialization.*): named chunks kept in
// a file, in memory or in a container entry, written and read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.Core.Serialization.Interfaces
{
    public partial class FlexStreamHeaderEntry
    {
        public int Length { get; set; }
        public bool IsUnused { get; set; }
    }

    public interface IFlexFile : IDisposable
    {
        string FilePath { get; }
        bool ReadOnlyAccess { get; }
        int GetHeaderCount(bool fastAccess);
        void Close(bool changed);
    }

    public interface IFlexReader : IFlexFile
    {
        byte[] ReadChunk(string name, bool fastAccess = false);
        IEnumerable<KeyValuePair<string, FlexStreamHeaderEntry>> GetFlexHeaderEntries(bool fastAccess);
        int BeginReadBuffer(string name);
        bool ReadBuffer(string name, byte[] buffer, out int read);
        void EndReadBuffer();
    }

    public interface IFlexWriter : IFlexReader
    {
        void Write(string name, byte[] data, bool fastAccess);
        void Flush();
        void BeginUpdateChunk(string name, int chunkLen);
        void UpdateChunk(string name, byte[] buffer, int validDataCount);
        void EndUpdateChunk(string name);
        FlexStreamHeaderEntry GetHeaderEntry(string name);
        string TempPath { get; }
        bool IsFileClosed { get; }
        void RemoveChunk(string name);
        void ActivateDefragmentOnFlush();
    }
}

namespace QUADATO.Harness.Core.Serialization.FlexStream
{
    public enum FlexStreamFileType { Library, SINGLE_FILE }

    /// <summary>
    /// Two sets of named chunks (normal and fast-access). Saved as: "FLX1", count, then for each
    /// chunk its set flag, name, length and bytes. A truncated file throws EndOfStreamException.
    /// </summary>
    public partial class FlexFile : IFlexWriter
    {
        private readonly Dictionary<string, byte[]> _normal = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, byte[]> _fast = new Dictionary<string, byte[]>();
        private readonly Action<FlexFile> _save;
        private MemoryStream _pending;
        private int _readPos;
        private byte[] _reading;

        public FlexFile(string path, bool readOnly, Action<FlexFile> save)
        {
            FilePath = path;
            ReadOnlyAccess = readOnly;
            _save = save;
        }

        public string FilePath { get; }
        public bool ReadOnlyAccess { get; }

        private Dictionary<string, byte[]> Set(bool fast) { return fast ? _fast : _normal; }

        public void Load(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (new string(r.ReadChars(4)) != "FLX1")
                    throw new InvalidDataException("Not a flex file: " + FilePath);
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    bool fast = r.ReadBoolean();
                    string name = r.ReadString();
                    int len = r.ReadInt32();
                    var bytes = r.ReadBytes(len);
                    if (bytes.Length < len)
                        throw new EndOfStreamException("Flex file truncated: " + FilePath);
                    Set(fast)[name] = bytes;
                }
            }
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write("FLX1".ToCharArray());
                w.Write(_normal.Count + _fast.Count);
                foreach (var set in new[] { _normal, _fast })
                {
                    foreach (var chunk in set)
                    {
                        w.Write(set == _fast);
                        w.Write(chunk.Key);
                        w.Write(chunk.Value.Length);
                        w.Write(chunk.Value);
                    }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public int GetHeaderCount(bool fastAccess) { return Set(fastAccess).Count; }

        public byte[] ReadChunk(string name, bool fastAccess = false)
        {
            byte[] data;
            return Set(fastAccess).TryGetValue(name, out data) ? data : null;
        }

        public IEnumerable<KeyValuePair<string, FlexStreamHeaderEntry>> GetFlexHeaderEntries(bool fastAccess)
        {
            return Set(fastAccess).Select(c => new KeyValuePair<string, FlexStreamHeaderEntry>(c.Key, new FlexStreamHeaderEntry { Length = c.Value.Length })).ToList();
        }

        public int BeginReadBuffer(string name)
        {
            _reading = ReadChunk(name) ?? ReadChunk(name, true) ?? new byte[0];
            _readPos = 0;
            return _reading.Length;
        }

        public bool ReadBuffer(string name, byte[] buffer, out int read)
        {
            read = Math.Min(buffer.Length, _reading.Length - _readPos);
            Array.Copy(_reading, _readPos, buffer, 0, read);
            _readPos += read;
            return read > 0;
        }

        public void EndReadBuffer() { _reading = null; }

        public void Write(string name, byte[] data, bool fastAccess)
        {
            if (data == null)
                Set(fastAccess).Remove(name);
            else
                Set(fastAccess)[name] = data;
        }

        public void BeginUpdateChunk(string name, int chunkLen) { _pending = new MemoryStream(chunkLen); }
        public void UpdateChunk(string name, byte[] buffer, int validDataCount) { _pending.Write(buffer, 0, validDataCount); }

        public void EndUpdateChunk(string name)
        {
            Write(name, _pending.ToArray(), false);
            _pending = null;
        }

        public void Flush() { _save?.Invoke(this); }

        public void Close(bool changed)
        {
            if (changed && !ReadOnlyAccess)
                Flush();
        }

        public void Dispose() { }
    }
}

namespace QUADATO.Harness.Core.Serialization.Managers
{
    public partial class FlexMemoryStream : MemoryStream { }

    public partial class PositionInfo
    {
        public long Position { get; set; }
        public long Length { get; set; }
    }

    public static partial class FileManager
    {
        private static void SaveToDisk(FlexFile f) { File.WriteAllBytes(f.FilePath, f.ToBytes()); }

        public static IFlexReader OpenRead(string path, bool fastOnly)
        {
            var file = new FlexFile(path, true, null);
            file.Load(File.ReadAllBytes(path));
            return file;
        }

        public static IFlexWriter OpenUpdate(string path, FlexStreamFileType type, bool compressed, int wndSize = 128, float factor = 500f)
        {
            var file = new FlexFile(path, false, SaveToDisk);
            if (File.Exists(path) && new FileInfo(path).Length > 0)
                file.Load(File.ReadAllBytes(path));
            return file;
        }

        public static IFlexWriter OpenUpdateMemFile() { return new FlexFile(null, false, null); }

        public static void FinalizeReader(IFlexReader reader) { reader?.Close(false); }
        public static void FinalizeWriterStream(IFlexWriter writer, bool changed) { writer?.Close(changed); }

        /// <summary>Rewrites the file from its readable chunks.</summary>
        public static void HealFile(string path)
        {
            var reader = OpenRead(path, false);
            var writer = new FlexFile(path, false, SaveToDisk);
            HealFile(reader, writer);
            writer.Flush();
        }

        public static void HealFile(IFlexReader reader, IFlexWriter writer)
        {
            foreach (var fast in new[] { false, true })
                foreach (var entry in reader.GetFlexHeaderEntries(fast))
                    writer.Write(entry.Key, reader.ReadChunk(entry.Key, fast), fast);
        }

        public static byte[] SerializeObject(object data)
        {
            using (var ms = new MemoryStream())
            {
                Formatter().Serialize(ms, data);
                return ms.ToArray();
            }
        }

        public static object DeserializeObject(byte[] data)
        {
            if (data == null)
                return null;
            using (var ms = new MemoryStream(data))
                return Formatter().Deserialize(ms);
        }
    }
}

namespace QUADATO.Harness.Core.Serialization
{
    /// <summary>
    /// Entries ("contents") kept as chunks of a backing flex file; each entry is itself a flex file.
    /// Writers hand their chunks back to the backing file when flushed or released.
    /// </summary>
    public partial class FlexContainer
    {
        public enum LoadType { Write, Compressed }

        private readonly IFlexWriter _backing;
        private readonly Dictionary<string, FlexFile> _open = new Dictionary<string, FlexFile>();
        private readonly Dictionary<string, LoadType> _types = new Dictionary<string, LoadType>();

        public FlexContainer(IFlexWriter backing) { _backing = backing; }

        public IEnumerable<string> Items { get { return _backing.GetFlexHeaderEntries(false).Select(e => e.Key).ToList(); } }

        public bool Contains(string cid) { return _backing.ReadChunk(cid) != null; }

        private FlexFile Open(string cid, bool readOnly)
        {
            var file = new FlexFile(cid, readOnly, f => _backing.Write(cid, f.ToBytes(), false));
            var data = _backing.ReadChunk(cid);
            if (data != null && data.Length > 0)
                file.Load(data);
            return file;
        }

        public IFlexWriter CreateContent(string cid, LoadType type)
        {
            var file = new FlexFile(cid, false, f => _backing.Write(cid, f.ToBytes(), false));
            file.Flush();
            _types[cid] = type;
            return _open[cid] = file;
        }

        public IFlexReader GetReader(string cid) { return Contains(cid) ? Open(cid, true) : null; }

        public IFlexWriter GetWriter(string cid) { return _open[cid] = Open(cid, false); }

        public void ReleaseContent(string cid)
        {
            FlexFile file;
            if (cid != null && _open.TryGetValue(cid, out file))
            {
                _open.Remove(cid);
                if (Contains(cid))
                    file.Flush();
            }
        }

        public void RemoveContent(string cid)
        {
            _open.Remove(cid);
            _types.Remove(cid);
            _backing.Write(cid, null, false);
        }

        public bool CopyContent(string source, string target)
        {
            var data = _backing.ReadChunk(source);
            if (data == null)
                return false;
            _backing.Write(target, data, false);
            _types[target] = GetLoadType(source);
            return true;
        }

        public bool CopyContentLibImportPartUpgrade(string source, string target) { return CopyContent(source, target); }

        public void MoveContent(string source, string target)
        {
            if (CopyContent(source, target))
                RemoveContent(source);
        }

        public IEnumerable<string> GetAllLoads(string guid) { return Items.Where(i => i.StartsWith(guid + "_", StringComparison.OrdinalIgnoreCase)).ToList(); }

        private LoadType GetLoadType(string cid)
        {
            LoadType type;
            return _types.TryGetValue(cid, out type) ? type : LoadType.Compressed;
        }

        public IEnumerable<string> GetContentIDs(LoadType type) { return Items.Where(i => GetLoadType(i) == type).ToList(); }

        public long GetContentLength(string cid) { return _backing.ReadChunk(cid)?.Length ?? 0; }

        public void HealContent(string cid)
        {
            var reader = Open(cid, true);
            var writer = new FlexFile(cid, false, f => _backing.Write(cid, f.ToBytes(), false));
            FileManager.HealFile(reader, writer);
            writer.Flush();
        }
    }
}
