// Stand-in for Microsoft SQL Server: the database of one session, a SQLite file run through Mono.Data.Sqlite, with results as TDS tokens.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

class Db : IDisposable
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    enum T { Int, BigInt, SmallInt, Bit, Float, Str, StrMax, Bin, Date, Guid, Real, Decimal }

    // Catalog views that SQL Server has and SQLite has not, made per connection in the temp schema.
    static readonly string[] Views =
    {
        "CREATE TEMP VIEW is_tables AS SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%'",
        "CREATE TEMP VIEW is_columns AS SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, CASE WHEN p.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, lower(p.type) AS DATA_TYPE, tsql_collen(p.type) AS CHARACTER_MAXIMUM_LENGTH FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%'",
        "CREATE TEMP VIEW sys_keys AS SELECT CASE WHEN i.origin = 'pk' THEN coalesce(tsql_pkname(m.sql), 'PK_' || m.name) ELSE i.name END AS name, m.name AS tbl, m.rootpage AS parent_object_id, CASE WHEN i.origin = 'pk' OR i.name LIKE 'PK%' THEN 'PK' ELSE 'UQ' END AS type FROM main.sqlite_master m JOIN pragma_index_list(m.name) i WHERE m.type = 'table' AND i.\"unique\"",
        "CREATE TEMP VIEW is_table_constraints AS SELECT 'dbo' AS CONSTRAINT_SCHEMA, name AS CONSTRAINT_NAME, 'dbo' AS TABLE_SCHEMA, tbl AS TABLE_NAME, CASE type WHEN 'PK' THEN 'PRIMARY KEY' ELSE 'UNIQUE' END AS CONSTRAINT_TYPE FROM sys_keys",
        "CREATE TEMP VIEW sys_key_constraints AS SELECT name, type, parent_object_id, 1 AS schema_id FROM sys_keys",
        "CREATE TEMP VIEW sys_tables AS SELECT name, rootpage AS object_id, 1 AS schema_id, 'U' AS type FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'",
        "CREATE TEMP VIEW sys_objects AS SELECT name, rootpage AS object_id, 1 AS schema_id, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'X' END AS type FROM main.sqlite_master WHERE name NOT LIKE 'sqlite%'",
    };

    readonly SqliteConnection c;
    readonly string name;
    bool browse;
    string current; // the statement as SQLite got it, for the error log
    public bool InTx;
    static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_TRACE") == "1"; // each batch to stderr
    public readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public Db(string folder, string name)
    {
        if (!Regex.IsMatch(name, @"^\w[\w.-]*$")) throw new ArgumentException("invalid database name");
        this.name = name;
        c = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".sqlite") + ";Version=3;Journal Mode=WAL");
        c.Open();
        Exec("PRAGMA busy_timeout=10000");
        foreach (var v in Views) Exec(v);
    }

    public void Dispose() => c.Dispose();

    public void Reset(bool rollback)
    {
        browse = false;
        if (rollback) try { InTx = false; Exec("ROLLBACK"); } catch (SqliteException) { } // none was open
    }

    public int Exec(string sql)
    {
        using (var cmd = new SqliteCommand(sql, c) { CommandTimeout = 15 }) return cmd.ExecuteNonQuery();
    }

    object Scalar(string sql, params object[] args)
    {
        using (var cmd = new SqliteCommand(sql, c))
        {
            for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, args[i]));
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }
    }

    /// Runs a T-SQL batch (or the statement of an RPC) and writes its results; false after an error, which ends the batch.
    public bool Run(Session o, string tsql, List<Param> ps, bool rpc)
    {
        if (Trace) Console.Error.WriteLine("sql: " + tsql);
        var lits = new List<string>();
        int tok = rpc ? 0xFF : 0xFD;
        foreach (var stmt in TSql.Split(TSql.Mask(tsql ?? "", lits)))
        {
            current = stmt;
            try { Statement(o, stmt, lits, ps, tok); }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message.Replace("\r\n", " ") + "\n  in: " + tsql + "\n  as: " + TSql.Unmask(current, lits));
                o.Error(Number(e.Message, out string msg), msg);
                return false;
            }
        }
        return true;
    }

    void Statement(Session o, string s, List<string> lits, List<Param> ps, int tok)
    {
        Match m;
        if ((m = Regex.Match(s, @"^SET\s+(\w+)(.*)$", I)).Success)
        {   // session options: only NO_BROWSETABLE changes what is sent (base table names)
            if (m.Groups[1].Value.Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase)) browse = Regex.IsMatch(m.Groups[2].Value, @"^\s*ON", I);
            o.Done(tok, 1, 0, 0);
            return;
        }
        if ((m = Regex.Match(s, @"^EXEC(UTE)?\s+(sp_rename)\s+(.*)$", I)).Success)
        {
            var args = TSql.TopLevelCommas(m.Groups[3].Value).Select(a => TSql.Lit(a, lits)).ToList();
            var from = args[0].Split('.');
            if (from.Length < 2 || args.Count > 2 && !args[2].Equals("COLUMN", StringComparison.OrdinalIgnoreCase) && args[2] != "")
                s = $"ALTER TABLE \"{from.Last()}\" RENAME TO \"{args[1]}\"";
            else s = $"ALTER TABLE \"{from[from.Length - 2]}\" RENAME COLUMN \"{from.Last()}\" TO \"{args[1]}\"";
            Exec(s);
            o.Done(tok, 1, 0, 0);
            return;
        }
        // @@TRANCOUNT is only ever 0 or 1 here, whereas SQL Server counts each nested BEGIN
        // TRANSACTION.
        s = Regex.Replace(s, @"@@TRANCOUNT\b", InTx ? "1" : "0", I);
        if ((m = Regex.Match(s, @"^(?:SET|SELECT)\s+(@\w+)\s*=\s*(.*)$", I)).Success)
        {   // a variable: kept for the output parameter of the same name
            using (var cmd = new SqliteCommand("SELECT " + TSql.Unmask(TSql.Rewrite(m.Groups[2].Value, name), lits), c))
            {
                if (ps != null) foreach (var p in ps) cmd.Parameters.Add(new SqliteParameter(p.Name, Bind(p.Value)));
                var v = cmd.ExecuteScalar();
                Vars[m.Groups[1].Value] = v is DBNull ? null : v;
            }
            o.Done(tok, 1, 0, 0);
            return;
        }
        // Any EXEC other than sp_rename fails as an unknown procedure, where SQL Server would run
        // the stored procedure.
        if (Regex.IsMatch(s, @"^EXEC", I)) throw new Exception("no such procedure: " + s);
        if ((m = Regex.Match(s, @"^ALTER\s+TABLE\s+(""[^""]+""|\S+)\s+(ALTER\s+COLUMN|DROP\s+CONSTRAINT|ADD)\s+(.*)$", I)).Success)
        {
            string t = m.Groups[1].Value.Trim('"'), op = m.Groups[2].Value.ToUpperInvariant(), rest = TSql.Unmask(m.Groups[3].Value, lits);
            Match k;
            // ALTER COLUMN is accepted and ignored, unlike SQL Server, which changes the column's
            // type and nullability.
            if (op.StartsWith("ALTER")) { } // SQLite columns take any type; NOT NULL is not changed afterwards
            else if (op.StartsWith("DROP"))
            {
                string key = rest.Trim().Trim('"');
                if (Scalar("SELECT 1 FROM main.sqlite_master WHERE type = 'index' AND name = @p0 AND sql IS NOT NULL", key) != null) Exec($"DROP INDEX \"{key}\"");
                else Rebuild(t, true, null);
            }
            else if ((k = Regex.Match(rest, @"^CONSTRAINT\s+(\S+)\s+(PRIMARY\s+KEY|UNIQUE)\s*(CLUSTERED|NONCLUSTERED)?\s*(\(.*\))\s*$", I)).Success)
                Exec($"CREATE UNIQUE INDEX {k.Groups[1].Value} ON \"{t}\" {k.Groups[4].Value}");
            else
                foreach (var def in TSql.TopLevelCommas(rest))
                    if (Regex.IsMatch(def, @"\b(IDENTITY|PRIMARY\s+KEY)\b", I)) Rebuild(t, false, def);
                    else Exec($"ALTER TABLE \"{t}\" ADD COLUMN {TSql.Types(def)}");
            o.Done(tok, 1, 0, 0);
            return;
        }
        current = s = TSql.Unmask(TSql.Rewrite(s, name), lits);
        Query(o, s, ps, tok);
    }

    /// SQLite cannot add a primary key column or drop a primary key in place: the table is made anew and its rows copied.
    void Rebuild(string t, bool dropPk, string addDef)
    {
        var cols = new List<string>(); var defs = new List<string>(); var pk = new List<string>();
        string create = (string)Scalar("SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = @p0", t) ?? throw new Exception("no such table: " + t);
        var idx = new List<string>();
        using (var cmd = new SqliteCommand("SELECT sql FROM main.sqlite_master WHERE type = 'index' AND tbl_name = @p0 AND sql IS NOT NULL", c))
        {
            cmd.Parameters.Add(new SqliteParameter("@p0", t));
            using (var r = cmd.ExecuteReader()) while (r.Read()) idx.Add(r.GetString(0));
        }
        using (var cmd = new SqliteCommand($"SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info('{t}') ORDER BY cid", c))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string n = r.GetString(0), type = r.GetString(1);
                bool auto = Convert.ToInt64(r[4]) == 1 && type.ToUpperInvariant() == "INTEGER" && create.ToUpperInvariant().Contains("AUTOINCREMENT");
                cols.Add($"\"{n}\"");
                defs.Add($"\"{n}\" {TSql.Types(type)}{(auto && !dropPk ? " PRIMARY KEY AUTOINCREMENT" : "")}{(Convert.ToInt64(r[2]) != 0 ? " NOT NULL" : "")}{(r[3] is DBNull ? "" : " DEFAULT " + r[3])}");
                if (Convert.ToInt64(r[4]) > 0 && !auto) pk.Add($"\"{n}\"");
            }
        if (addDef != null)
        {
            var am = Regex.Match(addDef, @"^(""[^""]+""|\S+)", I);
            if (Regex.IsMatch(addDef, @"\bIDENTITY\b", I)) { defs.Insert(0, am.Value + " INTEGER PRIMARY KEY AUTOINCREMENT"); if (pk.Count > 0) defs.Add($"UNIQUE ({string.Join(", ", pk)})"); }
            else { defs.Add(TSql.Types(Regex.Replace(addDef, @"\bPRIMARY\s+KEY\b", "", I))); pk = new List<string> { am.Value }; }
        }
        if (!dropPk && pk.Count > 0 && (addDef == null || !Regex.IsMatch(addDef, @"\bIDENTITY\b", I))) defs.Add($"PRIMARY KEY ({string.Join(", ", pk)})");
        string old = t + "__old";
        Exec($"ALTER TABLE \"{t}\" RENAME TO \"{old}\"");
        Exec($"CREATE TABLE \"{t}\" ({string.Join(", ", defs)})");
        Exec($"INSERT INTO \"{t}\" ({string.Join(", ", cols)}) SELECT {string.Join(", ", cols)} FROM \"{old}\"");
        Exec($"DROP TABLE \"{old}\"");
        foreach (var i in idx) Exec(i);
    }

    /// Runs one SQLite statement; a result set goes out as COLMETADATA [TABNAME COLINFO] ROW..., then DONE with the count.
    void Query(Session o, string sql, List<Param> ps, int tok)
    {
        using (var cmd = new SqliteCommand(sql, c) { CommandTimeout = 15 })
        {
            if (ps != null) foreach (var p in ps) cmd.Parameters.Add(new SqliteParameter(p.Name.StartsWith("@") ? p.Name : "@" + p.Name, Bind(p.Value)));
            using (var r = cmd.ExecuteReader())
            {
                int n = r.FieldCount, kind = Kind(sql);
                if (n == 0) { o.Done(tok, kind != 0 && kind != 0xC1 ? 0x11 : 1, kind, Math.Max(0, r.RecordsAffected)); return; }
                var names = new string[n]; var decl = new string[n]; var tables = new string[n]; var baseCols = new string[n]; var keys = new bool[n];
                for (int i = 0; i < n; i++) { names[i] = r.GetName(i); decl[i] = SafeDecl(r, i); }
                if (browse)
                    foreach (DataRow row in SchemaRows(r))
                    {
                        int i = Convert.ToInt32(row["ColumnOrdinal"]);
                        tables[i] = row["BaseTableName"] as string; baseCols[i] = row["BaseColumnName"] as string;
                        keys[i] = row["IsKey"] is bool b && b;
                        if (tables[i] == "") tables[i] = null;
                    }
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++) row[i] = Value(r, i);
                    rows.Add(row);
                }
                var types = Enumerable.Range(0, n).Select(i => TypeOf(decl[i], rows, i)).ToArray();
                var w = o.W;
                w.Write((byte)0x81); w.Write((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    // Every column is marked nullable, whereas SQL Server sets this flag from each
                    // column's definition.
                    w.Write(0); w.Write((ushort)1); // user type, flags: nullable
                    TypeInfo(w, types[i]);
                    o.BV(names[i]);
                }
                if (browse) BrowseInfo(o, names, tables, baseCols, keys);
                foreach (var row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < n; i++) WriteValue(w, types[i], row[i]);
                }
                o.Done(tok, 0x11, 0xC1, rows.Count);
            }
        }
    }

    /// TABNAME and COLINFO: each column's base table (and base column), as SQL Server sends them in browse mode.
    static void BrowseInfo(Session o, string[] names, string[] tables, string[] baseCols, bool[] keys)
    {
        var list = tables.Where(t => t != null).Distinct().ToList();
        var ms = new MemoryStream(); var w = new BinaryWriter(ms, Encoding.Unicode);
        foreach (var t in list) { w.Write((byte)1); w.Write((ushort)t.Length); w.Write(Encoding.Unicode.GetBytes(t)); }
        o.W.Write((byte)0xA4); o.W.Write((ushort)ms.Length); o.W.Write(ms.ToArray());
        ms.SetLength(0);
        for (int i = 0; i < names.Length; i++)
        {
            bool diff = tables[i] != null && baseCols[i] != null && baseCols[i] != names[i];
            w.Write((byte)(i + 1)); w.Write((byte)(list.IndexOf(tables[i]) + 1));
            w.Write((byte)((tables[i] == null ? 4 : 0) | (keys[i] ? 8 : 0) | (diff ? 0x20 : 0)));
            if (diff) { w.Write((byte)baseCols[i].Length); w.Write(Encoding.Unicode.GetBytes(baseCols[i])); }
        }
        o.W.Write((byte)0xA5); o.W.Write((ushort)ms.Length); o.W.Write(ms.ToArray());
    }

    static IEnumerable<DataRow> SchemaRows(SqliteDataReader r)
    {   // base tables of the columns; Mono.Data.Sqlite's key lookup fails on some sources (catalog views): then none
        try { return r.GetSchemaTable().Rows.Cast<DataRow>().ToList(); } catch (Exception) { return new DataRow[0]; }
    }

    static string SafeDecl(SqliteDataReader r, int i) { try { return r.GetDataTypeName(i) ?? ""; } catch { return ""; } }

    static object Value(SqliteDataReader r, int i)
    {
        try { var v = r.GetValue(i); return v is DBNull ? null : v; }
        catch { try { return r.GetString(i); } catch { return null; } }
    }

    static object Bind(object v)
    {
        switch (v)
        {
            case null: return DBNull.Value;
            case Guid g: return g.ToString().ToUpperInvariant();
            case bool b: return b ? 1L : 0L;
            case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
            default: return v;
        }
    }

    static int Kind(string sql)
    {
        var w = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
        return w == "SELECT" || w == "WITH" ? 0xC1 : w == "INSERT" ? 0xC3 : w == "DELETE" ? 0xC4 : w == "UPDATE" ? 0xC5 : 0;
    }

    /// The SQL Server type of a result column: from the values SQLite gave, with the declared type for the width and for all-NULL columns.
    static T TypeOf(string decl, List<object[]> rows, int i)
    {
        decl = decl.ToUpperInvariant();
        bool str = false, bin = false, dbl = false, date = false, guid = false, bit = false, integer = false, fits = true; int maxLen = 0;
        foreach (var row in rows)
            switch (row[i])
            {
                case null: break;
                case string s: str = true; maxLen = Math.Max(maxLen, s.Length); break;
                case byte[] _: bin = true; break;
                case double _: case float _: case decimal _: dbl = true; break;
                case DateTime _: date = true; break;
                case Guid _: guid = true; break;
                case bool _: bit = true; break;
                default: integer = true; long l = Convert.ToInt64(row[i]); fits &= l >= int.MinValue && l <= int.MaxValue; break;
            }
        int kinds = new[] { str, bin, dbl || integer, date, guid, bit && !integer }.Count(x => x);
        if (str || kinds > 1) return maxLen <= 4000 && !bin ? T.Str : T.StrMax;
        if (bin) return T.Bin;
        if (date) return T.Date;
        if (guid) return T.Guid;
        if ((dbl || integer) && Regex.IsMatch(decl, "^(DECIMAL|NUMERIC|MONEY|SMALLMONEY)")) return T.Decimal; // numbers of a column declared exact come as decimal
        if ((dbl || integer) && decl == "REAL") return T.Real; // and of a REAL column as 4-byte float
        if (dbl) return T.Float;
        if (integer)
            return decl.Contains("BIGINT") || !fits ? T.BigInt : decl.Contains("SMALLINT") || decl.Contains("TINYINT") ? T.SmallInt : decl == "BIT" ? T.Bit : T.Int;
        if (bit) return T.Bit;
        if (Regex.IsMatch(decl, "CHAR|TEXT|CLOB|UNIQUE")) return T.Str;
        if (Regex.IsMatch(decl, "BLOB|IMAGE|BINARY")) return T.Bin;
        if (Regex.IsMatch(decl, "REAL|FLOA|DOUB|NUMERIC|DECIMAL")) return T.Float;
        if (decl.Contains("DATE")) return T.Date;
        return decl == "BIT" ? T.Bit : decl.Contains("BIGINT") ? T.BigInt : T.Int;
    }

    const byte DecimalScale = 4; // decimal results go out as decimal(38,4)

    static void TypeInfo(BinaryWriter w, T t)
    {
        switch (t)
        {
            case T.Int: w.Write(new byte[] { 0x26, 4 }); break;
            case T.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
            case T.SmallInt: w.Write(new byte[] { 0x26, 2 }); break;
            case T.Bit: w.Write(new byte[] { 0x68, 1 }); break;
            case T.Float: w.Write(new byte[] { 0x6D, 8 }); break;
            case T.Real: w.Write(new byte[] { 0x6D, 4 }); break;
            // SQL Server sends each decimal column's own precision and scale; here every one is 38
            // and 4, so values with more than four decimals are rounded.
            case T.Decimal: w.Write(new byte[] { 0x6A, 17, 38, DecimalScale }); break;
            case T.Date: w.Write(new byte[] { 0x6F, 8 }); break;
            case T.Guid: w.Write(new byte[] { 0x24, 16 }); break;
            case T.Bin: w.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
            default: w.Write((byte)0xE7); w.Write((ushort)(t == T.Str ? 8000 : 0xFFFF)); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
        }
    }

    /// TYPE_INFO and value of one value (a return value).
    public static void WriteColumn(BinaryWriter w, object v)
    {
        var t = TypeOf("", new List<object[]> { new[] { v } }, 0);
        TypeInfo(w, t);
        WriteValue(w, t, v);
    }

    static void WriteValue(BinaryWriter w, T t, object v)
    {
        if (v == null)
        {
            if (t == T.Str) w.Write((ushort)0xFFFF);
            else if (t == T.StrMax || t == T.Bin) w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        switch (t)
        {
            case T.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
            case T.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
            case T.SmallInt: w.Write((byte)2); w.Write(Convert.ToInt16(v)); break;
            case T.Bit: w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
            case T.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
            case T.Real: w.Write((byte)4); w.Write(Convert.ToSingle(v)); break;
            case T.Decimal:
                var dec = Math.Round(Convert.ToDecimal(v) * 10000m); // scaled by 10^DecimalScale
                var bits = decimal.GetBits(Math.Abs(dec));
                w.Write((byte)17); w.Write((byte)(dec < 0 ? 0 : 1)); w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                break;
            case T.Date: w.Write((byte)8); Session.WriteDateTime(w, (DateTime)v); break;
            case T.Guid: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
            default:
                var b = v as byte[] ?? Encoding.Unicode.GetBytes(v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture));
                if (t == T.Str) { w.Write((ushort)b.Length); w.Write(b); break; }
                w.Write((ulong)b.Length);
                if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                w.Write(0);
                break;
        }
    }

    /// SQL Server's error number and message for a SQLite error.
    public static int Number(string sqliteMessage, out string msg)
    {
        string e = sqliteMessage.Split('\n').Last().Trim();
        Match m;
        msg = e;
        if ((m = Regex.Match(e, @"no such table: (?:main\.)?(\S+)")).Success) { msg = $"Invalid object name '{m.Groups[1].Value}'."; return 208; }
        if ((m = Regex.Match(e, @"no such column: (\S+)")).Success) { msg = $"Invalid column name '{m.Groups[1].Value}'."; return 207; }
        if ((m = Regex.Match(e, @"(UNIQUE|PRIMARY KEY) constraint failed: (\S+)")).Success) { msg = $"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo.{m.Groups[2].Value.Split('.')[0]}'. ({e})"; return 2627; }
        if ((m = Regex.Match(e, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success) { msg = $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls. INSERT fails."; return 515; }
        if ((m = Regex.Match(e, @"(?:table|index|view) ""?(\S+?)""? already exists")).Success) { msg = $"There is already an object named '{m.Groups[1].Value}' in the database."; return 2714; }
        if ((m = Regex.Match(e, @"duplicate column name: (\S+)")).Success) { msg = $"Column names in each table must be unique. Column name '{m.Groups[1].Value}' is specified more than once."; return 2705; }
        if ((m = Regex.Match(e, @"no such index: (\S+)")).Success) { msg = $"Cannot drop the index '{m.Groups[1].Value}', because it does not exist or you do not have permission."; return 3701; }
        if ((m = Regex.Match(e, @"no such function: (\S+)")).Success) { msg = $"'{m.Groups[1].Value}' is not a recognized built-in function name."; return 195; }
        if ((m = Regex.Match(e, @"no such procedure: (\S+)\s+(\S+)")).Success) { msg = $"Could not find stored procedure '{m.Groups[2].Value}'."; return 2812; }
        if ((m = Regex.Match(e, @"near ""([^""]*)"": syntax error")).Success) { msg = $"Incorrect syntax near '{m.Groups[1].Value}'."; return 102; }
        if (Regex.IsMatch(e, "locked|busy", I)) { msg = "Lock request time out period exceeded. (" + e + ")"; return 1222; }
        // Any other SQLite error gets 50000, the number SQL Server gives an ad hoc RAISERROR
        // message, not the number SQL Server itself would raise.
        return 50000;
    }
}
