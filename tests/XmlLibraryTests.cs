using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders;
using QUADATO.Harness.StdProviders.XML;
using Xunit;

/// <summary>The XML file library (jobs X1-X14), opened through the host's loader; forms need a display.</summary>
public class XmlLibraryTests
{
    private const string G1 = "{11111111-0000-0000-0000-000000000001}", G2 = "{11111111-0000-0000-0000-000000000002}", G3 = "{11111111-0000-0000-0000-000000000003}";
    private const int V1 = 1000000;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = ContainerLibraryTests.TempDir();

    /// <summary>
    /// Indexing [0] throws when the control is missing, so a wrong name fails at once.
    /// </summary>
    private static TextBox Box(Control c, string name) { return (TextBox)c.Controls.Find(name, true)[0]; }

    /// <summary>Creates a library as the host's connection dialog does.</summary>
    private string Create(string name = "lib", string pwd = null)
    {
        // AllowCreateNew lets a path that does not exist yet create a library.
        var s = new XmlSettings { AllowCreateNew = true };
        Assert.True(s.fchsLibrary.ChoosePath(Path.Combine(_dir, name + ".hxlib")));
        Box(s, "txtName").Text = name;
        // Both password boxes get the same text; X1 shows a mismatch failing validation.
        Box(s, "txtPwd").Text = Box(s, "txtPwd2").Text = pwd ?? "";
        var msg = new StringBuilder();
        Assert.True(s.ValidateData(msg), msg.ToString());
        // The path is taken from the exported connection, as the host would take it.
        return (string)s.ExportConnection().AditionalInfo["LibPath"];
    }

    private static ILibraryProvider Open(string path, bool noGui = true, string cnFile = null)
    {
        // An existing connection file is loaded, so a password remembered in it is used; X2 relies
        // on this.
        var cn = cnFile != null && File.Exists(cnFile) ? Connection.LoadFromFile(cnFile) : new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.XML.Internal") { Description = "t", FileName = "t", Path = cnFile };
        cn.AditionalInfo["LibPath"] = path;
        if (noGui)
            cn.AditionalInfo[AdditionalInfoKeys.NoGui] = true;
        return (ILibraryProvider)LibrarySystem.Open(cn, false);
    }

    /// <summary>Runs the step while a user answers each dialog that opens.</summary>
    private static void AsUser(Action<Form> answer, Action step)
    {
        using (var t = new Timer { Interval = 100 })
        {
            t.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(answer);
            t.Start();
            step();
        }
    }

    private static void PressOk(Form f)
    {
        var ok = (Button)f.Controls.Find("btnOk", true)[0];
        // A disabled OK is left alone, and the next tick tries again.
        if (ok.Enabled)
            ok.PerformClick();
    }

    private static GenericPart Part(string guid, string name, string cat = "Connectors", CategoryType type = CategoryType.Connector, int ver = V1, string variant = "1")
    {
        var p = new GenericPart(guid, ver) { Name = name, Variant = variant, Family = "", Category = new Category(cat, type) };
        // Only Bolt is red; X5's query for blue must find every other part.
        p.Properties.Add(new Property(new PropDef("color"), new ValueHolder(name == "Bolt" ? "red" : "blue")));
        return p;
    }

    private static void MakeOld(string path, int dbVersion, int propsVersion)
    {
        var fw = FileManager.OpenUpdate(path, FlexStreamFileType.SINGLE_FILE, false);
        // Only the exact texts <version>9022</version> and <props_version>9003</props_version> are
        // replaced. Example: MakeOld(path, 6002, 9001) on a fresh file writes 6002 and 9001; a
        // value already different stays as it is.
        var xml = Encoding.UTF8.GetString(fw.ReadChunk("DATASET")).Replace("<version>9022</version>", "<version>" + dbVersion + "</version>")
            .Replace("<props_version>9003</props_version>", "<props_version>" + propsVersion + "</props_version>");
        fw.Write("DATASET", Encoding.UTF8.GetBytes(xml), false);
        FileManager.FinalizeWriterStream(fw, true);
    }

    [Fact]
    public void X1_CreateThroughSettings()
    {
        var path = Create();
        // Creating makes the .hxlib file and a name + "_data" folder beside it.
        Assert.True(File.Exists(path) && Directory.Exists(Path.Combine(_dir, "lib_data")));
        var lib = Open(path);
        Assert.Equal(0, lib.GetPartCount(CategoryType.Connector));
        Assert.False(lib.IsLibraryReadOnly);

        var s = new XmlSettings { AllowCreateNew = true };
        s.fchsLibrary.ChoosePath(Path.Combine(_dir, "p.hxlib"));
        Box(s, "txtName").Text = "p";
        Box(s, "txtPwd").Text = "a";
        var msg = new StringBuilder();
        // Different passwords fail validation and nothing is created.
        Assert.False(s.ValidateData(msg));
        Assert.Contains("Lib_pwdMustEqual", msg.ToString());
        Assert.False(File.Exists(Path.Combine(_dir, "p.hxlib")));
    }

    [Fact]
    public void X2_OpenWithPasswordFormAndReload()
    {
        var path = Create("p", "secret");
        var cnFile = Path.Combine(_dir, "p.cn");
        Open(path); // the creator's first open asks nothing
        // A wrong password ends in FlexSecurityException.
        Assert.Throws<FlexSecurityException>(() => AsUser(f => { Box(f, "txtPwd").Text = "wrong"; PressOk(f); }, () => Open(path, true, cnFile)));
        ILibraryProvider lib = null;
        // Ticking chbRemeber keeps the password in the connection file for later opens.
        AsUser(f => { Box(f, "txtPwd").Text = "secret"; ((CheckBox)f.Controls.Find("chbRemeber", true)[0]).Checked = true; PressOk(f); }, () => lib = Open(path, true, cnFile));
        lib.RegisterPart(Part(G1, "Bolt"));
        var other = Open(path, true, cnFile); // the remembered password: no prompt
        Assert.Null(other.GetPart(new GUIDVer(G2, V1)));
        lib.RegisterPart(Part(G2, "Nut"));
        Assert.Equal("Nut", other.GetPart(new GUIDVer(G2, V1)).Name); // reloaded: the file changed
    }

    [Fact]
    public void X3_SavePartsAndLinks()
    {
        var lib = Open(Create());
        var bolt = Part(G1, "Bolt");
        bolt.PartNames.Add("B-1", (PartnameType)3, "ACME");
        bolt.Tags = new StringList { "steel" };
        var nut = Part(G2, "Nut");
        nut.Links.Add(new GUIDVerLinkEntry(null, "Bolt", "1", V1, LinkCategory.Part, 0, 2, 0, "top"));
        ((QUADATO.Harness.StdProviders.XML.XmlLibraryProvider)lib).RegisterParts(new List<GenericPart> { bolt, nut }, bolt.Category);
        var storage = (IStorage)lib.StorageRead;
        int fid = storage.StorageOpenWrite(bolt.GuidVer);
        storage.StorageSaveImmediately(fid, "pins", new byte[] { 1, 2 });
        storage.StorageClose(fid, true);

        var got = lib.GetPart(bolt.GuidVer);
        Assert.Equal(new[] { "Bolt/", "B-1/ACME" }, got.PartNames.Select(n => n.Name + "/" + n.Company));
        Assert.Equal("red", got.Properties["color"].ValueHolder.StrVal);
        Assert.Equal(new[] { "steel" }, got.Tags);
        // The link was added with a null GUID and is stored with Bolt's GUID.
        Assert.Equal(G1, lib.GetPart(nut.GuidVer).Links.Single().GUID);

        got.Name = "Bolt2";
        lib.UpdatePart(got, lib.GetPart(bolt.GuidVer));
        Assert.Equal("Bolt2", lib.GetPart(nut.GuidVer).Links.Single().PartName); // relinked
        lib.UpdatePartVersion(bolt.GuidVer, V1 + 100);
        Assert.Null(lib.GetPart(new GUIDVer(G1, V1)));
        // Changing the version moves the stored data with the part.
        Assert.True(lib.StorageRead.StorageContains(new GUIDVer(G1, V1 + 100)));
        lib.RemovePart(lib.GetPart(new GUIDVer(G1, V1 + 100)), true);
        Assert.False(lib.StorageRead.StorageContains(new GUIDVer(G1, V1 + 100)));
        // Removing Bolt also removes its data and Nut's link to it.
        Assert.Empty(lib.GetPart(nut.GuidVer).Links);
    }

    [Fact]
    public void X4_ReadPartsAndFacts()
    {
        var lib = Open(Create());
        var bolt = Part(G1, "Bolt");
        bolt.Family = "F";
        lib.RegisterPart(bolt);
        lib.RegisterPart(Part(G1, "Bolt", ver: V1 + 10000));
        lib.RegisterPart(Part(G2, "Nut", "Wires", CategoryType.Wire));
        Assert.Equal(V1 + 10000, lib.GetHighestVersionPart(G1).Version);
        Assert.Equal(V1, lib.GetPart(new GUIDVer(G1, V1 + 3)).Version); // another revision of 1.0.0
        var list = new GenericPartList();
        // Both versions of G1 are listed.
        Assert.True(lib.GetParts(G1, list));
        Assert.Equal(2, list.Count);
        var dict = new GenericPartDict();
        ((XmlLibraryProvider)lib).GetParts(new Category("Wires", CategoryType.Wire), dict);
        Assert.Equal(new[] { "Nut" }, dict.Values.Select(p => p.Name));
        Assert.Equal(new[] { "Bolt", "Bolt", "Nut" }, lib.GetAllPartNames().Select(n => n.Name).OrderBy(n => n));
        Assert.Equal(new[] { "F" }, lib.GetAllFamilies());
        // No company was given, so the only company is "".
        Assert.Equal(new[] { "" }, lib.GetAllCompanies());
        Assert.Equal(new[] { "color" }, lib.GetAllProperties().Select(p => p.Name));
        Assert.Equal(CategoryType.Connector, lib.GetPartCategories("Bolt", "1").Single());
        Assert.Equal(2, lib.GetPartCount(CategoryType.Connector));
        // The value equals the library file's last write time as a UTC FILETIME.
        Assert.Equal(File.GetLastWriteTime(Path.Combine(_dir, "lib.hxlib")).ToFileTimeUtc(), lib.GetLastestAction());
    }

    [Fact]
    public void X5_QueryEvaluatesClauses()
    {
        var lib = Open(Create());
        lib.RegisterPart(Part(G1, "Bolt"));
        lib.RegisterPart(Part(G2, "Nut", "Wires", CategoryType.Wire));
        var q = (QueryManager)lib.Queries;
        var expr = new PartQueryExpression();
        // A clause with no comparison given matches color "blue"; only Nut qualifies.
        expr.PropertyPart.Add(new Term { new Clause(new Property(new PropDef("color"), new ValueHolder("blue"))) });
        q.BeginQuery(expr);
        Assert.Equal(new[] { "Wires" }, q.GetCategories().Select(c => c.Path));
        Assert.Equal(new[] { "Nut" }, q.QueryParts(new Category("Wires", CategoryType.Wire)).Select(p => p.Name));
        expr = new PartQueryExpression();
        expr.CategoryPart.Add(new Clause(new Property(FLEX_PROPERTY.PART_TYPE, "", (double)CategoryType.Connector)));
        // Nut fails both the category filter and the "o" name pattern, so only Bolt remains.
        expr.PropertyPart.Add(new Term { new Clause(new Property(FLEX_PROPERTY.PART_NAME, "o", 0), Comparation.LIKE_PATTERN) });
        q.BeginQuery(expr);
        Assert.Equal(new[] { "Bolt" }, q.QueryParts(null).Select(p => p.Name));
    }

    [Fact]
    public void X6_Categories()
    {
        var path = Create();
        var lib = Open(path);
        lib.RegisterCategory(new Category("Empty", CategoryType.Cable));
        lib.RegisterPart(Part(G1, "Bolt"));
        // A second open sees the empty category, so registering it saved the file.
        Assert.True(Open(path).CategoryExist(new Category("Empty", CategoryType.None))); // saved
        Assert.True(lib.ChangeCategoryType(new Category("Empty", CategoryType.Terminal)));
        Assert.False(lib.ChangeCategoryType(new Category("Connectors", CategoryType.Wire))); // holds parts
        lib.UpdateCategoryName("Empty", "Terminals");
        // The renamed category keeps the type it was changed to.
        Assert.Equal(CategoryType.Terminal, Open(path).GetCategory("Terminals").Type);
        lib.RemoveCategory(new Category("Connectors", CategoryType.Connector));
        Assert.Null(lib.GetPart(new GUIDVer(G1, V1))); // its parts went with it
        var cats = new CategoryList();
        lib.GetCategories(cats);
        Assert.Equal(new[] { "Terminals" }, cats.Select(c => c.Path));
    }

    [Fact]
    public void X7_MaterialsAndPatterns()
    {
        var path = Create();
        var lib = Open(path);
        var id = Guid.NewGuid();
        Assert.True(lib.RegisterMaterial(new Material { Id = id, Version = 1, Name = "Steel" }));
        var pid = Guid.NewGuid();
        Assert.True(lib.RegisterPattern(new Pattern { Id = pid, Version = 1, Name = "Dots" }));
        lib.UpdateMaterial(new Material { Id = id, Version = 2, Name = "Steel2" });
        // A fresh open reads the updated material from the file.
        Assert.Equal("Steel2 2", Open(path).GetAllMaterials().Select(m => m.Name + " " + m.Version).Single());
        Assert.Equal("Dots", lib.GetPattern(pid).Name);
        Assert.False(lib.StorageRead.StorageContains(new GUIDVer(id, 1))); // old version's file went
        lib.DeleteMaterial(lib.GetMaterial(id));
        lib.DeletePattern(lib.GetPattern(pid));
        Assert.Empty(lib.GetAllMaterials());
        Assert.Empty(lib.GetAllPatterns());
    }

    [Fact]
    public void X8_PartDataChunks()
    {
        var lib = Open(Create());
        var storage = (IStorage)lib.StorageRead;
        var gv = new GUIDVer(G1, V1);
        int fid = storage.StorageOpenWrite(gv);
        storage.StorageSaveImmediately(fid, "pins", Encoding.UTF8.GetBytes("PINS"));
        storage.StorageSaveImmediately(fid, "box", Encoding.UTF8.GetBytes("BOX"));
        storage.StorageClose(fid, true);
        Assert.True(storage.StorageCopyData(gv, new GUIDVer(G2, V1)));
        Assert.False(storage.StorageCopyData(gv, new GUIDVer(G2, V1))); // never overwrites
        int rid = storage.StorageOpenRead(new GUIDVer(G2, V1));
        Assert.Equal(new[] { "box", "pins" }, storage.StorageGetAllParts(rid).OrderBy(n => n));
        Assert.Equal("PINS", Encoding.UTF8.GetString(storage.StorageGetDataBuffer(rid, "pins")));
        string err;
        Assert.True(storage.StorageValidateData(rid, out err));
        storage.StorageFillAllChunks(rid, out FlexMemoryStream all, out Dictionary<string, PositionInfo> index);
        // 7 bytes: "PINS" (4) plus "BOX" (3).
        Assert.Equal(7, all.Length);
        storage.StorageClose(rid);
    }

    [Fact]
    public void X9_NameAndErpChecks()
    {
        var lib = Open(Create());
        var bolt = Part(G1, "Bolt");
        bolt.Properties[FLEX_PROPERTY.ERP_Number] = new Property(FLEX_PROPERTY.ERP_Number, "E1", 0);
        lib.RegisterPart(bolt);
        lib.RegisterPart(Part(G3, "Bolt", variant: "2"));
        lib.RegisterPart(Part(G2, "Nut"));
        Assert.Equal(CanUsePartNameResult.PartNameIsUnique, lib.CanUsePartName("Washer", "1", new GUIDVer(G2, V1), CategoryType.Connector));
        Assert.Equal(CanUsePartNameResult.PartNameConflict, lib.CanUsePartName("Bolt", "1", new GUIDVer(G2, V1), CategoryType.Connector));
        Assert.Equal(CanUsePartNameResult.PartNameVariantConflict, lib.CanUsePartName("Bolt", "1", new GUIDVer(G3, V1), CategoryType.Connector));
        Assert.Equal(CanUsePartNameResult.PartNameIsUnique, lib.CanUsePartName("Bolt", "1", new GUIDVer(G1, V1), CategoryType._0x2000000F_AccessoryList));
        Assert.False(lib.CanUseNewVariantName("Bolt", "2", PartVersion.FromInt(V1)));
        Assert.True(lib.CanUseNewVariantName("Bolt", "3", PartVersion.FromInt(V1)));
        Assert.True(lib.CanUseErp("E1", lib.GetPart(new GUIDVer(G3, V1)))); // a variant shares it
        Assert.False(lib.CanUseErp("E1", lib.GetPart(new GUIDVer(G2, V1))));
    }

    [Fact]
    public void X10_Tags()
    {
        var path = Create();
        var lib = Open(path);
        var bolt = Part(G1, "Bolt");
        bolt.Tags = new StringList { "steel", "small" };
        lib.RegisterPart(bolt);
        Assert.Equal(new[] { "small", "steel" }, lib.GetAllTags().OrderBy(t => t));
        lib.DeleteTag("steel");
        Assert.Equal(new[] { "small" }, Open(path).GetPart(bolt.GuidVer).Tags);
    }

    [Fact]
    public void X11_RepairAndRestoreFromBak()
    {
        var path = Create();
        var lib = Open(path);
        lib.RegisterPart(Part(G1, "Bolt"));
        var storage = (IStorage)lib.StorageRead;
        int fid = storage.StorageOpenWrite(new GUIDVer(G1, V1));
        storage.StorageSaveImmediately(fid, "pins", new byte[] { 7 });
        storage.StorageClose(fid, true);
        ((ILibraryCompressable)lib).RepairAndCompress();
        Assert.Equal(new byte[] { 7 }, lib.StorageRead.StorageGetDataBuffer(lib.StorageRead.StorageOpenRead(new GUIDVer(G1, V1)), "pins"));

        File.Copy(path, path + ".bak");
        File.WriteAllBytes(path, File.ReadAllBytes(path).Take(40).ToArray()); // a save broken half-way
        // Opening restores the library from .bak and then removes the .bak.
        Assert.Equal("Bolt", Open(path).GetPart(new GUIDVer(G1, V1)).Name);
        Assert.False(File.Exists(path + ".bak"));
        File.Copy(path, path + ".bak");
        Assert.Throws<STDProviderBAKException>(() => lib.RegisterPart(Part(G2, "Nut"))); // a leftover .bak blocks saving
    }

    [Fact]
    public void X12_UpgradeOlderLibraryThroughForm()
    {
        var path = Create();
        Open(path).RegisterPart(Part(G1, "Bolt"));
        MakeOld(path, 6002, 9001);
        // xUnit's Throws checks the exact type, so cancelling the upgrade form must throw a plain
        // Exception.
        Assert.Throws<Exception>(() => AsUser(f => ((Button)f.Controls.Find("btnCancel", true)[0]).PerformClick(), () => Open(path)));
        // Under the name "Api" the upgrade is refused with WrongVersion. The name is reset even
        // when the assertion fails.
        ApplicationInfo.ApplicationName = "Api";
        try { Assert.Throws<LibraryProviderWrongVersionException>(() => Open(path)); }
        finally { ApplicationInfo.ApplicationName = "Harness"; }

        ILibraryProvider lib = null;
        AsUser(PressOk, () => lib = Open(path));
        // The part's properties were brought from 9001 to 9003.
        Assert.Equal(9003, lib.GetPart(new GUIDVer(G1, V1)).PropsVersion);
        Assert.Contains("<version>9022</version>", Encoding.UTF8.GetString(FileManager.OpenRead(path, false).ReadChunk("DATASET")));
        MakeOld(path, 9022, 9999);
        Assert.Throws<Exception>(() => Open(path)); // parts in a newer format than this code reads: refused as a newer library is
        MakeOld(path, 4000, 9003);
        Assert.Throws<Exception>(() => Open(path)); // older than any upgrade
    }

    [Fact]
    public void X13_LockAndReadOnly()
    {
        var path = Create();
        var a = Open(path);
        var b = Open(path);
        Assert.False(a.LockLibrary()); // false: the lock was taken
        Assert.False(a.IsLibraryReadOnly);
        Assert.True(b.IsLibraryReadOnly);
        ((IDisposable)a).Dispose();
        Assert.False(b.IsLibraryReadOnly);
        // A read-only file also makes the library read-only. The attribute is reset so the file
        // can be written again.
        File.SetAttributes(path, FileAttributes.ReadOnly);
        Assert.True(b.IsLibraryReadOnly);
        File.SetAttributes(path, FileAttributes.Normal);
    }

    [Fact]
    public void X14_SettingsControl()
    {
        var path = Create();
        var s = (XmlSettings)Open(path).GetSystemSettings();
        using (var form = new Form())
        {
            form.Controls.Add(s);
            form.Show();
            var msg = new StringBuilder();
            Assert.False(s.ValidateData(msg)); // no name, no path
            // One "cannot_be_empty" line for each of the two empty fields.
            Assert.Equal(2, msg.ToString().Split('\n').Count(l => l.Contains("cannot_be_empty")));
            Assert.False(s.fchsLibrary.ChoosePath(path)); // an existing library, but opening is not allowed
            s.AllowOpen = true;
            Assert.True(s.fchsLibrary.ChoosePath(path));
            Assert.Equal("lib", Box(s, "txtName").Text);
            Assert.True(s.ValidateData(new StringBuilder()));
            var cn = s.ExportConnection();
            Assert.Equal(path, cn.AditionalInfo["LibPath"]);
            // A value under "hes" counts as a remembered password, so empty password boxes still
            // validate.
            cn.AditionalInfo["hes"] = "remembered";
            s.LoadFromConnection(cn);
            Assert.True(s.ValidateData(new StringBuilder())); // a remembered password is no mismatch
            cn.AditionalInfo["LibPath"] = Path.Combine(path, "x.hxlib"); // no folder can be made there
            s.LoadFromConnection(cn);
            Assert.False(s.ValidateData(new StringBuilder()));
        }
    }
}
