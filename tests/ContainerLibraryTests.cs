using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders;
using Xunit;

public class ContainerLibraryTests
{
    private const string G = "{11111111-2222-3333-4444-555555555555}";

    internal static GenericPart Part(string guid, int ver, string name, string color)
    {
        var p = new GenericPart(guid, ver) { Name = name };
        p.Properties.Add(new Property(new PropDef("color"), new ValueHolder(color)));
        return p;
    }

    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "stdprov-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void WriteChunk(IStorageRead storage, GUIDVer gv, string name, string text)
    {
        var s = (IStorage)storage;
        int fid = s.StorageOpenWrite(gv);
        s.StorageSaveImmediately(fid, name, Encoding.UTF8.GetBytes(text));
        s.StorageClose(fid, true);
    }

    private static string ReadChunk(IStorageRead storage, GUIDVer gv, string name)
    {
        int fid = storage.StorageOpenRead(gv);
        var data = storage.StorageGetDataBuffer(fid, name);
        storage.StorageClose(fid);
        return data == null ? null : Encoding.UTF8.GetString(data);
    }

    /// <summary>The part, material, pattern and chunk operations that every container library offers.</summary>
    private static void PartsMaterialsChunks(ILibraryProvider lib)
    {
        lib.RegisterPart(Part(G, 1, "Bolt", "red"));
        lib.RegisterPart(Part(G, 2, "Bolt", "blue"));
        Assert.Equal("red", lib.GetPart(new GUIDVer(G, 1)).Properties["color"].ValueHolder.StrVal);
        var versions = new GenericPartList();
        Assert.True(lib.GetParts(G, versions));
        Assert.Equal(new[] { 1, 2 }, versions.Select(p => p.Version).OrderBy(v => v));

        lib.UpdatePart(Part(G, 2, "Bolt", "green"));
        lib.UpdatePart(Part(G, 2, "Bolt", "green"), lib.GetPart(new GUIDVer(G, 2))); // as the host does, with the part as it was before the edit
        Assert.Equal("green", lib.GetPart(new GUIDVer(G, 2)).Properties["color"].ValueHolder.StrVal);
        lib.RemovePart(lib.GetPart(new GUIDVer(G, 1)), true);
        Assert.Null(lib.GetPart(new GUIDVer(G, 1)));

        var mid = Guid.NewGuid();
        lib.RegisterMaterial(new Material { Id = mid, Version = 1, Name = "Steel" });
        lib.RegisterMaterial(new Material { Id = mid, Version = 3, Name = "Steel3", DiffuseMap = new Bitmap(2, 2) });
        var m = lib.GetMaterial(mid);
        Assert.Equal("Steel3", m.Name);
        Assert.Equal(2, m.DiffuseMap.Width);
        var pid = Guid.NewGuid();
        lib.RegisterPattern(new Pattern { Id = pid, Version = 1, Name = "Dots" });
        Assert.Equal("Dots", lib.GetPattern(pid).Name);

        WriteChunk(lib.StorageRead, new GUIDVer(G, 2), "graphics", "scene");
        Assert.Equal("scene", ReadChunk(lib.StorageRead, new GUIDVer(G, 2), "graphics"));
        Assert.Equal("Bolt", lib.GetPart(new GUIDVer(G, 2)).Name);
    }

    [Fact]
    public void MemoryLibraryComesFromTheIoCContainerAndKeepsItsItemsUntilCleared()
    {
        var lib = SimpleIoCContainer.GetInstance<IMemoryLibraryProvider>();
        Assert.IsType<MemoryLibraryProvider>(lib);
        Assert.NotSame(lib, SimpleIoCContainer.GetInstance<IMemoryLibraryProvider>());
        PartsMaterialsChunks(lib);
        lib.Clear();
        Assert.Null(lib.GetPart(new GUIDVer(G, 2)));
        Assert.False(lib.GetParts(G, new GenericPartList()));
    }

    [Fact]
    public void FlexContainerLibraryKeepsItsItemsInTheHostContainer()
    {
        var file = Path.Combine(TempDir(), "box.flx");
        var backing = FileManager.OpenUpdate(file, FlexStreamFileType.SINGLE_FILE, false);
        PartsMaterialsChunks(new FlexContainerProvider(new FlexContainer(backing)));
        backing.Flush();

        var reopened = new FlexContainerProvider(new FlexContainer(FileManager.OpenUpdate(file, FlexStreamFileType.SINGLE_FILE, false)));
        Assert.Equal("green", reopened.GetPart(new GUIDVer(G, 2)).Properties["color"].ValueHolder.StrVal);
        Assert.Equal("scene", ReadChunk(reopened.StorageRead, new GUIDVer(G, 2), "graphics"));
    }

    [Fact]
    public void ProjectCacheKeepsOneFilePerPartVersionAndReadsItBackLater()
    {
        var dir = TempDir();
        PartsMaterialsChunks(new ProjectLibPartsCacheProvider(dir));
        Assert.True(File.Exists(Path.Combine(dir, G + "_2.hxlp")));
        Assert.False(File.Exists(Path.Combine(dir, G + "_1.hxlp")));

        var again = new ProjectLibPartsCacheProvider(dir);
        Assert.Equal("green", again.GetPart(G, 2).Properties["color"].ValueHolder.StrVal);
        Assert.Equal(new[] { "Steel", "Steel3" }, again.GetAllMaterials().Select(m => m.Name).OrderBy(n => n));
        again.RepairAndCompress();
        Assert.Equal("scene", ReadChunk(again.StorageRead, new GUIDVer(G, 2), "graphics"));
    }

    [Fact]
    public void ImportIntoTheProjectCacheCopiesTheFileAndAddsThePart()
    {
        var dir = TempDir();
        var importFile = Path.Combine(TempDir(), "import.hxlp");
        var writer = FileManager.OpenUpdate(importFile, FlexStreamFileType.Library, false);
        writer.Write("scene", Encoding.UTF8.GetBytes("3d"), false);
        FileManager.FinalizeWriterStream(writer, true);

        var cache = new ProjectLibPartsCacheProvider(dir);
        cache.CreateFileFromImport(importFile, new LibEntity(Part(G, 5, "Imported", "black")));
        Assert.Equal("3d", ReadChunk(cache.StorageRead, new GUIDVer(G, 5), "scene"));
        Assert.Equal("Imported", cache.GetPart(G, 5).Name);
    }

    [Fact]
    public void ColorMaterialsAreGroupedByName()
    {
        var cache = new ProjectLibPartsCacheProvider(TempDir());
        cache.RegisterMaterial(new Material { Id = Guid.NewGuid(), Version = 1, Name = "Red", IsColorOnly = true, Diffuse = Color.Red });
        cache.RegisterMaterial(new Material { Id = Guid.NewGuid(), Version = 1, Name = "Red", IsColorOnly = true, Diffuse = Color.Red });
        cache.RegisterMaterial(new Material { Id = Guid.NewGuid(), Version = 1, Name = "NoColor", IsColorOnly = true });
        cache.RegisterMaterial(new Material { Id = Guid.NewGuid(), Version = 1, Name = "Textured", Diffuse = Color.Blue });
        Dictionary<string, List<GUIDVer>> seen = null;
        var colors = cache.GetAllColorMaterials(ref seen).ToList();
        Assert.Equal("Red", Assert.Single(colors).Name);
        Assert.Equal(2, seen["Red"].Count);
    }
}
