// Stand-in for Microsoft SQL Server: the T-SQL dialect, rewritten statement by statement into SQLite's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class TSql
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// Takes string literals out (N'..' and '..' become \u0001n\u0002), turns [x] into "x", drops comments.
    public static string Mask(string s, List<string> lits)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i], nx = i + 1 < s.Length ? s[i + 1] : '\0';
            if ((ch == 'N' || ch == 'n') && nx == '\'' && (i == 0 || !IsWord(s[i - 1]))) continue;
            if (ch == '\'')
            {
                var lit = new StringBuilder(); int j = i + 1;
                for (; j < s.Length; j++)
                {
                    if (s[j] != '\'') lit.Append(s[j]);
                    else if (j + 1 < s.Length && s[j + 1] == '\'') { lit.Append('\''); j++; }
                    else break;
                }
                lits.Add(lit.ToString());
                sb.Append('\u0001').Append(lits.Count - 1).Append('\u0002');
                i = j;
            }
            else if (ch == '[') { int j = s.IndexOf(']', i); if (j < 0) j = s.Length; sb.Append('"').Append(s, i + 1, j - i - 1).Append('"'); i = j; }
            else if (ch == '"') { int j = s.IndexOf('"', i + 1); if (j < 0) j = s.Length - 1; sb.Append(s, i, j - i + 1); i = j; }
            else if (ch == '-' && nx == '-') { while (i < s.Length && s[i] != '\n') i++; sb.Append('\n'); }
            else if (ch == '/' && nx == '*') { int j = s.IndexOf("*/", i + 2); i = j < 0 ? s.Length : j + 1; sb.Append(' '); }
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    public static string Unmask(string s, List<string> lits) =>
        Regex.Replace(s, "\u0001(\\d+)\u0002", m => "'" + lits[int.Parse(m.Groups[1].Value)].Replace("'", "''") + "'");

    public static string Lit(string masked, List<string> lits) // the text of a literal placeholder, or the text itself
    {
        var m = Regex.Match(masked.Trim(), "^\u0001(\\d+)\u0002$");
        return m.Success ? lits[int.Parse(m.Groups[1].Value)] : masked.Trim();
    }

    static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

    /// Splits a batch into statements: at ';', GO lines, and where a new statement keyword starts at paren depth 0.
    public static List<string> Split(string s)
    {
        var list = new List<string>(); var cur = new StringBuilder();
        int depth = 0; string first = null, prev = null;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (ch == '"') { int j = s.IndexOf('"', i + 1); if (j < 0) j = s.Length - 1; cur.Append(s, i, j - i + 1); i = j; prev = "\""; continue; }
            else if (ch == ';' && depth <= 0) { Flush(); continue; }
            else if (IsWord(ch) && (i == 0 || !IsWord(s[i - 1])))
            {
                int j = i; while (j < s.Length && IsWord(s[j])) j++;
                string w = s.Substring(i, j - i).ToUpperInvariant();
                var nm = Regex.Match(s.Substring(j), @"^\s*(\w+)");
                string next = nm.Success ? nm.Groups[1].Value.ToUpperInvariant() : "";
                if (depth <= 0 && first != null && StartsStatement(first, prev, w, next, cur.ToString())) Flush();
                // GO is split on here, unlike SQL Server, which leaves GO to client tools and
                // rejects it inside a batch.
                if (w == "GO" && depth <= 0 && (first == null || prev == null)) { Flush(); i = j - 1; continue; }
                if (first == null) first = w;
                prev = w; cur.Append(s, i, j - i); i = j - 1;
                continue;
            }
            else if (!char.IsWhiteSpace(ch)) prev = ch.ToString();
            cur.Append(ch);
        }
        Flush();
        return list;

        void Flush()
        {
            var t = cur.ToString().Trim();
            if (t.Length > 0) list.Add(t);
            cur.Clear(); first = prev = null; depth = 0;
        }
    }

    static bool StartsStatement(string first, string prev, string w, string next, string cur)
    {
        switch (w)
        {
            case "INSERT": case "CREATE": case "EXEC": case "EXECUTE": case "DECLARE": case "PRINT": return true;
            case "SELECT": return (first != "INSERT" || Regex.IsMatch(cur, @"\bVALUES\b", I)) && first != "CREATE" && prev != "UNION" && prev != "ALL" && prev != "EXCEPT" && prev != "INTERSECT";
            case "UPDATE": case "DELETE": return prev != "ON";
            case "DROP": return next == "TABLE" || next == "INDEX" || next == "VIEW";
            case "ALTER": return next == "TABLE";
            case "SET": return first != "UPDATE" || Regex.IsMatch(cur, @"\bSET\b", I);
            case "GO": return true;
            default: return false;
        }
    }

    /// The rules that turn one (masked) T-SQL statement into SQLite's dialect.
    public static string Rewrite(string s, string dbName)
    {
        s = Regex.Replace(s, @"(""?\bdbo""?|""?\b" + Regex.Escape(dbName) + @"""?\s*\.\s*""?dbo""?)\s*\.\s*(?=[""\w])", "", I);
        s = Regex.Replace(s, @"""?\bINFORMATION_SCHEMA""?\s*\.\s*""?(\w+)""?", "is_$1", I);
        s = Regex.Replace(s, @"""?\bsys""?\s*\.\s*""?(\w+)""?", "sys_$1", I);
        s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()", I);
        s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%dT%H:%M:%f','now','localtime')", I);
        s = Regex.Replace(s, @"\bISNULL\s*\(", "ifnull(", I);
        s = Regex.Replace(s, @"\bSUBSTRING\s*\(", "substr(", I);
        s = Regex.Replace(s, @"\bDB_NAME\s*\(\s*\)", "'" + dbName + "'", I);
        s = Regex.Replace(s, @"\bSCHEMA_ID\s*\(\s*\)", "1", I);
        s = Regex.Replace(s, @"\bSCHEMA_NAME\s*\(\s*\)", "'dbo'", I);
        s = Regex.Replace(s, @"\bOBJECT_ID\s*\(([^()]*)\)", "(SELECT rootpage FROM main.sqlite_master WHERE name = $1 COLLATE NOCASE)", I);
        s = Regex.Replace(s, @"\bCOL_LENGTH\s*\(([^(),]*),([^()]*)\)", "(SELECT tsql_collen(type) FROM pragma_table_info($1) WHERE name = $2 COLLATE NOCASE)", I);
        s = Regex.Replace(s, @"\bCOLLATE\s+""?(\w+)""?", m => "COLLATE " + Collation(m.Groups[1].Value), I);
        s = Regex.Replace(s, @"^DROP\s+INDEX\s+(\S+)\s+ON\s+\S+", "DROP INDEX $1", I);
        if (Regex.IsMatch(s, @"^CREATE\s+TABLE\b", I)) s = CreateTable(s);
        // UPDATE TOP (n) / DELETE TOP (n): restrict by rowid
        var m2 = Regex.Match(s, @"^(UPDATE|DELETE)\s+TOP\s*\(\s*(\d+)\s*\)\s*(?:FROM\s+)?(""[^""]+""|\S+)(.*?)(?:\bWHERE\b(.*))?$", I);
        if (m2.Success)
        {
            string t = m2.Groups[3].Value, w = m2.Groups[5].Success ? " WHERE " + m2.Groups[5].Value : "";
            s = (m2.Groups[1].Value.ToUpperInvariant() == "DELETE" ? "DELETE FROM " + t : "UPDATE " + t + m2.Groups[4].Value)
                + $" WHERE rowid IN (SELECT rowid FROM {t}{w} LIMIT {m2.Groups[2].Value})";
        }
        // SELECT [DISTINCT] TOP n: LIMIT n at the end of that SELECT's level
        for (Match m; (m = Regex.Match(s, @"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s*", I)).Success;)
        {
            // Only a literal count matches, so TOP (@n) and TOP n PERCENT stay in the text, unlike
            // SQL Server, which accepts both.
            s = s.Remove(m.Index, m.Length).Insert(m.Index, "SELECT " + m.Groups[1].Value);
            int end = m.Index, depth = 0;
            for (; end < s.Length; end++)
                if (s[end] == '(') depth++;
                else if (s[end] == ')' && depth-- == 0) break;
            s = s.Insert(end, " LIMIT " + m.Groups[2].Value);
        }
        return s;
    }

    static string Collation(string name)
    {
        if (Regex.IsMatch(name, "^(BINARY|NOCASE|RTRIM)$", I)) return name;
        return Regex.IsMatch(name, "_CS(_|$)|_BIN", I) ? "BINARY" : "NOCASE";
    }

    /// SQL Server column types for SQLite: (max) dropped, text types compare case-insensitively as SQL Server's default collation does.
    public static string Types(string def)
    {
        def = Regex.Replace(def, @"\(\s*max\s*\)", "", I);
        return Regex.Replace(def, @"\b(n?varchar|n?char|n?text|sysname|uniqueidentifier)\b(\s*\(\s*\d+\s*\))?(?!\s+COLLATE)", "$0 COLLATE NOCASE", I);
    }

    /// IDENTITY becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT; any other primary key of that table becomes UNIQUE.
    static string CreateTable(string s)
    {
        s = Types(s);
        var m = Regex.Match(s, @"(""[^""]+""|\w+)\s+(?:\w+\s+)?IDENTITY\b(\s*\(\s*\d+\s*,\s*\d+\s*\))?(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", I);
        if (!m.Success) return s;
        string id = m.Groups[1].Value.Trim('"');
        // The IDENTITY seed and increment are dropped, so numbering starts at 1 and steps by 1,
        // unlike SQL Server, which honours them.
        s = s.Substring(0, m.Index) + m.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT" + s.Substring(m.Index + m.Length);
        s = Regex.Replace(s, @"(,\s*)?(CONSTRAINT\s+\S+\s+)?PRIMARY\s+KEY\s*(CLUSTERED\s*|NONCLUSTERED\s*)?\(([^)]*)\)", k =>
            k.Groups[4].Value.Trim().Trim('"').Equals(id, StringComparison.OrdinalIgnoreCase) ? "" : k.Groups[1].Value + "UNIQUE (" + k.Groups[4].Value + ")", I);
        return Regex.Replace(s, @"\bPRIMARY\s+KEY\b(?!\s*(AUTOINCREMENT|\())", "UNIQUE", I);
    }

    /// Splits "a INT ..., b INT ..." at the commas of paren depth 0.
    public static List<string> TopLevelCommas(string s)
    {
        var parts = new List<string>(); int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
            else if (s[i] == ',' && depth == 0) { parts.Add(s.Substring(start, i - start).Trim()); start = i + 1; }
        }
        parts.Add(s.Substring(start).Trim());
        return parts.Where(p => p.Length > 0).ToList();
    }
}
