/*
 * Wraps an in-memory updatable flex file that is opened at construction and passes each
 * IFlexWriter member through to it. Because calls pass straight through, any call order the inner
 * writer requires holds here as well. The wrapper owns the inner writer, and Dispose and Close go
 * directly to it. IsFileError is the one member that answers on its own instead of asking the
 * inner writer.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.StdProviders.MasterData
{
    public class MasterDataCache : IFlexWriter
    {
        private IFlexWriter _cache;

        public MasterDataCache()
        {
            // Opened once per instance; the field is not reassigned anywhere in the class, so
            // every member works on this same writer.
            _cache = FileManager.OpenUpdateMemFile();
        }

        public void Dispose()
        {
            // Disposes the inner memory file, which is the only resource the wrapper holds.
            _cache.Dispose();
        }

        public FlexStreamHeaderEntry GetHeaderEntry(string name)
        {
            return _cache.GetHeaderEntry(name);
        }

        public void Close(bool save = true)
        {
            _cache.Close(save);
        }

        public string TempPath
        {
            get { return _cache.TempPath; }
        }

        public string FilePath
        {
            get { return _cache.FilePath; }
        }

        public int GetHeaderCount(bool ForceDezip)
        {
            return _cache.GetHeaderCount(ForceDezip);
        }

        public bool ReadOnlyAccess
        {
            get { return _cache.ReadOnlyAccess; }
        }

        public IEnumerable<KeyValuePair<string, FlexStreamHeaderEntry>> GetFlexHeaderEntries(bool fastAccess)
        {
            return _cache.GetFlexHeaderEntries(fastAccess);
        }

        public byte[] ReadChunk(string name)
        {
            return _cache.ReadChunk(name);
        }

        public byte[] ReadChunk(string name, bool onlyNonzip)
        {
            return _cache.ReadChunk(name, onlyNonzip);
        }

        public int BeginReadBuffer(string name)
        {
            return _cache.BeginReadBuffer(name);
        }

        public bool ReadBuffer(string name, byte[] buffer, out int len)
        {
            return _cache.ReadBuffer(name, buffer, out len);
        }

        public void EndReadBuffer()
        {
            _cache.EndReadBuffer();
        }

        public void BeginUpdateChunk(string name, int chunkLen)
        {
            _cache.BeginUpdateChunk(name, chunkLen);
        }

        public void UpdateChunk(string name, byte[] buffer, int validDataCount)
        {
            _cache.UpdateChunk(name, buffer, validDataCount);
        }

        public void EndUpdateChunk(string name)
        {
            _cache.EndUpdateChunk(name);
        }

        public void Write(string name, byte[] buffer, bool fastAccess)
        {
            _cache.Write(name, buffer, fastAccess);
        }

        public void RemoveChunk(string name)
        {
            _cache.RemoveChunk(name);
        }

        public void Flush()
        {
            _cache.Flush();
        }

        public void ActivateDefragmentOnFlush()
        {
            _cache.ActivateDefragmentOnFlush();
        }

        public bool IsFileClosed
        {
            get { return _cache.IsFileClosed; }
        }

        public bool IsFileError
        {
            // Answers false by itself rather than asking the inner writer.
            get { return false; }
        }
    }
}
