// Stand-in for Microsoft SQL Server: a TDS listener on 127.0.0.1 that runs T-SQL on SQLite.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: SqlServer.exe PORT DATAFOLDER"); Environment.Exit(2); }
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        Functions.Register();
        // Listens on loopback only, unlike SQL Server, which can take remote connections.
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.Out.Flush();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(new Session(client, folder).Run) { IsBackground = true }.Start();
        }
    }
}
