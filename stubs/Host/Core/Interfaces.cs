// Stand-in for the host's storage contracts (QUADATO.Harness.Core.Interfaces).
using System.Collections.Generic;
using System.IO;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.Core.Interfaces
{
    /// <summary>Reads the named data chunks of a part through integer file ids.</summary>
    public interface IStorageRead
    {
        bool StorageContains(GUIDVer guidVer);
        int StorageOpenRead(GUIDVer guidVer);
        void StorageClose(int fid, bool changed = false);
        byte[] StorageGetDataBuffer(int fid, string name);
        byte[] StorageGetDataBuffer(int fid, string name, bool fastAccess);
        void StorageGetDataBuffer(int fid, string name, Stream streamToFill);
        Dictionary<string, byte[]> StorageGetDataBuffers(int fid, List<string> names);
        List<string> StorageGetAllParts(int fid, bool fastAccess = false);
        bool StorageValidateData(int fid, out string errorMessage);
        void StorageFillAllChunks(int fid, out FlexMemoryStream streamItem, out Dictionary<string, PositionInfo> index);
    }

    /// <summary>Also writes a part's chunks.</summary>
    public interface IStorage : IStorageRead
    {
        int StorageOpenWrite(GUIDVer guidVer);
        bool StorageCopyData(GUIDVer source, GUIDVer target);
        void StorageFlush(int fid);
        void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess = false);
        void StorageBeginSave(int fid, string name, int chunkLen);
        void StorageSave(int fid, string name, byte[] buffer, int validDataCount);
        void StorageEndSave(int fid, string name);
    }
}
