/*
 * Builds SQL function-call expressions. Static factories choose the function name and the
 * arguments, and ToStringBuilder writes them as NAME(arg,...). A TableColumnKey argument is
 * written as a formatted identifier, an SqlExpr argument is written by its own ToStringBuilder,
 * and anything else, strings included, is written through SqlHelper.FormatValue. Calls can nest,
 * as SubString and Trim show. Equality and hashing use the function name and the argument list.
 */
using System.Linq;
using System.Text;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    public class SqlFunction : SqlExpr
    {
        private readonly string _functionName;
        private readonly object[] _args;

        /// <summary>
        /// Private, so the static factories below are the only way to create an instance.
        /// </summary>
        private SqlFunction(string functionName, params object[] args)
        {
            _functionName = functionName;
            _args = args;
        }

        public override StringBuilder ToStringBuilder()
        {
            var sb = new StringBuilder();

            sb.Append(_functionName);
            sb.Append("(");

            // The Default case catches strings, so a string argument is written as a value and not
            // as a column name.
            var typeSwitch = new TypeSwitch()
                .Case<TableColumnKey>(tableColumnKey => sb.Append(SqlHelper.FormatIdentifier(tableColumnKey.ToString())))
                .CaseIs<SqlExpr>(expr => sb.Append(expr.ToStringBuilder()))
                .Default(value => sb.Append(SqlHelper.FormatValue(value)));
            foreach (var arg in _args)
            {
                typeSwitch.Evaluate(arg);
                sb.Append(',');
            }
            // Removes the comma after the last argument.
            sb.Remove(sb.Length - 1, 1);

            sb.Append(")");
            return sb;
        }

        public override bool Equals(SqlExpr other)
        {
            // Two functions are equal when Match accepts the names and Matches accepts the
            // argument arrays.
            return other is SqlFunction sqlFunction &&
                   sqlFunction._functionName.Match(_functionName, true) &&
                   sqlFunction._args.Matches(_args);
        }

        public override int GetHashCode()
        {
            // The args term combines the hashes of the array elements, so it depends on the contents.
            return (base.GetHashCode() * 397 ^ (_functionName != null ? _functionName.GetHashCode() : 0)) * 397 ^
                   (_args != null ? _args.Aggregate(0, (h, a) => h * 397 ^ (a != null ? a.GetHashCode() : 0)) : 0);
        }

        public static SqlFunction Coalesce(params object[] args)
        {
            return new SqlFunction("COALESCE", args);
        }

        public static SqlFunction Count()
        {
            return new SqlFunction("COUNT", "*");
        }

        public static SqlFunction Count(TableColumnKey columnKey, bool distinct = false)
        {
            // The cast to object gives both branches of the conditional a common type. With
            // distinct set, the raw text gives COUNT(DISTINCT column).
            return new SqlFunction("COUNT", distinct ? new SqlExprRaw("DISTINCT " + SqlHelper.FormatIdentifier(columnKey.ToString())) : (object)columnKey);
        }

        public static SqlFunction Sum(TableColumnKey columnKey)
        {
            return new SqlFunction("SUM", columnKey);
        }

        public static SqlFunction Avg(TableColumnKey columnKey)
        {
            return new SqlFunction("AVG", columnKey);
        }

        public static SqlFunction CharIndex(SqlExpr expr, char character)
        {
            // The character to find comes before the expression searched, which matches the
            // argument order of CHARINDEX in SQL Server.
            return new SqlFunction("CHARINDEX", character, expr);
        }

        public static SqlFunction PaternIndex(SqlExpr expr, string pattern)
        {
            // As with CharIndex, the pattern comes before the expression searched.
            return new SqlFunction("PATINDEX", pattern, expr);
        }

        public static SqlFunction SubString(SqlExpr expr, SqlExpr start)
        {
            // Uses LEN(expr) as the length. With LEN 10 and start 3, this asks for up to ten
            // characters from position 3, and SUBSTRING stops at the end of the value.
            return SubString(expr, start, new SqlFunction("LEN", expr));
        }

        public static SqlFunction SubString(SqlExpr expr, SqlExpr start, SqlExpr length)
        {
            return new SqlFunction("SUBSTRING", expr, start, length);
        }

        public static SqlFunction Replace(SqlExpr expr, string pattern, string replacement)
        {
            // The pattern and replacement are written through FormatValue.
            return new SqlFunction("REPLACE", expr, pattern, replacement);
        }
        public static SqlFunction Trim(SqlExpr expr)
        {
            // Produces LTRIM(RTRIM(expr)), which removes spaces from both ends.
            return LTrim(RTrim(expr));
        }

        public static SqlFunction LTrim(SqlExpr expr)
        {
            return new SqlFunction("LTRIM", expr);
        }

        public static SqlFunction RTrim(SqlExpr expr)
        {
            return new SqlFunction("RTRIM", expr);
        }
    }
}
