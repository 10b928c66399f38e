using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using QUADATO.Harness.StdProviders.Cloud;
using Xunit;

/// <summary>Runs the cloud service replacement (stubs/CloudService) on a free port over a folder of part XML.</summary>
public class CloudServiceFixture : IDisposable
{
    /// <summary>
    /// Part files in the service folder are named by these GUIDs without braces, and GetPart of a
    /// GUID with no such file gives null.
    /// </summary>
    public const string Plug = "{11111111-2222-3333-4444-555555555555}", Box = "{99999999-2222-3333-4444-555555555555}", Token = "secret";
    /// <summary>
    /// A null name leaves out NAME; the pin built that way at (9, 9) is expected to be missing from
    /// pin_list.
    /// </summary>
    private static string Pin(string name, string x, string y) =>
        $"<Structure name='S_PIN'>{(name == null ? "" : $"<Property name='NAME' value='{name}'/>")}<Property name='XPOSITION' value='{x}'/><Property name='YPOSITION' value='{y}'/><Property name='ZPOSITION' value='0'/></Structure>";
    private readonly Process _server;
    public string Url { get; }

    public CloudServiceFixture()
    {
        Console.SetIn(TextReader.Null); // ApiHelper's error path waits on Console.Read()
        var folder = ContainerLibraryTests.TempDir();
        File.WriteAllText(Path.Combine(folder, "token.txt"), Token);
        File.WriteAllText(Path.Combine(folder, Plug.Trim('{', '}') + ".xml"), "<Part name='Plug 4' category='Connector'><Property name='PARTNUMBER' value='PN-4711'/>"
            + "<Structure name='S_PINS'><Property name='NAME' value='1'/>" + Pin("A", "-2", "0") + Pin("B", "2", "0") + "</Structure>"
            + "<Structure name='S_PINS'><Property name='NAME' value='2'/>" + Pin("C", "0", "3") + Pin(null, "9", "9") + "</Structure>"
            + $"<Document fileName='plug4.txt' extension='.txt'>{Convert.ToBase64String(Encoding.UTF8.GetBytes("sheet"))}</Document></Part>");
        File.WriteAllText(Path.Combine(folder, Box.Trim('{', '}') + ".xml"), "<Part name='Box' category='Terminal'>"
            + string.Concat(new[] { "XPOSITION=1", "YPOSITION=2", "ZPOSITION=3", "WIDTH=10", "DEPTH=20", "HEIGHT=5" }.Select(kv => $"<Property name='{kv.Split('=')[0]}' value='{kv.Split('=')[1]}'/>"))
            + "<Structure name='S_PINS'><Property name='NAME' value='X1'/>" + Pin("1", "1.5", "2.5") + "</Structure></Part>");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The service runs through the same process helper as the SQL Server stub; the URL uses
        // the port it hands back.
        _server = SqlServerFixture.Start("CloudService.exe", port, folder, out port);
        Url = $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// withToken false lets a test see what the provider does before it has a token.
    /// </summary>
    public CloudProvider Open(bool withToken = true)
    {
        var cn = new Connection("QUADATO.Harness.StdProviders.dll", CloudProvider.PluginNameInternal);
        cn.AditionalInfo[AdditionalInfoKeys.CloudUrl] = Url;
        var provider = (CloudProvider)LibrarySystem.Open(cn, true);
        if (withToken)
            provider.SetAccessToken(Token);
        return provider;
    }

    /// <summary>
    /// Only the process is killed; the temporary folder stays.
    /// </summary>
    public void Dispose() { _server.Kill(); }
}

public class CloudLibraryTests : IClassFixture<CloudServiceFixture>
{
    private readonly CloudServiceFixture _cloud;
    public CloudLibraryTests(CloudServiceFixture cloud) { _cloud = cloud; }

    /// <summary>
    /// Loads the 3D graphics of an open storage file into a fresh list.
    /// </summary>
    private static RenderableList Scene(IStorageRead storage, int fid)
    {
        var scene = new RenderableList();
        LibPartLoader.LoadEntityGraphics3D(null, null, fid, storage, scene, false, out var _);
        return scene;
    }

    [Fact]
    public void SettingsExportTheConnectionTheyLoaded()
    {
        var settings = LibrarySystem.CreateProvider(new Connection("QUADATO.Harness.StdProviders.dll", CloudProvider.PluginNameInternal)).GetSystemSettings();
        var cn = new Connection("x", "y");
        cn.AditionalInfo[AdditionalInfoKeys.CloudUrl] = "http://127.0.0.1:5000/a?b";
        cn.AditionalInfo[AdditionalInfoKeys.UserName] = "ann";
        cn.AditionalInfo[AdditionalInfoKeys.WinAuthentification] = "true";
        settings.LoadFromConnection(cn);
        var back = settings.ExportConnection();
        Assert.Equal(new[] { "QUADATO.Harness.StdProviders.dll", CloudProvider.PluginNameInternal, "http://127.0.0.1:5000/a?b", "http:__127.0.0.1:5000_a_b" },
            new[] { back.AssemblyFile, back.PluginName, back.Description, back.FileName });
        Assert.Equal("ann", back.AditionalInfo[AdditionalInfoKeys.UserName]);
        // The password is not exported.
        Assert.Null(back.AditionalInfo[AdditionalInfoKeys.Password]);
        // Set as the string "true", it comes back as the bool true.
        Assert.Equal(true, back.AditionalInfo[AdditionalInfoKeys.WinAuthentification]);
    }

    [Fact]
    public void ConnectedProviderReadsAPartByGuidWithItsToken()
    {
        var cloud = _cloud.Open(withToken: false);
        Assert.True(cloud.IsConnected());
        // Without a token the part is not found rather than an exception thrown.
        Assert.Null(cloud.GetPart(new GUIDVer(CloudServiceFixture.Plug, 1)));
        cloud.SetAccessToken(CloudServiceFixture.Token);
        var part = cloud.GetPart(new GUIDVer(CloudServiceFixture.Plug, 1));
        Assert.Equal(new GUIDVer(CloudServiceFixture.Plug, 1), part.GuidVer);
        Assert.Equal("Plug 4", part.Name);
        Assert.Equal(CategoryType.Connector, part.Category.Type);
        Assert.Equal("PN-4711", part.Properties["PARTNUMBER"].ValueHolder.StrVal);
        Assert.Null(cloud.GetPart(new GUIDVer("{21111111-2222-3333-4444-555555555555}", 1)));
    }

    [Fact]
    public void StorageReadGivesPinsWithTheirSceneAndDocumentsWithTheirBytes()
    {
        var storage = _cloud.Open().StorageRead;
        int fid = storage.StorageOpenRead(new GUIDVer(CloudServiceFixture.Plug, 1));
        var pins = (PinInfoList)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "pin_list"));
        Assert.Equal(new[] { "1:A", "1:B", "2:C" }, pins.Select(p => p.Name + ":" + string.Join(",", p.ConnectionPointDesignations)));
        var scene = Scene(storage, fid);
        Assert.Equal(pins.Select(p => p.ID), scene.OfType<R3DPin>().Select(p => p.ID));
        var box = scene.OfType<R3DBox>().Single();
        // Plug sets none of the six position and size properties, so this is the box the loader
        // builds without them; the Box test covers the case with all six.
        Assert.Equal("(-10, -10, -2.5) (20, 20, 2.5)", box.Origin + " " + box.Size);

        var doc = ((AttachedDocInfoList)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "Attached_Doc"))).Single();
        // Data is null because the bytes live in their own chunk, "Attached_Doc" plus the document
        // Id.
        Assert.Equal(new object[] { "plug4.txt", ".txt", null }, new object[] { doc.Url, doc.Extension, doc.Data });
        Assert.Equal("sheet", Encoding.UTF8.GetString(storage.StorageGetDataBuffer(fid, "Attached_Doc" + doc.Id)));
        storage.StorageFillAllChunks(fid, out var buffer, out var index);
        // Ordinal order puts upper case before lower case, so "pin_list" comes last.
        Assert.Equal(new[] { "Attached_Doc", "Attached_Doc" + doc.Id, "MainStruct", "NEW_SER_FLAG", "NEW_SER_POOL", "pin_list" }, index.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // The chunk lengths add up to the whole buffer.
        Assert.Equal(buffer.Length, index.Values.Sum(i => i.Length));
        var docChunk = index["Attached_Doc" + doc.Id];
        Assert.Equal("sheet", Encoding.UTF8.GetString(buffer.ToArray(), (int)docChunk.Position, (int)docChunk.Length));
        storage.StorageClose(fid);
    }

    [Fact]
    public void BoxTakesPositionAndSizeFromThePartWhenAllAreGiven()
    {
        var storage = _cloud.Open().StorageRead;
        int fid = storage.StorageOpenRead(new GUIDVer(CloudServiceFixture.Box, 1));
        storage.StorageGetDataBuffer(fid, "pin_list");
        var box = Scene(storage, fid).OfType<R3DBox>().Single();
        Assert.Equal("(1, 2, 3) (10, 20, 5)", box.Origin + " " + box.Size);
    }

    [Fact]
    public void ConnectWithoutAUrlFailsAndLeavesTheProviderUnconnected()
    {
        var cloud = new CloudProvider();
        // A connection with no CloudUrl fails while parsing the URL, and StorageRead stays null.
        Assert.Throws<UriFormatException>(() => cloud.Connect(new Connection("QUADATO.Harness.StdProviders.dll", CloudProvider.PluginNameInternal), true));
        Assert.False(cloud.IsConnected());
        Assert.Null(cloud.StorageRead);
    }
}
