using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping;

namespace QUADATO.Harness.StdProviders.SqlCommon.Queries
{
    public abstract class GeneralPropertyQueryBuilderBase : QueryBuilderBase
    {
        /// <summary>
        /// Properties listed here cannot be filtered in the database, so a clause on any of them
        /// yields no filter. ARTICLE_VERSION is also listed, which means the version expresser
        /// below is never reached through GetWhereExpression.
        /// </summary>
        static IEnumerable<FLEX_PROPERTY> NotImplementedProps
        {
            get
            {
                yield return FLEX_PROPERTY.MANUFACTURER;                   //not linked to QUADATO, exist as tMADE_BY - not supported by ODBC provider yet
                yield return FLEX_PROPERTY.MANUFACTURER_CAGECODE;          //not linked to QUADATO, should be controled on module level
                yield return FLEX_PROPERTY.MANUFACTURER_ORDER_NUMBER;      //not linked to QUADATO, should be controled on module level
                yield return FLEX_PROPERTY.ARTICLE_VERSION;
                yield return FLEX_PROPERTY.ARTICLE_STATUS;                 //not linked to QUADATO, calculated value different than in database
                yield return FLEX_PROPERTY.ARTICLE_SUPPLIER;               //not linked to QUADATO, calculated value different than in database
                yield return FLEX_PROPERTY.ARTICLE_EDITION;                //not linked to QUADATO, calculated value different than in database
                yield return FLEX_PROPERTY.ARTICLE_OBSOLETE_ALTERNATIVE;   //not linked to QUADATO, calculated value different than in database
                yield return FLEX_PROPERTY.ARTICLE_ORDERING_UNIT;          //not linked to QUADATO, too complex logic - impossible to calculate in database
                yield return FLEX_PROPERTY.ARTICLE_ORDERING_UNIT_QUANTITY; //not linked to QUADATO, too complex logic - impossible to calculate in database
            }
        }

        /// <inheritdoc />
        public override bool IsPropdefImplemented(PropDef propDef)
        {
            // Implemented only when the property matches none of the entries in
            // NotImplementedProps; the sequence is re-enumerated on every call.
            return NotImplementedProps.All(fp => propDef != fp);
        }


        /// <inheritdoc />
        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            whereExpr = null;
            joinExpr = null;

            // Accessory list queries never get a filter from this builder, whatever the property.
            if (type == QueryType.AccessoryList) return false; //accessories filters not implemented AT ALL

            if (!IsPropdefImplemented(clause.Property.PropDef))
                return false;

            // The join is fetched before the expression so the property column it refers to can be
            // reached.
            joinExpr = GetWhereJoin(clause.Property.PropDef);
            whereExpr = GetPropertyExpression(clause.Property.PropDef);
            return GetClauseExpression(clause, ref whereExpr);
        }

        protected abstract Join GetWhereJoin(PropDef propdef);

        /// <summary>
        /// Chooses the value column by data type: strings compare against StrVal, while bool,
        /// colour, date and double all compare against NumVal1. An unknown type raises a failure
        /// and returns false.
        /// </summary>
        protected virtual bool GetClauseExpression(Clause clause, ref SqlExpr whereExpr)
        {
            var dataType = clause.Property.PropDef.DataType;

            // The comparison is combined with AND onto the property expression, so the row must
            // match both the property and the value.
            if (dataType == typeof(string)) { whereExpr = whereExpr & this.GetWhereExpressionStrval(clause); return true; }
            if (dataType == typeof(bool)) { whereExpr = whereExpr & this.GetWhereExpressionNumval(clause); return true; }
            if (dataType == typeof(QUADATO.Harness.MathLib.Styling.FlexColor)) { whereExpr = whereExpr & this.GetWhereExpressionNumval(clause); return true; }
            if (dataType == typeof(System.DateTime)) { whereExpr = whereExpr & this.GetWhereExpressionNumval(clause); return true; }
            if (dataType == typeof(double)) { whereExpr = whereExpr & this.GetWhereExpressionNumval(clause); return true; }

            RedPillMod.FailByPET("QueryBuilder - not implemented Data Type {0}".FormatMe(dataType.ToStringEx()));
            return false;
        }

        protected virtual SqlExpr GetPropertyExpression(PropDef propDef)
        {
            // ReSharper disable once InconsistentNaming
            return propDef.ToSqlExpression(Hpd);
        }

        #region Clause Expresser 

        /// <summary>
        /// Compares the clause against the property value's text column.
        /// </summary>
        protected virtual SqlExpr GetWhereExpressionStrval(Clause clause)
        {
            return clause.ToSqlExpression(Hpd.Propval.StrVal);
        }

        /// <summary>
        /// Compares the clause against the first numeric value column, which stores numbers, flags,
        /// colours and dates alike.
        /// </summary>
        protected virtual SqlExpr GetWhereExpressionNumval(Clause clause)
        {
            return clause.ToSqlExpression(Hpd.Propval.NumVal1);
        }

        #endregion
    }
}
