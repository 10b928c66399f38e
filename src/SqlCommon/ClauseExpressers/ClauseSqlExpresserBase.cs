/*
 * Turns a filter clause into a SQL predicate over a given column expression. The factory looks at
 * the clause's property and picks an expresser: a version expresser for the article-version
 * property, otherwise one per data type. Each expresser's Express reads the clause's comparation
 * and value holder, asks its subclass for a comparison function, and applies that function to the
 * column. Shared static helpers map each comparation to a builder for strings, doubles, integers
 * or versions, using tolerance bands around the condition value. An unsupported comparation gives
 * null, and that null comes back out as the resulting expression.
 */
using System;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers
{
    internal static class ClauseSqlExpresserFactory
    {
        /// <summary>
        /// Converts the column key to SqlExpr through its conversion and hands it to the overload
        /// below.
        /// </summary>
        public static SqlExpr ToSqlExpression(this Clause clause, TableColumnKey column)
        {
            return ToSqlExpression(clause, (SqlExpr)column);
        }

        public static SqlExpr ToSqlExpression(this Clause clause, SqlExpr columnExpr)
        {
            if (clause == null) return null;

            // A missing expresser and a null result from Express both come back as null, so
            // callers must handle the case of no predicate.
            return GetExpresser(clause)?.Express(columnExpr);
        }

        public static ClauseSqlExpresserBase GetExpresser(this Clause clause)
        {
            if (clause != null && clause.Property != null)
            {
                // This check runs before the data type switch because the version property is
                // matched by identity and needs revision-range matching instead of the plain
                // per-type rules.
                if (clause.Property.PropDef == FLEX_PROPERTY.ARTICLE_VERSION)
                    return new ClauseSqlExpresserVersion(clause);

                var dataTpye = clause.Property.PropDef.DataType;
                if (dataTpye == typeof (double))
                {
                    // use absolute epsilon for temperatures
                    var absEpsilon = clause.Property.PropDef.Unit_Class.HasFlag(UNIT_CLASS.UC_TEMPERATURE)
                        ? 0 
                        : clause.Property.GetEpsilon();

                    // Temperature properties get zero tolerance, so their comparisons are exact;
                    // other doubles use the epsilon that the property supplies.
                    return new ClauseSqlExpresserDouble(clause, absEpsilon);
                }
                else if (dataTpye == typeof(string)) 
                    return new ClauseSqlExpresserString(clause);
                else if (dataTpye == typeof(DateTime)) 
                    return new ClauseSqlExpresserDate(clause, TimeSpan.TicksPerSecond);
                else if (dataTpye == typeof(FlexColor)) 
                    return new ClauseSqlExpresserFlexColor(clause);
                else if (dataTpye == typeof(bool)) 
                    return new ClauseSqlExpresserBool(clause);
            }

            // Reached for a null clause or property and for any data type not listed above, such
            // as int; the null result then makes ToSqlExpression return null.
            RedPillMod.FailByPET("Clause expresser not found !");
            return null;
        }
    }

    internal abstract class ClauseSqlExpresserBase
    {
        readonly Clause _clause;

        protected abstract Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition);

        protected ClauseSqlExpresserBase(Clause clause)
        {
            _clause = clause;
        }

        public SqlExpr Express(SqlExpr columnExpression)
        {
            // Without a value holder there is nothing to compare against, so no predicate is
            // built.
            if (_clause == null || _clause.Property == null || _clause.Property.ValueHolder == null) return null;

            var compare = this.GetComparingExpression(_clause.Comparation, _clause.Property.ValueHolder);
            return compare != null ? compare(columnExpression) : null;
        }

        protected static Func<SqlExpr, string, SqlExpr> ExpressComparationForString(Comparation comp)
        {
            // LIKE and LIKE_CASE_SENS both build an equality test and differ only in the true
            // flag; LIKE_PATTERN wraps the value as %value% for a substring match; any other
            // comparation yields null.
            switch (comp)
            {
                case Comparation.LIKE:
                    return (a, b) => SqlExpr.EqualsCaseSensitive(a, b);
                case Comparation.NOT_LIKE:
                    return SqlExpr.NotEquals;
                case Comparation.LIKE_PATTERN:
                    return (a, b) => SqlExpr.Like(a, "%{0}%".FormatMe(b));
                case Comparation.LIKE_CASE_SENS:
                    return (a, b) => SqlExpr.EqualsCaseSensitive(a, b, true);
                default:
                    return null;
            }
        }

        protected static Func<SqlExpr, double, SqlExpr> ExpressComparationForDouble(Comparation comp, double epsilon)
        {
            // A negative tolerance counts as zero, which turns LIKE and NOT_LIKE into exact
            // equality and inequality tests.
            if (epsilon < 0) epsilon = 0;

            switch (comp)
            {
                case Comparation.LIKE:
                case Comparation.LIKE_PATTERN:
                case Comparation.LIKE_CASE_SENS:
                    // With epsilon 0.5 and value 10, LIKE becomes column >= 9.5 AND column <=
                    // 10.5, and NOT_LIKE is its complement, column < 9.5 OR column > 10.5.
                    if (epsilon > 0) return (a, b) => SqlExpr.GreaterOrEqual(a, new SqlExprValue(b - epsilon)) & SqlExpr.LesserOrEqual(a, new SqlExprValue(b + epsilon));
                    else return (a, b) => SqlExpr.Equals(a, new SqlExprValue(b));
                case Comparation.NOT_LIKE:
                    if (epsilon > 0) return (a, b) => SqlExpr.Lesser(a, new SqlExprValue(b - epsilon)) | SqlExpr.Greater(a, new SqlExprValue(b + epsilon));
                    else return (a, b) => SqlExpr.NotEquals(a, new SqlExprValue(b));
                // Strict comparisons shrink the range by epsilon and inclusive ones widen it. With
                // epsilon 0.5 and value 10, LESS needs column < 9.5, while LESS_EQUAL accepts
                // values up to 10.5.
                case Comparation.LESS: case Comparation.LESS_THAN:
                    return (a, b) => SqlExpr.Lesser(a, new SqlExprValue(b - epsilon));
                case Comparation.LESS_EQUAL: case Comparation.LESS_EQUAL_THAN:
                    return (a, b) => SqlExpr.LesserOrEqual(a, new SqlExprValue(b + epsilon));
                case Comparation.GREATER: case Comparation.GREATER_THAN:
                    return (a, b) => SqlExpr.Greater(a, new SqlExprValue(b + epsilon));
                case Comparation.GREATER_EQUAL: case Comparation.GREATER_EQUAL_THAN:
                    return (a, b) => SqlExpr.GreaterOrEqual(a, new SqlExprValue(b - epsilon));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the same band logic as the double builder, applied to long values; the epsilon is
        /// used as given.
        /// </summary>
        protected static Func<SqlExpr, long, SqlExpr> ExpressComparationForInteger(Comparation comp, long epsilon)
        {
            switch (comp)
            {
                case Comparation.LIKE:
                case Comparation.LIKE_PATTERN:
                case Comparation.LIKE_CASE_SENS:
                    if (epsilon > 0) return (a, b) => SqlExpr.GreaterOrEqual(a, new SqlExprValue(b - epsilon)) & SqlExpr.LesserOrEqual(a, new SqlExprValue(b + epsilon));
                    else return (a, b) => SqlExpr.Equals(a, new SqlExprValue(b));
                case Comparation.NOT_LIKE:
                    if (epsilon > 0) return (a, b) => SqlExpr.Lesser(a, new SqlExprValue(b - epsilon)) | SqlExpr.Greater(a, new SqlExprValue(b + epsilon));
                    else return (a, b) => SqlExpr.NotEquals(a, new SqlExprValue(b));
                case Comparation.LESS: case Comparation.LESS_THAN:
                    return (a, b) => SqlExpr.Lesser(a, new SqlExprValue(b - epsilon));
                case Comparation.LESS_EQUAL: case Comparation.LESS_EQUAL_THAN:
                    return (a, b) => SqlExpr.LesserOrEqual(a, new SqlExprValue(b + epsilon));
                case Comparation.GREATER: case Comparation.GREATER_THAN:
                    return (a, b) => SqlExpr.Greater(a, new SqlExprValue(b + epsilon));
                case Comparation.GREATER_EQUAL: case Comparation.GREATER_EQUAL_THAN:
                    return (a, b) => SqlExpr.GreaterOrEqual(a, new SqlExprValue(b - epsilon));
                default:
                    return null;
            }
        }

        /// <summary>
        /// A version matches when it lies in the half-open range from b up to but not including b +
        /// revisionOffset, so every raw value inside that revision counts as equal. All other
        /// comparations fall back to exact integer comparison.
        /// </summary>
        protected static Func<SqlExpr, long, SqlExpr> ExpressComparationForVersion(Comparation comp, int revisionOffset)
        {
            switch (comp)
            {
                case Comparation.LIKE:
                case Comparation.LIKE_PATTERN:
                case Comparation.LIKE_CASE_SENS:
                    return (a, b) => SqlExpr.GreaterOrEqual(a, new SqlExprValue(b)) & SqlExpr.Lesser(a, new SqlExprValue(b + revisionOffset));
                case Comparation.NOT_LIKE:
                    return (a, b) => SqlExpr.Lesser(a, new SqlExprValue(b)) | SqlExpr.GreaterOrEqual(a, new SqlExprValue(b + revisionOffset));
                default:
                    return ExpressComparationForInteger(comp, 0);
            }
        }
    }

    internal class ClauseSqlExpresserVersion : ClauseSqlExpresserBase
    {
        public ClauseSqlExpresserVersion(Clause clause) : base(clause)
        {
        }

        protected override Func<SqlExpr, SqlExpr> GetComparingExpression(Comparation comp, ValueHolder condition)
        {
            var num = condition.NumVal;

            // When the numeric value is zero but a string is present, the string is parsed and
            // scaled. For example, "2.5" parses to 2.5 and becomes 250000000.
            if (num.IsCloseToZero(double.Epsilon) && !condition.StrVal.IsNullOrWhiteSpace())
                if (QUADATO.Harness.Core.Utils.Utils.TryParseDouble(condition.StrVal, out num)) // converting condition in major.minor.revision to raw_version format
                    num *= 100.0 * 100.0 * 10000.0;

            // Fires when neither the numeric value nor the parsed string gave a positive version.
            RedPillMod.Assert(num > 0, "alex.sample", "ClauseSqlExpresserVersion: Version seems incorrect!");

            // The truncated raw version is widened to its revision range. The range width becomes
            // the offset, and min is the lower bound that is captured in the returned function.
            var (min, max) = ((int)num).GetFullRevisionRange();
            var fce = ExpressComparationForVersion(comp, (int)(max - min));
            return fce != null ? ((SqlExpr table) => fce(table, min)) : (Func<SqlExpr, SqlExpr>) null;
        }
    }
}
