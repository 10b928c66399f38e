/*
 * Filters on, and reads, one language out of a multi-language string column, entirely in SQL. Each
 * stored string is read as a series of entries, each made of a language prefix, an @ and the text,
 * separated by semicolons. ExtractLanguageExpression builds the expression that cuts out the text
 * for the builder's language. That same expression serves as the filter column and as the single
 * category-tree column, which is read back under an alias from GetAlias.
 */
using System.Collections.Generic;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.MultiLanguage;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    internal class MultistringQueryBuilder : SimpleMappingQueryBuilder
    {
        private readonly Language _lang;
        /// <summary>
        /// Key for the extracted text column; GetAlias expands it into a column name that is unique
        /// per source column and property.
        /// </summary>
        private const string LanguageString = "TrimmedString";
        public MultistringQueryBuilder(TableColumnKey source, FLEX_PROPERTY flexProperty, Language lang) : base(source, flexProperty)
        {
            _lang = lang;
        }

        protected override SqlExpr GetWhereExpression_Internal(Clause clause)
        {
            return ClauseSqlExpresserFactory.ToSqlExpression(clause, ExtractLanguageExpression());
        }

        protected override IEnumerable<SqlExpr> GetCategoryTreeSelectColumns()
        {
            yield return ExtractLanguageExpression().As(GetAlias(LanguageString) );
        }

        protected override Property CategoryTreeValue_Internal(PropDef propDef, SqlData row)
        {
            // Reads the extracted text back under the alias it was selected as; a null value
            // becomes an empty string.
            var prop = new Property(propDef)
                {
                    ValueHolder =
                        {
                            StrVal = (string)row[null, GetAlias(LanguageString)] ?? string.Empty
                        }
                };

            return prop;
        }

        protected SqlExpr ExtractLanguageExpression()
        {
            return ExtractLanguageExpression(_source, _lang);
        }
        
        private static SqlExpr ExtractLanguageExpression(SqlExpr expr, Language lang)
        {
            string lngPrefix;
            // A language that is not in the prefix table falls back to a fixed prefix, so the
            // expression is still built.
            if (!MultiLangString.LangPrefixDict.TryGetByFirst(lang, out lngPrefix))
            {
                //non exact prefix in database?
                lngPrefix = "??-??";
            }
            lngPrefix += "@";

            //   "" + ptcValue 
            var fullString = SqlFunction.Coalesce(expr, SqlExpr.Value(string.Empty));

            //   PATINDEX("%" + lngPrefix + "%", PTC)  + LEN(lngPrefix)
            var indexWirhOffsetExpr =
                SqlExpr.Add(SqlFunction.PaternIndex(fullString, "%" + lngPrefix + "%"), SqlExpr.Value(lngPrefix.Length));

            // The text starts right after the prefix and its @. If the prefix is absent, PATINDEX
            // returns 0, so the start position is just the prefix length.
            var remainderExpr = SqlFunction.SubString(fullString ,indexWirhOffsetExpr);
            var strRemainderDelimiterIndexExpr = SqlFunction.CharIndex(remainderExpr, ';');

            // CHARINDEX returns 0 when no ';' follows, in which case the whole remainder is taken;
            // otherwise the count is the position minus one, so the ';' itself is cut off.
            var countExpr = new Case(strRemainderDelimiterIndexExpr)
                .When(SqlExpr.Value(0), SqlFunction.CharIndex(SqlExpr.Add(remainderExpr, SqlExpr.Value(";")), ';'))
                .Else(strRemainderDelimiterIndexExpr);
            var count = SqlExpr.Substract(countExpr , SqlExpr.Value(1));

            // Example with prefix ab: for cd@One;ab@Two, ab@ has length 3 and PATINDEX returns 8,
            // so the text starts at 11. The remainder Two has no semicolon, so the count is
            // CHARINDEX of Two; minus one, which is 3, and the result is Two.
            return SqlFunction.SubString(fullString, indexWirhOffsetExpr, count);
        }
    }
}
