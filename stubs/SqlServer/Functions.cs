// Stand-in for Microsoft SQL Server: its built-in functions that SQLite lacks (LEN, CHARINDEX, PATINDEX, HAS_PERMS_BY_NAME, QUOTENAME, catalog helpers).
using System;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

static class Functions
{
    public static void Register()
    {
        foreach (var t in new[] { typeof(Len), typeof(CharIndex), typeof(PatIndex), typeof(HasPerms), typeof(QuoteName), typeof(ColLen), typeof(PkName) })
            SqliteFunction.RegisterFunction(t);
    }

    static string S(object o) => o == null || o is DBNull ? null : Convert.ToString(o);

    /// A LIKE pattern (%, _, [..]) as a regex.
    public static string LikeToRegex(string p)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < p.Length; i++)
        {
            char ch = p[i];
            if (ch == '%') sb.Append(".*?");
            else if (ch == '_') sb.Append('.');
            else if (ch == '[' && p.IndexOf(']', i) > i) { int j = p.IndexOf(']', i); sb.Append('[').Append(p.Substring(i + 1, j - i - 1).Replace("\\", "\\\\")).Append(']'); i = j; }
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        return sb.ToString();
    }

    [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
    class Len : SqliteFunction { public override object Invoke(object[] a) => S(a[0]) == null ? (object)DBNull.Value : (long)S(a[0]).TrimEnd(' ').Length; }

    [SqliteFunction(Name = "CHARINDEX", Arguments = -1, FuncType = FunctionType.Scalar)]
    class CharIndex : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            string f = S(a[0]), s = S(a[1]);
            if (f == null || s == null) return DBNull.Value;
            int start = a.Length > 2 ? Math.Max(1, Convert.ToInt32(a[2])) - 1 : 0;
            return start > s.Length ? 0L : (long)(s.IndexOf(f, start, StringComparison.OrdinalIgnoreCase) + 1);
        }
    }

    [SqliteFunction(Name = "PATINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
    class PatIndex : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            string p = S(a[0]), s = S(a[1]);
            if (p == null || s == null) return DBNull.Value;
            bool lead = p.StartsWith("%"), trail = p.EndsWith("%") && p.Length > 1;
            string core = p.Substring(lead ? 1 : 0, p.Length - (lead ? 1 : 0) - (trail ? 1 : 0));
            var m = Regex.Match(s, (lead ? "" : "^") + LikeToRegex(core) + (trail ? "" : "$"), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? m.Index + 1L : 0L;
        }
    }

    /// Every login here may do everything.
    [SqliteFunction(Name = "HAS_PERMS_BY_NAME", Arguments = -1, FuncType = FunctionType.Scalar)]
    class HasPerms : SqliteFunction { public override object Invoke(object[] a) => 1L; }

    /// <summary>
    /// The second argument is ignored and brackets are always used; SQL Server also takes a quote
    /// character and gives NULL for input longer than 128 characters.
    /// </summary>
    [SqliteFunction(Name = "QUOTENAME", Arguments = -1, FuncType = FunctionType.Scalar)]
    class QuoteName : SqliteFunction { public override object Invoke(object[] a) => S(a[0]) == null ? (object)DBNull.Value : "[" + S(a[0]).Replace("]", "]]") + "]"; }

    /// COL_LENGTH's answer from a declared column type: bytes, -1 for (max).
    [SqliteFunction(Name = "tsql_collen", Arguments = 1, FuncType = FunctionType.Scalar)]
    class ColLen : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            string t = (S(a[0]) ?? "").ToUpperInvariant();
            var m = Regex.Match(t, @"\((\d+)");
            int n = m.Success ? int.Parse(m.Groups[1].Value) : -1;
            if (Regex.IsMatch(t, "^N(VAR)?CHAR")) return n < 0 ? -1L : 2L * n;
            if (Regex.IsMatch(t, "CHAR|BINARY")) return (long)n;
            if (Regex.IsMatch(t, "TEXT|IMAGE")) return 16L;
            return t.Contains("BIGINT") || t.Contains("FLOAT") || t.Contains("DATETIME") ? 8L : t.Contains("SMALLINT") ? 2L : t.Contains("BIT") || t.Contains("TINYINT") ? 1L : t.Contains("UNIQUEIDENTIFIER") ? 16L : 4L;
        }
    }

    /// The name of a table's PRIMARY KEY constraint, from its CREATE TABLE text.
    [SqliteFunction(Name = "tsql_pkname", Arguments = 1, FuncType = FunctionType.Scalar)]
    class PkName : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            var m = Regex.Match(S(a[0]) ?? "", @"CONSTRAINT\s+""?(\w+)""?\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);
            return m.Success ? (object)m.Groups[1].Value : DBNull.Value;
        }
    }
}
