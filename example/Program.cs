// The start: does the host's part (creates a library provider the way the host does, connects
// it) and runs the operations named on the command line, printing what comes back.
//   Example.exe LIBRARY OP [ARGS] [+ OP [ARGS]]...
//   LIBRARY: memory | cache DATAFOLDER | container FILE | plugin PLUGINNAME [KEY=VALUE...]
//   (plugin: the host's loader creates the provider of that name from the Connection's assembly,
//   with the KEY=VALUE pairs as the Connection's settings, and connects it)
using System;
using System.Collections.Generic;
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
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.StdProviders;

public static partial class Program
{
    public static int Main(string[] args)
    {
        try
        {
            int next;
            IFlexWriter backing;
            var provider = OpenLibrary(args, out next, out backing);
            foreach (var op in Split(args.Skip(next).ToList()))
                Run(provider, op[0], op.Skip(1).ToList());
            backing?.Flush();
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    private static ILibraryProviderRead OpenLibrary(string[] args, out int next, out IFlexWriter backing)
    {
        backing = null;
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
                for (; next < args.Length && args[next].Contains("="); next++)
                {
                    var kv = args[next].Split(new[] { '=' }, 2);
                    bool flag;
                    cn.AditionalInfo[kv[0]] = bool.TryParse(kv[1], out flag) ? (object)flag : kv[1];
                }
                cn.Description = cn.FileName = args[1];
                return LibrarySystem.Open(cn, false);
            default:
                throw new ArgumentException("unknown library " + args[0]);
        }
    }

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

    private static GenericPart MakePart(List<string> a)
    {
        var part = new GenericPart(a[0], int.Parse(a[1])) { Name = a[2] };
        foreach (var kv in a.Skip(3).Select(s => s.Split(new[] { '=' }, 2)))
            part.Properties.Add(new Property(new PropDef(kv[0]), new ValueHolder(kv[1])));
        return part;
    }

    private static void Print(GenericPart p)
    {
        if (p == null) { Console.WriteLine("no such part"); return; }
        Console.WriteLine("{0} {1} {2}", p.GuidVer, p.Name, string.Join(" ", p.Properties.Values.Select(x => x.PropDef.Name + "=" + x.ValueHolder.StrVal)));
    }

    private static void Run(ILibraryProviderRead lib, string op, List<string> a)
    {
        var rw = lib as ILibraryProvider;
        switch (op)
        {
            case "register": rw.RegisterPart(MakePart(a)); Console.WriteLine("registered " + a[0] + "_" + a[1]); break;
            case "update": rw.UpdatePart(MakePart(a)); Console.WriteLine("updated " + a[0] + "_" + a[1]); break;
            case "remove": rw.RemovePart(rw.GetPart(new GUIDVer(a[0], int.Parse(a[1]))), true); Console.WriteLine("removed " + a[0] + "_" + a[1]); break;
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
                Dictionary<string, List<GUIDVer>> seen = null;
                foreach (var m in ((ProjectLibPartsCacheProviderBase)lib).GetAllColorMaterials(ref seen))
                    Console.WriteLine("color: {0} {1} ({2})", m.Name, m.Diffuse, string.Join(", ", seen[m.Name]));
                break;
            case "chunk":
                var storage = (IStorage)lib.StorageRead;
                int wid = storage.StorageOpenWrite(new GUIDVer(a[0], int.Parse(a[1])));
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
                Console.Write(cp == null ? "" : "[" + cp.Category?.Type + "] ");
                Print(cp);
                break;
            case "pins":
            case "docs":
                int cf = lib.StorageRead.StorageOpenRead(new GUIDVer(a[0], int.Parse(a[1])));
                if (op == "pins")
                {
                    foreach (var pin in (PinInfoList)FileManager.DeserializeObject(lib.StorageRead.StorageGetDataBuffer(cf, "pin_list")))
                        Console.WriteLine("pin {0}: {1}", pin.Name, string.Join(", ", pin.ConnectionPointDesignations));
                    var scene = new QUADATO.Harness.Graphics.Renderables.RenderableList();
                    QUADATO.Harness.Graphics.LibPartLoader.LoadEntityGraphics3D(null, null, cf, lib.StorageRead, scene, false, out var _);
                    foreach (var r in scene)
                        Console.WriteLine("scene {0} {1} {2}", r.GetType().Name, r.Name, r is QUADATO.Harness.Graphics.Renderables.Lib3D.R3DBox b ? b.Origin + " size " + b.Size : ((QUADATO.Harness.Graphics.Renderables.R3DPinBase)r).Center.ToString());
                }
                else
                    foreach (var doc in (AttachedDocInfoList)FileManager.DeserializeObject(lib.StorageRead.StorageGetDataBuffer(cf, "Attached_Doc")))
                    {
                        var bytes = lib.StorageRead.StorageGetDataBuffer(cf, "Attached_Doc" + doc.Id);
                        Console.WriteLine("doc {0} {1}: {2} bytes: {3}", doc.Url, doc.Extension, bytes.Length, Encoding.UTF8.GetString(bytes));
                    }
                lib.StorageRead.StorageClose(cf);
                break;
            // SQL Server library
            case "settings": // PLUGINNAME [KEY=VALUE...]: the provider's settings control, shown, filled, exported
                var settings = LibrarySystem.CreateProvider(new Connection("QUADATO.Harness.StdProviders.dll", a[0])).GetSystemSettings();
                var given = new Connection("QUADATO.Harness.StdProviders.dll", a[0]);
                foreach (var kv in a.Skip(1).Select(x => x.Split(new[] { '=' }, 2)))
                    given.AditionalInfo[kv[0]] = kv[1] == "true" || kv[1] == "false" ? (object)(kv[1] == "true") : kv[1];
                using (var form = new System.Windows.Forms.Form())
                {
                    form.Controls.Add((System.Windows.Forms.Control)settings);
                    form.Show();
                    settings.LoadFromConnection(given);
                    var problems = new StringBuilder();
                    Console.WriteLine("valid: " + settings.ValidateData(problems) + " " + problems.ToString().Trim());
                    var exported = settings.ExportConnection();
                    Console.WriteLine("{0} {1} \"{2}\"", exported.AssemblyFile, exported.PluginName, exported.Description);
                    foreach (var kv in exported.AditionalInfo.OrderBy(x => x.Key))
                        Console.WriteLine("  {0}={1}", kv.Key, kv.Value);
                }
                break;
            default: throw new ArgumentException("unknown operation " + op);
        }
    }
}
