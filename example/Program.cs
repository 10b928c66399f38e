// The start: does the host's part (creates a library provider the way the host does, connects
// it) and runs the operations named on the command line, printing what comes back.
//   Example.exe [--user PASSWORD] LIBRARY OP [ARGS] [+ OP [ARGS]]...
//   (--user: someone at the providers' dialogs types PASSWORD and presses OK; needs a display)
//   LIBRARY: memory | cache DATAFOLDER | container FILE | plugin PLUGINNAME [KEY=VALUE...]
//            | xmlcreate PATH NAME [PWD] (a new XML library made through its settings control)
//   (plugin: the host's loader creates the provider of that name from the Connection's assembly,
//   with the KEY=VALUE pairs as the Connection's settings, and connects it)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders;

public static partial class Program
{
    /// <summary>
    /// Runs the whole command line; any exception, including a too-short argument list, prints
    /// "error:" with its message and returns 1.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            int next;
            IFlexWriter backing;
            // --user must come first: the dialog answerer is armed before any provider is created,
            // since creating or connecting one can open a dialog.
            if (args[0] == "--user")
            {
                ActAsUser(args[1]);
                args = args.Skip(2).ToArray();
            }
            // next is the index in args of the first operation's name.
            var provider = OpenLibrary(args, out next, out backing);
            foreach (var op in Split(args.Skip(next).ToList()))
                Run(provider, op[0], op.Skip(1).ToList());
            // Container writes reach the file before the provider is closed.
            backing?.Flush();
            (provider as IDisposable)?.Dispose(); // the host closes every provider it opened: releases its lock
            // Runs after Dispose because closing the library saves its file, which would overwrite
            // a rewrite made any earlier.
            afterClose?.Invoke();
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Creates the provider named by args[0] and moves next past its own arguments; backing is set
    /// only for container, whose writer Main flushes.
    /// </summary>
    private static ILibraryProviderRead OpenLibrary(string[] args, out int next, out IFlexWriter backing)
    {
        backing = null;
        // Default is the library word plus one argument: "cache DIR show ..." gives next 2.
        next = 2;
        switch (args[0])
        {
            case "memory":
                next = 1;
                return SimpleIoCContainer.GetInstance<IMemoryLibraryProvider>();
            case "cache":
                return new ProjectLibPartsCacheProvider(args[1]);
            case "container":
                backing = FileManager.OpenUpdate(args[1], FlexStreamFileType.SINGLE_FILE, false);
                return new FlexContainerProvider(new FlexContainer(backing));
            case "plugin":
                var cn = new Connection("QUADATO.Harness.StdProviders.dll", args[1]);
                // Every following argument containing '=' is a setting; the first one without '='
                // is taken as the first operation's name.
                for (; next < args.Length && args[next].Contains("="); next++)
                {
                    // Splits at the first '=' only: "k=a=b" gives key "k" and value "a=b".
                    var kv = args[next].Split(new[] { '=' }, 2);
                    bool flag;
                    // "true" or "false" in any letter case become bools; everything else stays a
                    // string.
                    cn.AditionalInfo[kv[0]] = bool.TryParse(kv[1], out flag) ? (object)flag : kv[1];
                }
                cn.Description = cn.FileName = args[1];
                return LibrarySystem.Open(cn, false);
            case "xmlcreate":
                // A fourth argument is always the password unless it is "+", so without a password
                // the operations must start with "+".
                var pwd = args.Length > 3 && args[3] != "+" ? args[3] : null;
                next = pwd == null ? 3 : 4;
                // Skips that leading "+": "xmlcreate lib.xml L + xregister ..." gives next 4.
                // Otherwise Split would yield an empty first operation and Run would fail reading
                // its name.
                if (next < args.Length && args[next] == "+") next++;
                return XmlCreate(args[1], args[2], pwd);
            default:
                throw new ArgumentException("unknown library " + args[0]);
        }
    }

    /// <summary>
    /// Cuts the list at each "+": "show g 1 + xshow g 1" gives [show g 1] and [xshow g 1]. A
    /// trailing "+" adds nothing, but a leading or doubled "+" yields an empty list.
    /// </summary>
    private static IEnumerable<List<string>> Split(List<string> args)
    {
        var op = new List<string>();
        foreach (var a in args)
        {
            if (a == "+") { yield return op; op = new List<string>(); }
            else op.Add(a);
        }
        if (op.Count > 0) yield return op;
    }

    /// <summary>
    /// Every property argument needs an '=', and its value keeps any further '='.
    /// </summary>
    private static GenericPart MakePart(List<string> a)
    {
        var part = new GenericPart(a[0], int.Parse(a[1])) { Name = a[2] };
        foreach (var kv in a.Skip(3).Select(s => s.Split(new[] { '=' }, 2)))
            part.Properties.Add(new Property(new PropDef(kv[0]), new ValueHolder(kv[1])));
        return part;
    }

    /// <summary>
    /// Case-insensitive; Enum.Parse also accepts the type's number.
    /// </summary>
    private static CategoryType ParseType(string s) { return (CategoryType)Enum.Parse(typeof(CategoryType), s, true); }

    /// <summary>GUID VER NAME CATPATH[:TYPE] then key=value properties; the keys variant, family,
    /// maker (a manufacturer name), tag and link (NAME/VARIANT/VERSION[/LINKCATEGORY]) fill those part fields.</summary>
    private static GenericPart MakeXmlPart(List<string> a)
    {
        var cat = a[3].Split(':');
        // A part starts with family "", variant "1" and a Connector category unless CATPATH
        // carries :TYPE.
        var part = new GenericPart(a[0], int.Parse(a[1])) { Name = a[2], Family = "", Variant = "1", Category = new Category(cat[0], cat.Length > 1 ? ParseType(cat[1]) : CategoryType.Connector) };
        foreach (var kv in a.Skip(4).Select(s => s.Split(new[] { '=' }, 2)))
        {
            switch (kv[0])
            {
                case "variant": part.Variant = kv[1]; break;
                case "family": part.Family = kv[1]; break;
                // Type 3 is the part-name type ManufacturerQueryBuilder joins on to find
                // manufacturers.
                case "maker": part.PartNames.Add(part.Name, (PartnameType)3, kv[1]); break;
                // Tags is created on first use, so a part given no tag keeps whatever Tags it had.
                case "tag": (part.Tags = part.Tags ?? new StringList()).Add(kv[1]); break;
                case "link":
                    var l = kv[1].Split('/');
                    // LinkCategory is parsed case-sensitively, unlike ParseType; without a fourth
                    // segment the link is to a Part.
                    part.Links.Add(new GUIDVerLinkEntry(null, l[0], l[1], int.Parse(l[2]), l.Length > 3 ? (LinkCategory)Enum.Parse(typeof(LinkCategory), l[3]) : LinkCategory.Part, 0, 1, 0, ""));
                    break;
                // ERP_Number replaces any existing value through the indexer; other keys are
                // added.
                case "ERP_Number": part.Properties[FLEX_PROPERTY.ERP_Number] = new Property(FLEX_PROPERTY.ERP_Number, kv[1], 0); break;
                default: part.Properties.Add(new Property(new PropDef(kv[0]), new ValueHolder(kv[1]))); break;
            }
        }
        return part;
    }

    /// <summary>
    /// A user at the dialogs the providers open (needs a display): types PASSWORD into a password
    /// box (NAME:PASSWORD: NAME into a user-name box too) and presses OK (password, login and upgrade dialogs).
    /// </summary>
    private static void ActAsUser(string password)
    {
        // Splits at the first ':' only: "u:p:q" gives user "u" and password "p:q". Without ':' the
        // whole string is the password and user boxes are left alone.
        var login = password.Split(new[] { ':' }, 2);
        // A Windows Forms timer ticks only while this thread pumps messages, e.g. inside a
        // provider's modal dialog or during the wait operation.
        var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        timer.Tick += (s, e) =>
        {
            // Copied to a list, since pressing OK can close a form and change OpenForms during the
            // loop.
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
            {
                foreach (var box in f.Controls.Find("txtPwd", true).OfType<System.Windows.Forms.TextBox>())
                    box.Text = login.Length > 1 ? login[1] : password;
                foreach (var box in f.Controls.Find("txtUser", true).OfType<System.Windows.Forms.TextBox>().Where(b => login.Length > 1))
                    box.Text = login[0];
                // Only an enabled, visible OK is pressed, so a dialog whose OK is still disabled
                // is tried again on a later tick.
                foreach (var ok in f.Controls.Find("btnOk", true).OfType<System.Windows.Forms.Button>().Where(b => b.Enabled && b.Visible))
                {
                    Console.WriteLine("[user] OK in " + f.Text);
                    ok.PerformClick();
                }
            }
        };
    }

    private static Action afterClose; // xoldformat: the file is rewritten once the library is closed (closing saves it)

    /// <summary>Rewrites the library file's tables as an older program version left them.</summary>
    private static void XmlOldFormat(string path, int dbVersion, int propsVersion)
    {
        var fw = FileManager.OpenUpdate(path, FlexStreamFileType.SINGLE_FILE, false);
        // Trim drops byte order marks left at either end of the decoded text.
        var doc = System.Xml.Linq.XDocument.Parse(Encoding.UTF8.GetString(fw.ReadChunk("DATASET")).Trim('\uFEFF'));
        // Every version under every dbconfig, and every props_version under every part, is set,
        // not only the first.
        foreach (var v in System.Xml.Linq.Extensions.Elements(doc.Root.Elements("dbconfig"), "version")) v.Value = dbVersion.ToString();
        foreach (var v in System.Xml.Linq.Extensions.Elements(doc.Root.Elements("part"), "props_version")) v.Value = propsVersion.ToString();
        fw.Write("DATASET", Encoding.UTF8.GetBytes(doc.ToString()), false);
        FileManager.FinalizeWriterStream(fw, true);
    }

    /// <summary>Creates a library as the host's connection dialog does (XmlSettings in create mode), then opens it.</summary>
    private static ILibraryProviderRead XmlCreate(string path, string name, string pwd)
    {
        // AllowCreateNew puts the control in create mode.
        var settings = new QUADATO.Harness.StdProviders.XML.XmlSettings { AllowCreateNew = true };
        settings.fchsLibrary.ChoosePath(path);
        // Only direct child text boxes are visited. Every box whose name starts with txtPwd gets
        // the password or "", and the other boxes keep their text.
        foreach (var box in settings.Controls.OfType<System.Windows.Forms.TextBox>())
            box.Text = box.Name == "txtName" ? name : (box.Name.StartsWith("txtPwd") ? pwd ?? "" : box.Text);
        var msg = new StringBuilder();
        // A failed validation throws with the messages the control collected.
        if (!settings.ValidateData(msg))
            throw new Exception(msg.ToString().Trim());
        var cn = settings.ExportConnection();
        cn.AditionalInfo[AdditionalInfoKeys.NoGui] = true;
        Console.WriteLine("created " + cn.AditionalInfo["LibPath"]);
        return LibrarySystem.Open(cn, false);
    }

    private static void Print(GenericPart p)
    {
        if (p == null) { Console.WriteLine("no such part"); return; }
        Console.WriteLine("{0} {1} {2}", p.GuidVer, p.Name, string.Join(" ", p.Properties.Values.Select(x => x.PropDef.Name + "=" + x.ValueHolder.StrVal)));
    }

    private static void Run(ILibraryProviderRead lib, string op, List<string> a)
    {
        // Null when the provider only reads; a write operation then throws and Main reports it.
        var rw = lib as ILibraryProvider;
        switch (op)
        {
            case "register": rw.RegisterPart(MakePart(a)); Console.WriteLine("registered " + a[0] + "_" + a[1]); break;
            case "update": rw.UpdatePart(MakePart(a)); Console.WriteLine("updated " + a[0] + "_" + a[1]); break;
            case "remove":
                // Looked up first, so a missing part prints "no such part" instead of reaching
                // RemovePart.
                var gone = lib.GetPart(new GUIDVer(a[0], int.Parse(a[1])));
                if (gone == null) Print(null); else { rw.RemovePart(gone, true); Console.WriteLine("removed " + a[0] + "_" + a[1]); }
                break;
            case "show": Print(lib.GetPart(new GUIDVer(a[0], int.Parse(a[1])))); break;
            case "versions":
                var list = new GenericPartList();
                rw.GetParts(a[0], list);
                list.ForEach(Print);
                break;
            case "material":
                rw.RegisterMaterial(new Material { Id = Guid.Parse(a[0]), Version = int.Parse(a[1]), Name = a[2], IsColorOnly = a.Count > 3, Diffuse = a.Count > 3 ? System.Drawing.Color.FromName(a[3]) : (System.Drawing.Color?)null });
                Console.WriteLine("material " + a[2]);
                break;
            case "pattern": rw.RegisterPattern(new Pattern { Id = Guid.Parse(a[0]), Version = int.Parse(a[1]), Name = a[2] }); Console.WriteLine("pattern " + a[2]); break;
            case "getmaterial": Console.WriteLine("material: " + lib.GetMaterial(Guid.Parse(a[0]))?.Name); break;
            case "getpattern": Console.WriteLine("pattern: " + lib.GetPattern(Guid.Parse(a[0]))?.Name); break;
            case "materials": foreach (var m in lib.GetAllMaterials()) Console.WriteLine("material: {0} v{1}", m.Name, m.Version); break;
            case "colors":
                // GetAllColorMaterials fills seen through ref; each printed material is looked up
                // in it by name.
                Dictionary<string, List<GUIDVer>> seen = null;
                foreach (var m in ((ProjectLibPartsCacheProviderBase)lib).GetAllColorMaterials(ref seen))
                    Console.WriteLine("color: {0} {1} ({2})", m.Name, m.Diffuse, string.Join(", ", seen[m.Name]));
                break;
            case "chunk":
                var storage = (IStorage)lib.StorageRead;
                int wid = storage.StorageOpenWrite(new GUIDVer(a[0], int.Parse(a[1])));
                // Chunk a[2] of part a[0]_a[1] gets the UTF-8 bytes of a[3].
                storage.StorageSaveImmediately(wid, a[2], Encoding.UTF8.GetBytes(a[3]));
                storage.StorageClose(wid, true);
                Console.WriteLine("chunk " + a[2]);
                break;
            case "chunks":
                int rid = lib.StorageRead.StorageOpenRead(new GUIDVer(a[0], int.Parse(a[1])));
                foreach (var name in lib.StorageRead.StorageGetAllParts(rid))
                    Console.WriteLine("{0}: {1} bytes", name, lib.StorageRead.StorageGetDataBuffer(rid, name).Length);
                lib.StorageRead.StorageClose(rid);
                break;
            case "import": ((ProjectLibPartsCacheProviderBase)lib).CreateFileFromImport(a[0], new LibEntity(MakePart(a.Skip(1).ToList()))); Console.WriteLine("imported " + a[0]); break;
            case "repair": ((ILibraryCompressable)lib).RepairAndCompress(); Console.WriteLine("repaired"); break;
            case "clear": ((IMemoryLibraryProvider)lib).Clear(); Console.WriteLine("cleared"); break;
            // Cloud library: settings round trip, access token, a part with its category, its pins
            // with the 3D scene written for them, its attached documents.
            case "settings" when !a.Any(): // the plug-in's own connection loaded into its control and exported
                var ownSettings = lib.GetSystemSettings();
                ownSettings.LoadFromConnection(lib.ActiveConnection);
                var cn = ownSettings.ExportConnection();
                Console.WriteLine("{0} {1} {2} {3}", cn.PluginName, cn.Description, cn.FileName, string.Join(" ", cn.AditionalInfo.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value)));
                break;
            case "token": ((QUADATO.Harness.StdProviders.Cloud.CloudProvider)lib).SetAccessToken(a[0]); Console.WriteLine("token set"); break;
            case "part":
                var cp = lib.GetPart(new GUIDVer(a[0], int.Parse(a[1])));
                // The category type goes before the part line, and nothing is written when the
                // part is missing.
                Console.Write(cp == null ? "" : "[" + cp.Category?.Type + "] ");
                Print(cp);
                break;
            case "pins":
            case "docs":
                // pins and docs share one read handle, which is closed after either branch.
                int cf = lib.StorageRead.StorageOpenRead(new GUIDVer(a[0], int.Parse(a[1])));
                if (op == "pins")
                {
                    foreach (var pin in (PinInfoList)FileManager.DeserializeObject(lib.StorageRead.StorageGetDataBuffer(cf, "pin_list")))
                        Console.WriteLine("pin {0}: {1}", pin.Name, string.Join(", ", pin.ConnectionPointDesignations));
                    var scene = new QUADATO.Harness.Graphics.Renderables.RenderableList();
                    QUADATO.Harness.Graphics.LibPartLoader.LoadEntityGraphics3D(null, null, cf, lib.StorageRead, scene, false, out var _);
                    // Each scene item is printed as a box or else cast to R3DPinBase, so any other
                    // renderable type throws InvalidCastException.
                    foreach (var r in scene)
                        Console.WriteLine("scene {0} {1} {2}", r.GetType().Name, r.Name, r is QUADATO.Harness.Graphics.Renderables.Lib3D.R3DBox b ? b.Origin + " size " + b.Size : ((QUADATO.Harness.Graphics.Renderables.R3DPinBase)r).Center.ToString());
                }
                else
                    foreach (var doc in (AttachedDocInfoList)FileManager.DeserializeObject(lib.StorageRead.StorageGetDataBuffer(cf, "Attached_Doc")))
                    {
                        // Each document's bytes sit in a chunk of their own: "Attached_Doc"
                        // followed by the document's Id.
                        var bytes = lib.StorageRead.StorageGetDataBuffer(cf, "Attached_Doc" + doc.Id);
                        Console.WriteLine("doc {0} {1}: {2} bytes: {3}", doc.Url, doc.Extension, bytes.Length, Encoding.UTF8.GetString(bytes));
                    }
                lib.StorageRead.StorageClose(cf);
                break;
            // XML file library
            case "xregister": rw.RegisterPart(MakeXmlPart(a)); Console.WriteLine("registered " + a[0] + "_" + a[1]); break;
            case "xupdate":
                var upd = MakeXmlPart(a);
                // The part currently stored under the same GuidVer is passed along with the new
                // state.
                rw.UpdatePart(upd, lib.GetPart(upd.GuidVer));
                Console.WriteLine("updated " + a[0] + "_" + a[1]);
                break;
            case "xnewversion": rw.UpdatePartVersion(new GUIDVer(a[0], int.Parse(a[1])), int.Parse(a[2])); Console.WriteLine("moved to " + a[2]); break;
            case "xrelink":
                // The new link target is given as GUID VER NAME VARIANT in a[2] to a[5].
                rw.RelinkParts(lib.GetPart(new GUIDVer(a[0], int.Parse(a[1]))), new List<GenericPart> { new GenericPart(a[2], int.Parse(a[3])) { Name = a[4], Variant = a[5] } });
                Console.WriteLine("relinked");
                break;
            case "xshow":
                var xp = lib.GetPart(new GUIDVer(a[0], int.Parse(a[1])));
                Print(xp);
                if (xp != null)
                    Console.WriteLine("  variant {0}, category {1} {2}, names {3}, tags {4}, links {5}", xp.Variant, xp.Category.Path, xp.Category.Type,
                        string.Join(";", xp.PartNames.Select(n => n.Name + "/" + n.Company)), string.Join(";", xp.Tags ?? new StringList()),
                        string.Join(";", xp.Links.Select(l => l.PartName + "/" + l.Variant + "/" + l.Version + "->" + l.GUID)));
                break;
            case "xlatest": Print(rw.GetHighestVersionPart(a[0])); break;
            case "xincat":
                var dict = new GenericPartDict();
                // Only SQL Server and XML providers are handled; any other provider fails the
                // cast.
                if (lib is QUADATO.Harness.StdProviders.SQL.SqlServerLibraryProvider sqlLib) sqlLib.GetParts(new Category(a[0], ParseType(a[1])), dict);
                else ((QUADATO.Harness.StdProviders.XML.XmlLibraryProvider)lib).GetParts(new Category(a[0], ParseType(a[1])), dict);
                foreach (var p in dict.Values) Print(p);
                break;
            case "xfacts":
                Console.WriteLine("names: " + string.Join(", ", lib.GetAllPartNames().Select(n => n.Name + "/" + n.Variant + "/" + n.Version)));
                Console.WriteLine("properties: " + string.Join(", ", lib.GetAllProperties().Select(d => d.Name)));
                Console.WriteLine("families: " + string.Join(", ", lib.GetAllFamilies()));
                Console.WriteLine("companies: " + string.Join(", ", lib.GetAllCompanies()));
                // Categories are listed only when two arguments are given.
                Console.WriteLine("categories of {0}: {1}", a.Count > 0 ? a[0] : "-", a.Count > 1 ? string.Join(", ", rw.GetPartCategories(a[0], a[1])) : "-");
                Console.WriteLine("connectors: " + rw.GetPartCount(CategoryType.Connector));
                // The last action is read as a Windows file time in UTC and printed in "u" form.
                Console.WriteLine("last action: " + DateTime.FromFileTimeUtc((long)rw.GetLastestAction()).ToString("u"));
                break;
            case "xquery":
                var q = (QueryManager)lib.Queries;
                var expr = new PartQueryExpression();
                var term = new QUADATO.Harness.Core.Logic.Term();
                // Arguments come in triples PROP CMP VALUE; a trailing incomplete triple is
                // ignored.
                for (int i = 0; i + 2 < a.Count; i += 3)
                {
                    // A FLEX_PROPERTY name (case-sensitive) gives the system property; any other
                    // name gives a plain property definition.
                    var fp = Enum.TryParse(a[i], out FLEX_PROPERTY f) ? (PropDef)f : new PropDef(a[i]);
                    var value = fp == FLEX_PROPERTY.PART_TYPE ? ((int)ParseType(a[i + 2])).ToString() : a[i + 2]; // the provider compares the type's number
                    var clause = new QUADATO.Harness.Core.Logic.Clause(new Property(fp, new ValueHolder(value)), (Comparation)Enum.Parse(typeof(Comparation), a[i + 1], true));
                    // Part-type clauses go to the category part. All others go into one term,
                    // which is added to the property part only when it is not empty.
                    if (fp.Name == FLEX_PROPERTY.PART_TYPE.ToString()) expr.CategoryPart.Add(clause); else term.Add(clause);
                }
                if (term.Count > 0) expr.PropertyPart.Add(term);
                q.BeginQuery(expr);
                foreach (var c in q.GetCategories())
                    foreach (var p in q.QueryParts(c)) { Console.Write(c.Path + ": "); Print(p); }
                break;
            case "xcat":
                // cat is null when only the sub-command is given. A type is parsed only from a
                // third argument and never for rename, where a[1] and a[2] are the old and new
                // names.
                var cat = a.Count > 1 ? new Category(a[1], a.Count > 2 && a[0] != "rename" ? ParseType(a[2]) : CategoryType.None) : null;
                switch (a[0])
                {
                    case "add": rw.RegisterCategory(cat); break;
                    case "remove": rw.RemoveCategory(cat); break;
                    case "type": Console.WriteLine("changed: " + rw.ChangeCategoryType(cat)); break;
                    case "rename": rw.UpdateCategoryName(a[1], a[2]); break;
                    case "exists": Console.WriteLine("exists: " + lib.CategoryExist(cat)); break;
                    case "get": var got = lib.GetCategory(a[1]); Console.WriteLine(got == null ? "no such category" : got.Path + " " + got.Type); break;
                }
                // Every xcat sub-command ends by listing all categories.
                var cats = new CategoryList();
                lib.GetCategories(cats);
                Console.WriteLine("categories: " + string.Join(", ", cats.Select(c => c.Path + " " + c.Type)));
                break;
            case "xdelmaterial": rw.DeleteMaterial(new Material { Id = Guid.Parse(a[0]), Version = int.Parse(a[1]) }); Console.WriteLine("deleted"); break;
            case "xdelpattern": rw.DeletePattern(new Pattern { Id = Guid.Parse(a[0]), Version = int.Parse(a[1]) }); Console.WriteLine("deleted"); break;
            case "xupdmaterial": rw.UpdateMaterial(new Material { Id = Guid.Parse(a[0]), Version = int.Parse(a[1]), Name = a[2] }); Console.WriteLine("material " + a[2]); break;
            case "xupdpattern": rw.UpdatePattern(new Pattern { Id = Guid.Parse(a[0]), Version = int.Parse(a[1]), Name = a[2] }); Console.WriteLine("pattern " + a[2]); break;
            case "patterns": foreach (var m in lib.GetAllPatterns()) Console.WriteLine("pattern: {0} v{1}", m.Name, m.Version); break;
            case "xstore":
                var st = (IStorage)lib.StorageRead;
                var gv = new GUIDVer(a[1], int.Parse(a[2]));
                Console.WriteLine("contains: " + st.StorageContains(gv));
                // copy runs before the read handle opens, and the handle is always opened on the
                // source gv.
                if (a[0] == "copy") Console.WriteLine("copied: " + st.StorageCopyData(gv, new GUIDVer(a[3], int.Parse(a[4]))));
                int sid = st.StorageOpenRead(gv);
                string err;
                if (a[0] == "validate") Console.WriteLine("valid: {0} {1}", st.StorageValidateData(sid, out err), err);
                if (a[0] == "fill")
                {
                    st.StorageFillAllChunks(sid, out FlexMemoryStream ms, out Dictionary<string, PositionInfo> index);
                    foreach (var kv in index) Console.WriteLine("{0}: {1} bytes at {2}", kv.Key, kv.Value.Length, kv.Value.Position);
                }
                st.StorageClose(sid);
                break;
            case "xcheck":
                switch (a[0])
                {
                    case "name": Console.WriteLine(rw.CanUsePartName(a[1], a[2], new GUIDVer(a[3], int.Parse(a[4])), ParseType(a[5]))); break;
                    case "variant": Console.WriteLine("can use variant: " + rw.CanUseNewVariantName(a[1], a[2], PartVersion.FromInt(int.Parse(a[3])))); break;
                    case "erp": Console.WriteLine("can use erp: " + rw.CanUseErp(a[1], lib.GetPart(new GUIDVer(a[2], int.Parse(a[3]))))); break;
                }
                break;
            case "xtags": Console.WriteLine("tags: " + string.Join(", ", rw.GetAllTags().OrderBy(t => t))); break;
            case "xdeltag": rw.DeleteTag(a[0]); Console.WriteLine("deleted tag " + a[0]); break;
            // Only the path and the two numbers are captured here. The rewrite runs after the
            // provider is closed, and a later xoldformat replaces an earlier one.
            case "xoldformat": afterClose = () => XmlOldFormat((string)lib.ActiveConnection.AditionalInfo["LibPath"], int.Parse(a[0]), int.Parse(a[1])); Console.WriteLine("library now at " + a[0] + ", parts at " + a[1]); break;
            case "xlock": Console.WriteLine("lock failed: " + rw.LockLibrary()); break;
            case "xreadonly": Console.WriteLine("read-only: " + lib.IsLibraryReadOnly); break;
            case "xsettings":
                var ls = (ILibrarySystemSettings)lib.GetSystemSettings();
                ls.AllowOpen = true;
                ls.LoadFromConnection(lib.ActiveConnection);
                var msg = new StringBuilder();
                Console.WriteLine("valid: {0} {1}", ls.ValidateData(msg), msg.ToString().Trim());
                Console.WriteLine("exported: " + ls.ExportConnection().AditionalInfo["LibPath"]);
                break;
            // SQL Server library
            case "showsettings": // PLUGINNAME [KEY=VALUE...]: the provider's settings control, shown, filled, exported
                // The settings control comes from a freshly created provider, not from lib.
                var shown = LibrarySystem.CreateProvider(new Connection("QUADATO.Harness.StdProviders.dll", a[0])).GetSystemSettings();
                var given = new Connection("QUADATO.Harness.StdProviders.dll", a[0]);
                foreach (var kv in a.Skip(1).Select(x => x.Split(new[] { '=' }, 2)))
                    given.AditionalInfo[kv[0]] = kv[1] == "true" || kv[1] == "false" ? (object)(kv[1] == "true") : kv[1];
                using (var form = new System.Windows.Forms.Form())
                {
                    // The control is placed on a shown form before it is loaded.
                    form.Controls.Add((System.Windows.Forms.Control)shown);
                    form.Show();
                    shown.LoadFromConnection(given);
                    System.Windows.Forms.Application.DoEvents(); // lets the form paint before it is read back
                    var problems = new StringBuilder();
                    Console.WriteLine("valid: " + shown.ValidateData(problems) + " " + problems.ToString().Trim());
                    var exported = shown.ExportConnection();
                    Console.WriteLine("{0} {1} \"{2}\"", exported.AssemblyFile, exported.PluginName, exported.Description);
                    foreach (var kv in exported.AditionalInfo.OrderBy(x => x.Key))
                        Console.WriteLine("  {0}={1}", kv.Key, kv.Value);
                }
                break;
            case "sql": // T-SQL on a connection of its own to the library's database; prints the rows
                using (var con = QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers.SqlHelper.GetSqlConnection(lib.ActiveConnection))
                using (var r = new System.Data.SqlClient.SqlCommand(string.Join(" ", a), con).ExecuteReader())
                    do while (r.Read()) Console.WriteLine(string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(i => r[i])));
                    while (r.NextResult());
                break;
            case "lock": Console.WriteLine("locked: " + rw.LockLibrary()); break;
            case "wait": // SECONDS: the library's timer runs (lock heartbeat, change polling); prints the events it raises
                Action<QUADATO.Harness.Core.Events.NamedEvents, object, object[]> onEvent = (e, s, x) => Console.WriteLine("event " + e);
                var events = QUADATO.Harness.Common.Singleton<QUADATO.Harness.Core.Events.EventProvider>.Instance;
                events.Raised += onEvent;
                // DoEvents every 50 ms pumps messages, so Windows Forms timers, including the
                // dialog answerer's, tick during the wait.
                for (var until = DateTime.Now.AddSeconds(double.Parse(a[0])); DateTime.Now < until; System.Threading.Thread.Sleep(50))
                    System.Windows.Forms.Application.DoEvents();
                // The handler is removed so that a later wait does not print each event twice.
                events.Raised -= onEvent;
                break;
            default: throw new ArgumentException("unknown operation " + op);
        }
    }
}
