// Stand-in for Microsoft SQL Server: one client connection spoken to in TDS 7.4 (prelogin, login, batches, RPC, transactions, tokens).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

class Param { public string Name; public object Value; public bool Output; }

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
    readonly TcpClient client;
    readonly Stream net;
    readonly string folder;
    readonly MemoryStream buffer = new MemoryStream();
    readonly Dictionary<int, string> prepared = new Dictionary<int, string>();
    public readonly BinaryWriter W;
    int packetSize = 4096, nextHandle = 1;
    long txId;
    string txName = "";
    Db db;

    public Session(TcpClient c, string folder)
    {
        client = c; net = c.GetStream(); this.folder = folder;
        W = new BinaryWriter(buffer, Encoding.Unicode);
    }

    public void Run()
    {
        try
        {
            while (Read(out byte type, out byte status, out byte[] d))
            {
                if ((status & 0x18) != 0 && db != null) db.Reset((status & 0x08) != 0);
                try { Dispatch(type, d); }
                catch (Exception e) { Console.Error.WriteLine(e); buffer.SetLength(0); Error(50000, e.Message); Done(0xFD, 2, 0, 0); }
                Send();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { db?.Dispose(); client.Close(); }
    }

    void Dispatch(byte type, byte[] d)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: version 15.0.2000, ENCRYPT_NOT_SUP, no instance, no MARS
                W.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                break;
            case 0x10: Login(d); break;
            case 0x01: // SQL batch: ALL_HEADERS, then the text
                int h = BitConverter.ToInt32(d, 0);
                bool ok = Db.Run(this, Encoding.Unicode.GetString(d, h, d.Length - h), null, false);
                Done(0xFD, ok ? 0 : 2, 0, 0);
                break;
            case 0x03: Rpc(d); break;
            case 0x0E: Tm(d); break;
            // Batches run to completion before the next message is read, so an attention cancels
            // nothing here, unlike SQL Server.
            case 0x06: Done(0xFD, 0x20, 0, 0); break; // attention: acknowledged
            // Bulk load and other message types get error 50000 instead of being served as SQL
            // Server would.
            default: Error(50000, "Unsupported TDS message type " + type); Done(0xFD, 2, 0, 0); break;
        }
    }

    Db Db => db ?? throw new InvalidOperationException("not logged in");

    bool Read(out byte type, out byte status, out byte[] data)
    {
        var ms = new MemoryStream(); var hdr = new byte[8];
        type = status = 0; data = null;
        for (bool first = true; ; first = false)
        {
            if (!Fill(hdr, 8)) return false;
            if (first) { type = hdr[0]; status = hdr[1]; }
            var body = new byte[((hdr[2] << 8) | hdr[3]) - 8];
            if (!Fill(body, body.Length)) return false;
            ms.Write(body, 0, body.Length);
            if ((hdr[1] & 1) != 0) break;
        }
        data = ms.ToArray();
        return true;
    }

    bool Fill(byte[] b, int n)
    {
        for (int o = 0; o < n;) { int k = net.Read(b, o, n - o); if (k <= 0) return false; o += k; }
        return true;
    }

    void Send()
    {
        var data = buffer.ToArray(); buffer.SetLength(0);
        if (data.Length == 0) return;
        if (Environment.GetEnvironmentVariable("TDS_DUMP") != null) Console.Error.WriteLine("> " + BitConverter.ToString(data));
        byte id = 1;
        for (int off = 0; off < data.Length;)
        {
            int n = Math.Min(packetSize - 8, data.Length - off);
            bool last = off + n >= data.Length;
            // Every reply packet carries SPID 51, unlike SQL Server, which gives each session its
            // own.
            net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0 }, 0, 8);
            net.Write(data, off, n);
            off += n;
        }
        net.Flush();
    }

    void Login(byte[] d)
    {
        int size = BitConverter.ToInt32(d, 8);
        string Str(int o) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, o), BitConverter.ToUInt16(d, o + 2) * 2);
        // Only the database name is read, so no login name or password is ever checked, unlike SQL
        // Server.
        string name = Str(68);
        if (name == "") name = "master";
        try { db = new Db(folder, name); }
        catch (Exception e)
        {
            Error(4060, $"Cannot open database \"{name}\" requested by the login. The login failed. ({e.Message})", 11);
            Done(0xFD, 2, 0, 0);
            return;
        }
        EnvStr(1, name, "master");
        EnvBytes(7, Collation, new byte[0]);
        const string prog = "Microsoft SQL Server";
        W.Write((byte)0xAD); W.Write((ushort)(10 + prog.Length * 2));
        W.Write((byte)1); W.Write(new byte[] { 0x74, 0, 0, 4 }); BV(prog); W.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        if (size >= 512 && size <= 32767) EnvStr(4, size.ToString(), packetSize.ToString());
        Done(0xFD, 0, 0, 0);
        Send();
        if (size >= 512 && size <= 32767) packetSize = size;
    }

    void Rpc(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        int len = r.ReadUInt16(), proc = len == 0xFFFF ? r.ReadUInt16() : 0;
        string pname = len == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(len * 2)).ToLowerInvariant();
        r.ReadUInt16();
        var ps = new List<Param>();
        while (r.BaseStream.Position < d.Length)
        {
            int b = d[r.BaseStream.Position];
            if (b == 0xFF || b == 0x80) break; // a second batched RPC is not supported
            var p = new Param { Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) };
            p.Output = (r.ReadByte() & 1) != 0;
            p.Value = ReadValue(r);
            ps.Add(p);
        }
        if (pname != null) proc = Array.IndexOf(new[] { "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec", "", "sp_unprepare" }, pname) + 10;
        bool ok = true; int handle = 0;
        string Text(int i) => ps.Count > i ? ps[i].Value as string : null;
        switch (proc)
        {
            case 10: ok = Db.Run(this, Text(0), ps.GetRange(Math.Min(2, ps.Count), Math.Max(0, ps.Count - 2)), true); break;
            case 11: case 13:
                prepared[handle = nextHandle++] = Text(2);
                if (proc == 13) ok = Db.Run(this, Text(2), ps.GetRange(3, ps.Count - 3), true);
                break;
            case 12:
                if (prepared.TryGetValue(Convert.ToInt32(ps[0].Value), out string sql)) ok = Db.Run(this, sql, ps.GetRange(1, ps.Count - 1), true);
                else { Error(8179, "Could not find prepared statement with handle " + ps[0].Value + "."); ok = false; }
                break;
            case 15: prepared.Remove(Convert.ToInt32(ps[0].Value)); break;
            default: Error(2812, $"Could not find stored procedure '{pname ?? proc.ToString()}'."); ok = false; break;
        }
        W.Write((byte)0x79); W.Write(ok ? 0 : -6); // RETURNSTATUS
        for (int i = 0; i < ps.Count && ok; i++) // RETURNVALUE of each output parameter (@handle of sp_prepare, SET @x = ...)
            if (ps[i].Output)
            {
                object v = (proc == 11 || proc == 13) && i == 0 ? handle : Db.Vars.TryGetValue(ps[i].Name, out object x) ? x : ps[i].Value;
                W.Write((byte)0xAC); W.Write((ushort)i); BV(ps[i].Name); W.Write((byte)1); W.Write(0); W.Write((ushort)1);
                Db.WriteColumn(W, v);
            }
        Done(0xFE, ok ? 0 : 2, 0, 0);
    }

    void Tm(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        int req = r.ReadUInt16();
        if (req == 5) r.ReadByte(); // isolation level: SQLite transactions are serializable anyway
        string name = r.BaseStream.Position < d.Length ? Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte())) : "";
        try
        {
            switch (req)
            {
                case 5: Db.Exec("BEGIN"); Db.InTx = true; txName = name; EnvBytes(8, BitConverter.GetBytes(++txId), new byte[0]); break;
                case 7: Db.Exec("COMMIT"); Db.InTx = false; EnvBytes(9, new byte[0], BitConverter.GetBytes(txId)); break;
                case 8:
                    if (name != "" && name != txName) Db.Exec("ROLLBACK TO \"" + name + "\"");
                    else { Db.Exec("ROLLBACK"); Db.InTx = false; EnvBytes(10, new byte[0], BitConverter.GetBytes(txId)); }
                    break;
                case 9: Db.Exec("SAVEPOINT \"" + name + "\""); break;
                default: throw new NotSupportedException("transaction request " + req);
            }
            Done(0xFD, 0, 0, 0);
        }
        catch (Exception e) { Error(Db.Number(e.Message, out string m), m); Done(0xFD, 2, 0, 0); }
    }

    // ---- tokens ----
    public void BV(string t) { t = t ?? ""; W.Write((byte)t.Length); W.Write(Encoding.Unicode.GetBytes(t)); }
    public void US(string t) { W.Write((ushort)t.Length); W.Write(Encoding.Unicode.GetBytes(t)); }
    public void Done(int token, int status, int cmd, long count) { W.Write((byte)token); W.Write((ushort)status); W.Write((ushort)cmd); W.Write(count); }
    void EnvStr(byte type, string nv, string ov) { W.Write((byte)0xE3); W.Write((ushort)(3 + 2 * (nv.Length + ov.Length))); W.Write(type); BV(nv); BV(ov); }
    void EnvBytes(byte type, byte[] nv, byte[] ov)
    {
        W.Write((byte)0xE3); W.Write((ushort)(3 + nv.Length + ov.Length)); W.Write(type);
        W.Write((byte)nv.Length); W.Write(nv); W.Write((byte)ov.Length); W.Write(ov);
    }
    public void Error(int number, string msg, int cls = 16)
    {
        if (msg.Length > 2000) msg = msg.Substring(0, 2000);
        const string srv = "127.0.0.1";
        W.Write((byte)0xAA); W.Write((ushort)(14 + 2 * (msg.Length + srv.Length)));
        W.Write(number); W.Write((byte)1); W.Write((byte)cls); US(msg); BV(srv); BV(""); W.Write(1);
    }

    public static void WriteDateTime(BinaryWriter w, DateTime t)
    {
        int days = (t.Date - Base1900).Days;
        uint ticks = (uint)Math.Round((t - t.Date).TotalMilliseconds * 0.3);
        if (ticks >= 25920000) { days++; ticks = 0; }
        w.Write(days); w.Write(ticks);
    }

    // ---- typed parameter values (TYPE_INFO followed by the value) ----
    static object ReadValue(BinaryReader r)
    {
        byte t = r.ReadByte();
        switch (t)
        {
            case 0x1F: return null;
            case 0x30: return (long)r.ReadByte();
            case 0x32: return r.ReadByte() != 0;
            case 0x34: return (long)r.ReadInt16();
            case 0x38: return (long)r.ReadInt32();
            case 0x7F: return r.ReadInt64();
            case 0x3B: return (double)r.ReadSingle();
            case 0x3E: return r.ReadDouble();
            case 0x3D: return Base1900.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                {
                    r.ReadByte(); int n = r.ReadByte();
                    if (n == 0) return null;
                    switch (t)
                    {
                        case 0x24: return new Guid(r.ReadBytes(16));
                        case 0x68: return r.ReadByte() != 0;
                        case 0x6D: return n == 4 ? r.ReadSingle() : r.ReadDouble();
                        case 0x6E: return n == 4 ? r.ReadInt32() / 10000.0 : (((long)r.ReadInt32() << 32) | r.ReadUInt32()) / 10000.0;
                        case 0x6F: return n == 4 ? Base1900.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()) : Base1900.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                        default: return n == 1 ? r.ReadByte() : n == 2 ? r.ReadInt16() : n == 4 ? r.ReadInt32() : r.ReadInt64();
                    }
                }
            case 0x6A: case 0x6C:
                {
                    r.ReadByte(); r.ReadByte(); int scale = r.ReadByte(), n = r.ReadByte();
                    if (n == 0) return null;
                    bool pos = r.ReadByte() == 1; var m = r.ReadBytes(n - 1); double v = 0;
                    for (int i = m.Length - 1; i >= 0; i--) v = v * 256 + m[i];
                    // Decimal and numeric values come back as double, so digits beyond double
                    // precision are lost, unlike SQL Server, which keeps them exact.
                    return (pos ? v : -v) / Math.Pow(10, scale);
                }
            case 0x28: case 0x2A:
                {
                    int scale = t == 0x2A ? r.ReadByte() : 0, n = r.ReadByte();
                    if (n == 0) return null;
                    var b = r.ReadBytes(n); long time = 0;
                    for (int i = n - 4; i >= 0 && t == 0x2A; i--) time = time * 256 + b[i];
                    int days = b[n - 3] | b[n - 2] << 8 | b[n - 1] << 16;
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
                }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    int max = r.ReadUInt16();
                    if (t != 0xA5 && t != 0xAD) r.ReadBytes(5);
                    byte[] b;
                    if (max == 0xFFFF) b = Plp(r);
                    else { int n = r.ReadUInt16(); b = n == 0xFFFF ? null : r.ReadBytes(n); }
                    return Conv(t, b);
                }
            case 0x22: case 0x23: case 0x63:
                {
                    r.ReadInt32();
                    if (t != 0x22) r.ReadBytes(5);
                    int n = r.ReadInt32();
                    return Conv(t, n < 0 ? null : r.ReadBytes(n));
                }
            case 0xF1:
                if (r.ReadByte() != 0) { r.ReadBytes(r.ReadByte() * 2); r.ReadBytes(r.ReadByte() * 2); r.ReadBytes(r.ReadUInt16() * 2); }
                return Conv(0xE7, Plp(r));
            default: throw new NotSupportedException("Parameter type 0x" + t.ToString("X2") + " is not supported.");
        }
    }

    static byte[] Plp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)n), 0, (int)n);
        return ms.ToArray();
    }

    static object Conv(byte t, byte[] b)
    {
        if (b == null) return null;
        if (t == 0xA5 || t == 0xAD || t == 0x22) return b;
        return t == 0xE7 || t == 0xEF || t == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(28591).GetString(b);
    }
}
