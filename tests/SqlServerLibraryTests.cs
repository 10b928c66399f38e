using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Events;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.StdProviders.SQL;
using Xunit;


/// <summary>Runs the SQL Server replacement (stubs/SqlServer) on a free port over a temporary folder.</summary>
public class SqlServerFixture : IDisposable
{
    /// <summary>
    /// One server process serves every test of the class, since xUnit shares an IClassFixture
    /// instance; each test therefore works in a database of its own name.
    /// </summary>
    private readonly Process _server;
    public int Port { get; }

    public SqlServerFixture()
    {
        // Port 0 lets the server choose the port. The real port is read back from its first output
        // line.
        _server = Start("SqlServer.exe", 0, ContainerLibraryTests.TempDir(), out var port);
        Port = port;
    }

    /// <summary>Starts a replacement in stubs/ (built beside the tests) as `mono EXE PORT FOLDER` and waits for its "listening on 127.0.0.1:PORT" line.</summary>
    public static Process Start(string exe, int port, string folder, out int listeningPort)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        // UseShellExecute must be false for the output streams to be redirected. The path and
        // folder are quoted so that a space keeps each one a single argument.
        var server = Process.Start(new ProcessStartInfo("mono", $"\"{path}\" {port} \"{folder}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // This blocks until the server prints its first line. If the process exits first, ReadLine
        // returns null and the StartsWith assertion fails.
        var line = server.StandardOutput.ReadLine();
        Assert.StartsWith("listening", line);
        listeningPort = int.Parse(line.Substring(line.LastIndexOf(':') + 1).TrimEnd('/'));
        // Both streams are drained in the background so the server never stalls on a full pipe.
        Task.Run(() => server.StandardOutput.ReadToEnd());
        Task.Run(() => server.StandardError.ReadToEnd());
        return server;
    }

    /// <summary>A Connection as SqlSettings.ExportConnection makes it.</summary>
    public Connection Connection(string db, string user = "sa", bool noGui = true)
    {
        // The provider is named by assembly file and type name strings, as a saved connection
        // names it.
        var cn = new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.Mssql.Internal");
        // SQL Server's data source form separates host and port with a comma, not a colon.
        cn.AditionalInfo[AdditionalInfoKeys.ServerName] = "127.0.0.1," + Port;
        cn.AditionalInfo[AdditionalInfoKeys.DbName] = db;
        cn.AditionalInfo[AdditionalInfoKeys.UserName] = user;
        cn.AditionalInfo[AdditionalInfoKeys.Password] = "pw";
        cn.AditionalInfo[AdditionalInfoKeys.WinAuthentification] = false;
        // With NoGui set, Connect must not show dialogs. S2 passes false to get the login form.
        cn.AditionalInfo[AdditionalInfoKeys.NoGui] = noGui;
        cn.AditionalInfo[AdditionalInfoKeys.NoSave] = true;
        return cn;
    }

    /// <summary>Opens the library through the host's loader; disposing the result closes it, as the host does.</summary>
    public IDisposable Open(string db, out SqlServerLibraryProvider lib) => Closing(lib = (SqlServerLibraryProvider)LibrarySystem.Open(Connection(db), false));

    /// <summary>
    /// A null lib, or one that is not IDisposable, is skipped instead of throwing, so a failed open
    /// inside AsUser still closes cleanly.
    /// </summary>
    public static IDisposable Closing(SqlServerLibraryProvider lib) => new Closer { Close = () => (lib as IDisposable)?.Dispose() };
    private sealed class Closer : IDisposable { public Action Close; public void Dispose() { Close(); } }

    /// <summary>Runs T-SQL on its own client connection and gives the first column of each row.</summary>
    public List<object> Sql(string db, string tsql)
    {
        // Each call opens its own connection as sa, so checks read the database apart from the
        // provider's own connection.
        using (var c = new SqlConnection($"Data Source=127.0.0.1,{Port};Initial Catalog={db};User ID=sa;Password=pw"))
        {
            c.Open();
            using (var r = new SqlCommand(tsql, c).ExecuteReader())
            {
                // Only the first result set is read. Batches of UPDATE or DDL statements return no
                // rows and give an empty list.
                var list = new List<object>();
                while (r.Read()) list.Add(r[0]);
                return list;
            }
        }
    }

    /// <summary>
    /// The server is killed, not asked to stop; its databases live in a temporary folder.
    /// </summary>
    public void Dispose() { _server.Kill(); }
}

/// <summary>The SQL Server library (S2–S12) against the replacement, connected through the host's loader.</summary>
public class SqlServerLibraryTests : IClassFixture<SqlServerFixture>
{
    /// <summary>
    /// GUIDs keep the brace form because the provider hands them back in the same form (S3 compares
    /// link.GUID with Screw).
    /// </summary>
    private const string Bolt = "{11111111-0000-0000-0000-000000000001}", Nut = "{22222222-0000-0000-0000-000000000002}", Screw = "{33333333-0000-0000-0000-000000000003}";
    /// <summary>
    /// Versions are plain ints; S4 shows V1 printed as "1000000" and in GuidVer text as guid +
    /// "_1000000".
    /// </summary>
    private const int V1 = 1000000, V2 = 2000000;
    private readonly SqlServerFixture _sql;
    public SqlServerLibraryTests(SqlServerFixture sql) { _sql = sql; }

    /// <summary>
    /// Tags is a params array, so callers may pass one tag by name, as in tags: "steel".
    /// </summary>
    private static GenericPart Part(string guid, string name, string color, int ver = V1, string cat = "Connectors", params string[] tags)
    {
        var p = new GenericPart(guid, ver) { Name = name, Variant = "1", Family = "", Category = new Category(cat, CategoryType.Connector), Tags = new StringList() };
        p.Properties.Add(new Property(new PropDef("color"), new ValueHolder(color)));
        tags.ToList().ForEach(p.Tags.Add);
        return p;
    }

    /// <summary>A library with Bolt (red, tag steel, maker Acme, ERP E1) and Nut (blue) linked to Bolt.</summary>
    private void Fill(string db)
    {
        // Fill opens and closes its own connection, so its data is written before the test opens
        // another.
        using (_sql.Open(db, out var lib))
        {
            var bolt = Part(Bolt, "Bolt", "red", tags: "steel");
            // Acme becomes the company of a second part name. S4 expects the own name "Bolt/"
            // first and then "Bolt/Acme".
            bolt.PartNames.Add("Bolt", (PartnameType)3, "Acme");
            // S4 reads E1 back, and S10 checks it: E1 is free for Bolt itself but not for Nut.
            bolt.Properties[FLEX_PROPERTY.ERP_Number] = new Property(FLEX_PROPERTY.ERP_Number, "E1", 0);
            lib.RegisterPart(bolt);
            var nut = Part(Nut, "Nut", "blue", tags: "zinc");
            // The link gives Bolt only by name, variant "1" and V1, with a null GUID. S3's relink
            // and S12's upgrade rely on it pointing at Bolt.
            nut.Links.Add(new GUIDVerLinkEntry(null, "Bolt", "1", V1, LinkCategory.AncestorPart, 0, 1, 0, ""));
            lib.RegisterPart(nut);
        }
    }

    /// <summary>
    /// A WinForms Timer ticks only while a message loop runs, so answers come while step shows a
    /// modal dialog. Every open form is passed to answer on every tick, so answer must recognise
    /// the form it wants and ignore the others.
    /// </summary>
    private static void AsUser(Action<Form> answer, Action step)
    {
        using (var t = new Timer { Interval = 100 })
        {
            t.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(answer);
            t.Start();
            step();
        }
    }

    /// <summary>
    /// Nested controls are searched too. Null means the form lacks the control, which answers use
    /// to skip other forms.
    /// </summary>
    private static Control Find(Form f, string name) => f.Controls.Find(name, true).FirstOrDefault();

    [Fact]
    public void S2_ConnectAsksForTheLoginAndCreatesTheVersionedTables()
    {
        // An empty user name together with NoGui false makes Connect show the login form.
        var cn = _sql.Connection("s2", user: "", noGui: false);
        SqlServerLibraryProvider lib = null;
        AsUser(f =>
        {
            // Forms without a txtUser box are left alone.
            if (Find(f, "txtUser") == null) return;
            Find(f, "txtUser").Text = "ann";
            Find(f, "txtPwd").Text = "secret";
            ((CheckBox)Find(f, "chbRemeber")).Checked = true;
            ((Button)Find(f, "btnOk")).PerformClick();
        }, () => lib = (SqlServerLibraryProvider)LibrarySystem.Open(cn, false));
        using (SqlServerFixture.Closing(lib))
        {
            Assert.True(lib.IsConnected());
            // The dialog writes the entered user and password back into the Connection.
            Assert.Equal(new object[] { "ann", "secret" }, new[] { cn.AditionalInfo[AdditionalInfoKeys.UserName], cn.AditionalInfo[AdditionalInfoKeys.Password] });
        }
        // Connect created dbconfig with version 9022; the other tests treat 9023 as newer and 4000
        // as too old.
        Assert.Equal(new object[] { 9022 }, _sql.Sql("s2", "SELECT version FROM dbconfig"));
        var tables = _sql.Sql("s2", "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES").Cast<string>().ToList();
        // Except leaves the expected tables the database lacks. An empty result means all exist;
        // extra tables are allowed.
        Assert.Empty(new[] { "part", "category", "link", "property", "propval", "partname", "manufacturer", "data", "parttag", "pattern", "material" }.Except(tables));
        var again = (SqlServerLibraryProvider)LibrarySystem.Open(_sql.Connection("s2", user: ""), false); // no user, NoGui: no dialog
        using (SqlServerFixture.Closing(again))
            Assert.True(again.IsConnected());
        // Reconnecting to an existing library leaves its version unchanged.
        Assert.Equal(new object[] { 9022 }, _sql.Sql("s2", "SELECT version FROM dbconfig"));
    }

    /// <summary>Connect's checks: a newer or too old library is refused, so is a master-data database; other tables are kept once the user agrees.</summary>
    [Fact]
    public void ConnectRefusesNewerTooOldAndMasterDataDatabasesAndTakesOverForeignOnes()
    {
        Fill("v1");
        // One above 9022 is refused as a newer library.
        _sql.Sql("v1", "UPDATE dbconfig SET version = 9023");
        Assert.Throws<LibraryProviderGreaterVersionException>(() => _sql.Open("v1", out _));
        _sql.Sql("v1", "UPDATE dbconfig SET version = 4000");
        Assert.Throws<LibraryProviderWrongVersionException>(() => _sql.Open("v1", out _));
        // A database whose tblOption holds this type row is refused with a message naming CPM.
        _sql.Sql("cpm", "CREATE TABLE tblOption (name nvarchar(50), value nvarchar(255)); INSERT INTO tblOption VALUES (N'type', N'QUADATO.PartsManagement')");
        Assert.Contains("CPM", Assert.ThrowsAny<Exception>(() => _sql.Open("cpm", out _)).Message);
        // The refusal comes before any library table is created.
        Assert.Empty(_sql.Sql("cpm", "SELECT name FROM sys.tables WHERE name = 'part'"));
        _sql.Sql("other", "CREATE TABLE notes (x int)");
        using (_sql.Open("other", out var lib)) // the message box stand-in answers Yes
            Assert.True(lib.IsConnected());
        // The foreign table is kept and the library tables are added beside it.
        Assert.Equal(new object[] { "notes", "part" }, _sql.Sql("other", "SELECT name FROM sys.tables WHERE name IN ('notes', 'part') ORDER BY name"));
    }

    [Fact]
    public void S3_SavedPartsUpdatesVersionsRemovalsAndRelinksReadBackInASecondConnection()
    {
        Fill("s3");
        using (_sql.Open("s3", out var lib))
        {
            // The new part comes first and the stored one second.
            lib.UpdatePart(Part(Bolt, "Bolt", "green"), lib.GetPart(new GUIDVer(Bolt, V1)));
            lib.RegisterPart(Part(Screw, "Screw", "black"));
            // Links that pointed at Bolt now point at Screw; Nut's single link is checked below.
            lib.RelinkParts(lib.GetPart(new GUIDVer(Screw, V1)), new List<GenericPart> { lib.GetPart(new GUIDVer(Bolt, V1)) });
            // The part moves from V1 to V2, so no part is left under V1.
            lib.UpdatePartVersion(new GUIDVer(Bolt, V1), V2);
            lib.RegisterPart(Part("{44444444-0000-0000-0000-000000000004}", "Washer", "grey"));
            lib.RemovePart(lib.GetPart(new GUIDVer("{44444444-0000-0000-0000-000000000004}", V1)), true);
        }
        // A second connection proves the changes reached the database rather than one connection's
        // state.
        using (_sql.Open("s3", out var lib))
        {
            Assert.Null(lib.GetPart(new GUIDVer(Bolt, V1)));
            var bolt = lib.GetPart(new GUIDVer(Bolt, V2));
            Assert.Equal("green", bolt.Properties["color"].ValueHolder.StrVal);
            Assert.Equal("Connectors", bolt.Category.Path);
            var link = lib.GetPart(new GUIDVer(Nut, V1)).Links.Single();
            Assert.Equal(new object[] { "Screw", V1, Screw }, new object[] { link.PartName, link.Version, link.GUID });
            Assert.Null(lib.GetPart(new GUIDVer("{44444444-0000-0000-0000-000000000004}", V1)));
        }
    }

    [Fact]
    public void S4_ReadsPartsAndLibraryFacts()
    {
        Fill("s4");
        using (_sql.Open("s4", out var lib))
        {
            var bolt = lib.GetPart(new GUIDVer(Bolt, V1));
            Assert.Equal(new[] { "Bolt/", "Bolt/Acme" }, bolt.PartNames.Select(n => n.Name + "/" + n.Company));
            Assert.Equal("E1", bolt.Properties[FLEX_PROPERTY.ERP_Number].ValueHolder.StrVal);
            // Names are sorted so the check does not depend on the provider's row order.
            Assert.Equal(new[] { "Bolt/1/1000000", "Nut/1/1000000" }, lib.GetAllPartNames().Select(n => n.Name + "/" + n.Variant + "/" + n.Version).OrderBy(s => s));
            // Property names are compared in the order returned.
            Assert.Equal(new[] { "color", "ERP_Number" }, lib.GetAllProperties().Select(p => p.Name));
            Assert.Contains("Acme", lib.GetAllCompanies());
            Assert.Equal(CategoryType.Connector, Assert.Single(lib.GetPartCategories("Bolt", "1")));
            // Bolt and Nut are both in Connectors.
            Assert.Equal(2, lib.GetPartCount(CategoryType.Connector));
            var versions = new GenericPartList();
            lib.GetParts(Bolt, versions);
            Assert.Equal(new[] { Bolt + "_" + V1 }, versions.Select(p => p.GuidVer.ToString()));
            Assert.Equal(V1, lib.GetHighestVersionPart(Nut).Version);
            // GetLastestAction is a UTC FILETIME. Fill ran moments ago, so it must lie within five
            // minutes of now.
            Assert.True(DateTime.UtcNow - DateTime.FromFileTimeUtc((long)lib.GetLastestAction()) < TimeSpan.FromMinutes(5));
        }
    }

    [Fact]
    public void S5_QueryFiltersInSql()
    {
        Fill("s5");
        using (_sql.Open("s5", out var lib))
        {
            // Tag is no part property: only the SQL join on parttag can find the part
            Assert.Equal(new[] { "Nut" }, Query(lib, new PropDef("color"), Comparation.LIKE, "blue"));
            Assert.Equal(new[] { "Bolt" }, Query(lib, PropDefArray.Instance[FLEX_PROPERTY.Tag], Comparation.LIKE, "steel"));
            Assert.Empty(Query(lib, PropDefArray.Instance[FLEX_PROPERTY.Tag], Comparation.LIKE, "brass"));
        }
    }

    /// <summary>
    /// One And term with one clause. BeginQuery must run before GetCategories and QueryParts, which
    /// then give the hits per category.
    /// </summary>
    private static IEnumerable<string> Query(SqlServerLibraryProvider lib, PropDef pd, Comparation comp, string value)
    {
        var expr = new PartQueryExpression();
        expr.Add(new Term(Operator.And) { new Clause(new Property(pd, new ValueHolder(value)), comp) });
        var q = (QueryManager)lib.Queries;
        q.BeginQuery(expr);
        return q.GetCategories().SelectMany(c => q.QueryParts(c)).Select(p => p.Name).OrderBy(n => n).ToList();
    }

    [Fact]
    public void S6_CategoriesAreRegisteredRenamedRetypedAndRemoved()
    {
        Fill("s6");
        using (_sql.Open("s6", out var lib))
        {
            // Wires is empty, so it can be renamed to Cables and retyped.
            lib.RegisterCategory(new Category("Wires", CategoryType.Wire));
            lib.UpdateCategoryName("Wires", "Cables");
            Assert.True(lib.ChangeCategoryType(new Category("Cables", CategoryType.Cable)));
            Assert.False(lib.ChangeCategoryType(new Category("Connectors", CategoryType.Cable))); // holds parts
            // Removing a category removes its parts too; Bolt is gone on reopen.
            lib.RemoveCategory(new Category("Connectors", CategoryType.Connector));
        }
        using (_sql.Open("s6", out var lib))
        {
            var cats = new CategoryList();
            lib.GetCategories(cats);
            Assert.Equal(new[] { "Cables Cable" }, cats.Select(c => c.Path + " " + c.Type));
            Assert.True(lib.CategoryExist(new Category("Cables", CategoryType.Cable)));
            Assert.Null(lib.GetPart(new GUIDVer(Bolt, V1)));
        }
    }

    [Fact]
    public void S7_MaterialsAndPatternsKeepTheirBinaryData()
    {
        Guid steel = Guid.NewGuid(), hatch = Guid.NewGuid();
        using (_sql.Open("s7", out var lib))
        {
            // A 2×3 bitmap with one set pixel: an exact pixel on reread shows the image bytes came
            // back unchanged.
            var map = new Bitmap(2, 3);
            map.SetPixel(1, 2, Color.FromArgb(255, 10, 20, 30));
            lib.RegisterMaterial(new Material { Id = steel, Version = 1, Name = "Steel", Diffuse = Color.Red, DiffuseMap = map });
            lib.RegisterPattern(new Pattern { Id = hatch, Version = 1, Name = "Hatch" });
            // The update replaces name, version and colour under the same Id.
            lib.UpdateMaterial(new Material { Id = steel, Version = 2, Name = "Steel 2", Diffuse = Color.Blue, DiffuseMap = map });
        }
        using (_sql.Open("s7", out var lib))
        {
            var m = lib.GetMaterial(steel);
            // Colours are compared by ToArgb because Color equality also compares the known-colour
            // name. Color.Blue is a named colour and a stored one is not.
            Assert.Equal(new object[] { "Steel 2", 2, Color.Blue.ToArgb() }, new object[] { m.Name, m.Version, m.Diffuse.Value.ToArgb() });
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), m.DiffuseMap.GetPixel(1, 2));
            Assert.Equal(new[] { "Hatch" }, lib.GetAllPatterns().Select(p => p.Name));
            lib.DeletePattern(lib.GetPattern(hatch));
        }
        using (_sql.Open("s7", out var lib))
            Assert.Empty(lib.GetAllPatterns());
    }

    [Fact]
    public void S8_TagsAreListedAndDeleted()
    {
        Fill("s8");
        using (_sql.Open("s8", out var lib))
        {
            Assert.Equal(new[] { "steel", "zinc" }, lib.GetAllTags().OrderBy(t => t));
            // Bolt's tags are replaced, and steel leaves the tag list once no part uses it.
            lib.UpdatePart(Part(Bolt, "Bolt", "red", tags: "bright"), lib.GetPart(new GUIDVer(Bolt, V1)));
            Assert.Equal(new[] { "bright", "zinc" }, lib.GetAllTags().OrderBy(t => t));
            // Deleting a tag removes it from every part; Nut has no tags on reopen.
            lib.DeleteTag("zinc");
        }
        using (_sql.Open("s8", out var lib))
        {
            Assert.Equal(new[] { "bright" }, lib.GetAllTags());
            Assert.Empty(lib.GetPart(new GUIDVer(Nut, V1)).Tags);
        }
    }

    [Fact]
    public void S9_PartDataChunksAreWrittenAndReadThroughSqlStorage()
    {
        Fill("s9");
        using (_sql.Open("s9", out var lib))
        {
            var st = (IStorage)lib.StorageRead;
            int fid = st.StorageOpenWrite(new GUIDVer(Bolt, V1));
            st.StorageSaveImmediately(fid, "graphics", Encoding.UTF8.GetBytes("lines"), false);
            // Six bytes are announced, then two saves of 3 bytes each. From "defXX" only the first
            // 3 bytes count, so the chunk reads "abcdef".
            st.StorageBeginSave(fid, "pins", 6);
            st.StorageSave(fid, "pins", Encoding.UTF8.GetBytes("abc"), 3);
            st.StorageSave(fid, "pins", Encoding.UTF8.GetBytes("defXX"), 3);
            st.StorageEndSave(fid, "pins");
            st.StorageSaveImmediately(fid, "old", new byte[] { 1 }, false);
            st.StorageSaveImmediately(fid, "old", null, false); // a null payload deletes the chunk
            st.StorageClose(fid, true);
        }
        using (_sql.Open("s9", out var lib))
        {
            var st = lib.StorageRead;
            int fid = st.StorageOpenRead(new GUIDVer(Bolt, V1));
            Assert.Equal(new[] { "graphics", "pins" }, st.StorageGetAllParts(fid).OrderBy(n => n));
            Assert.Equal("abcdef", Encoding.UTF8.GetString(st.StorageGetDataBuffer(fid, "pins")));
            // One buffer holds all chunks; the index gives each chunk's Position and Length within
            // it.
            st.StorageFillAllChunks(fid, out var buffer, out var index);
            Assert.Equal("lines", Encoding.UTF8.GetString(buffer.ToArray(), (int)index["graphics"].Position, (int)index["graphics"].Length));
            st.StorageClose(fid);
        }
    }

    [Fact]
    public void S10_NameVariantAndErpChecks()
    {
        Fill("s10");
        using (_sql.Open("s10", out var lib))
        {
            // A part's name does not clash with itself; the same name for another GUID conflicts.
            Assert.Equal(CanUsePartNameResult.PartNameIsUnique, lib.CanUsePartName("Bolt", "1", new GUIDVer(Bolt, V1), CategoryType.Connector));
            Assert.Equal(CanUsePartNameResult.PartNameConflict, lib.CanUsePartName("Bolt", "1", new GUIDVer(Screw, V1), CategoryType.Connector));
            // Variant "2" is free and variant "1" is taken by Bolt.
            Assert.True(lib.CanUseNewVariantName("Bolt", "2", PartVersion.FromInt(V1)));
            Assert.False(lib.CanUseNewVariantName("Bolt", "1", PartVersion.FromInt(V1)));
            Assert.True(lib.CanUseErp("E1", lib.GetPart(new GUIDVer(Bolt, V1))));
            Assert.False(lib.CanUseErp("E1", lib.GetPart(new GUIDVer(Nut, V1))));
        }
    }

    [Fact]
    public void S11_LockMakesTheOtherConnectionReadOnlyAndWritesRaiseChangeEvents()
    {
        Fill("s11");
        var seen = new List<NamedEvents>();
        Action<NamedEvents, object, object[]> onEvent = (e, sender, args) => seen.Add(e);
        using (_sql.Open("s11", out var first))
        using (_sql.Open("s11", out var second))
        {
            // Only the first connection gets the lock. The second then reports read-only and
            // cannot lock.
            Assert.True(first.LockLibrary());
            Assert.False(first.IsLibraryReadOnly);
            Assert.True(second.IsLibraryReadOnly);
            Assert.False(second.LockLibrary());
            // The handler goes on the shared singleton, so the finally block must take it off
            // again or later tests would keep feeding this list.
            Singleton<EventProvider>.Instance.Raised += onEvent;
            try
            {
                second.RegisterPart(Part(Screw, "Screw", "black"));
                // Waits up to 8 s for the change event, pumping the message loop meanwhile. If it
                // never comes, the Assert below fails.
                var until = DateTime.Now.AddSeconds(8);
                while (!seen.Contains(NamedEvents.LibraryContentChanged) && DateTime.Now < until)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
            }
            finally { Singleton<EventProvider>.Instance.Raised -= onEvent; }
            Assert.Contains(NamedEvents.LibraryContentChanged, seen);
            Assert.Contains(NamedEvents.LibraryChanged, seen);
        }
        // After both connections close, the ALOCK table is gone, so the lock was released.
        Assert.Empty(_sql.Sql("s11", "SELECT name FROM sys.tables WHERE name = 'ALOCK'"));
    }

    [Fact]
    public void S12_AnOlderLibraryIsUpgradedThroughTheUpgradeForm()
    {
        Fill("s12");
        // as version 9016 left it: no part.valid, links by the child part's id; Bolt's properties as 9001 left them
        _sql.Sql("s12", $"UPDATE dbconfig SET version = 9016; UPDATE part SET props_version = 9001 WHERE uname = N'{Bolt}'; ALTER TABLE part DROP COLUMN valid; DROP TABLE link;"
            + " CREATE TABLE link (id int IDENTITY(1,1) PRIMARY KEY, id_parent int NOT NULL, id_child int NOT NULL, type int NOT NULL, count float NOT NULL DEFAULT 1, unit int NOT NULL DEFAULT 1, placement nvarchar(50));"
            + " CREATE UNIQUE INDEX _child ON link (id_parent, id_child);"
            + $" INSERT INTO link (id_parent, id_child, type) SELECT n.id, b.id, 0 FROM part n, part b WHERE n.uname = N'{Nut}' AND b.uname = N'{Bolt}'");
        var forms = new List<string>();
        SqlServerLibraryProvider lib = null;
        AsUser(f =>
        {
            // Each dialog title is answered once, and only once its OK button is enabled. The
            // Single check below then shows exactly one such form opened.
            if (!(Find(f, "btnOk") is Button ok) || !ok.Enabled || forms.Contains(f.Text)) return;
            forms.Add(f.Text);
            ok.PerformClick();
        }, () => lib = (SqlServerLibraryProvider)LibrarySystem.Open(_sql.Connection("s12"), false));
        using (SqlServerFixture.Closing(lib))
        {
            Assert.Single(forms);
            var link = lib.GetPart(new GUIDVer(Nut, V1)).Links.Single();
            // After the upgrade the link carries Bolt's name, variant, version and GUID again.
            Assert.Equal(new object[] { "Bolt", "1", V1, Bolt }, new object[] { link.PartName, link.Variant, link.Version, link.GUID });
        }
        Assert.Equal(new object[] { 9022 }, _sql.Sql("s12", "SELECT version FROM dbconfig"));
        // The re-added valid column is true for both parts.
        Assert.Equal(new object[] { true, true }, _sql.Sql("s12", "SELECT valid FROM part"));
        // Bolt's properties went from 9001 to 9003; Nut's already were 9003.
        Assert.Equal(new object[] { 9003, 9003 }, _sql.Sql("s12", "SELECT props_version FROM part"));
    }
}
