// Replacement of the cloud part service: serves the stored part XML of a GUID over HTTP on 127.0.0.1.
//   CloudService.exe PORT FOLDER
//   GET /api/v1/ConvertedParts/HarnessXml/{guid}         -> FOLDER/{guid}.xml
//   GET /api/v1/ConvertedParts/HarnessXml/{guid}/chunks  -> FOLDER/{guid}.chunks.xml
// The GUID is matched without braces and case; 404 when there is no such file. When FOLDER/token.txt
// exists, every request must carry "Authorization: Bearer <its text>" (401 otherwise).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

public static class Program
{
    private const string Prefix = "/api/v1/ConvertedParts/HarnessXml/";

    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: CloudService.exe PORT FOLDER");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/");
        while (true)
        {
            var ctx = listener.GetContext();
            try { Answer(ctx, args[1]); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
            finally { ctx.Response.Close(); }
        }
    }

    private static void Answer(HttpListenerContext ctx, string folder)
    {
        var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
        var tokenFile = Path.Combine(folder, "token.txt");
        string file = null;
        if (File.Exists(tokenFile) && ctx.Request.Headers["Authorization"] != "Bearer " + File.ReadAllText(tokenFile).Trim())
            ctx.Response.StatusCode = 401;
        else if (ctx.Request.HttpMethod != "GET")
            ctx.Response.StatusCode = 405;
        else if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || (file = Find(folder, path.Substring(Prefix.Length))) == null)
            ctx.Response.StatusCode = 404;
        Console.WriteLine($"{ctx.Request.HttpMethod} {path} {ctx.Response.StatusCode}");
        if (file == null)
            return;
        var body = File.ReadAllBytes(file);
        ctx.Response.ContentType = "application/xml; charset=utf-8";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>The stored file for "{guid}" or "{guid}/chunks", or null.</summary>
    private static string Find(string folder, string rest)
    {
        var parts = rest.Split('/');
        if (parts.Length > 2 || (parts.Length == 2 && parts[1] != "chunks"))
            return null;
        var name = parts[0].Trim('{', '}') + (parts.Length == 2 ? ".chunks.xml" : ".xml");
        return Directory.GetFiles(folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
    }
}
