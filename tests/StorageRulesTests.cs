using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders;
using Xunit;

/// <summary>
/// The file cache provider is used directly, without the host's loader.
/// </summary>
public class StorageRulesTests
{
    private const string G = "{11111111-2222-3333-4444-555555555555}";

    [Fact]
    public void FileStorageRecreatesATruncatedSmallFileAndDropsAnEmptyOne()
    {
        var dir = ContainerLibraryTests.TempDir();
        var cache = new ProjectLibPartsCacheProvider(dir);
        var storage = (StorageBase)cache.StorageRead;
        var gv = new GUIDVer(G, 1);
        // The file holds only a few bytes. Opening it for writing must still succeed and replace
        // it.
        File.WriteAllBytes(Path.Combine(dir, G + "_1.hxlp"), Encoding.ASCII.GetBytes("FLX1\u0002"));

        int fid = storage.StorageOpenWrite(gv);
        Assert.True(fid > 0);
        storage.StorageSaveImmediately(fid, "a", new byte[] { 1, 2, 3 });
        storage.StorageClose(fid, true);
        Assert.Equal(new byte[] { 1, 2, 3 }, storage.StorageGetDataBuffer(storage.StorageOpenRead(gv), "a"));

        var empty = new GUIDVer(G, 2);
        // A file opened for writing and closed with nothing written leaves no part behind.
        // Contains is false and OpenRead gives -1.
        storage.StorageClose(storage.StorageOpenWrite(empty), true);
        Assert.False(storage.StorageContains(empty));
        Assert.Equal(-1, storage.StorageOpenRead(empty));
    }

    [Fact]
    public void FileStorageCopyNeverOverwrites()
    {
        var cache = new ProjectLibPartsCacheProvider(ContainerLibraryTests.TempDir());
        cache.RegisterPart(ContainerLibraryTests.Part(G, 1, "One", "red"));
        cache.RegisterPart(ContainerLibraryTests.Part(G, 2, "Two", "red"));
        var storage = (StorageBase)cache.StorageRead;
        // Copying onto an existing version is refused, and its data stays as it was (checked
        // below).
        Assert.False(storage.StorageCopyData(new GUIDVer(G, 1), new GUIDVer(G, 2)));
        Assert.True(storage.StorageCopyData(new GUIDVer(G, 1), new GUIDVer(G, 3)));
        Assert.Equal("One", cache.GetPart(G, 3).Name);
        Assert.Equal("Two", cache.GetPart(G, 2).Name);
    }

    [Fact]
    public void SharedPropertyValueIsUsableOnlyWithinOnePartGuid()
    {
        Func<string, List<Property>> erp = v => new List<Property> { new Property(new PropDef("ERP"), new ValueHolder(v)) };
        var cache = new PropertyValueCache();
        cache.Init(new Dictionary<GUIDVer, List<Property>>
        {
            { new GUIDVer("A", 1), erp("E-1") },
            { new GUIDVer("A", 2), erp("E-1") },
            { new GUIDVer("B", 1), erp("E-2") },
            { new GUIDVer("C", 1), new List<Property> { erp("E-3")[0], erp("E-3")[0] } },
        });
        // E-1 is held only by A versions, so A 3 may use it. E-2 belongs to B and is refused
        // unless B 1 is in the list of versions to ignore.
        Assert.True(cache.CanUseSharedProperty("E-1", new List<GUIDVer>(), new GUIDVer("A", 3)));
        Assert.False(cache.CanUseSharedProperty("E-2", new List<GUIDVer>(), new GUIDVer("A", 3)));
        Assert.True(cache.CanUseSharedProperty("E-2", new List<GUIDVer> { new GUIDVer("B", 1) }, new GUIDVer("A", 3)));
        Assert.True(cache.CanUseSharedProperty("E-3", new List<GUIDVer>(), new GUIDVer("A", 3)));
    }
}
