/*
 * Splits a part query expression into the SQL that builders can produce and the terms that must
 * stay as a filter. Each term goes through SplitTerm, which asks the injected provider for a
 * builder per clause and gathers WHERE pieces and joins into a scratch Select. Fully converted
 * terms are merged into the caller's Select, and the rest are returned in a new expression. A null
 * result means the split was abandoned.
 */
using System;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.Queries
{
    internal class ExpressionDecomposer
    {
        #region Private Fields

        private readonly IQueryBuilderProvider _prov;

        #endregion // Private Fields


        #region Public Type Control Structure

        public ExpressionDecomposer(IQueryBuilderProvider qbProvider)
        {
            _prov = qbProvider;
        }

        #endregion // Public Type Control Structure

        #region Public Methods

        /// <summary>
        /// Returns the leftover expression with the input's operator, or null when a term cannot be
        /// split. Example: for (A and B) or (C), where only C is not convertible, sel gets A&amp;B
        /// OR-ed into its Where, and the result holds term C.
        /// </summary>
        public Expression SplitExpression(PartQueryExpression expression, QueryType type, ref Select sel)
        {
            Expression restExpr = new Expression((expression as Expression).Operator);

            foreach (Term filterTerm in (expression as Expression))
            {
                // A fresh Select per term keeps the SQL of a partly converted term out of sel.
                Select tmpSel = new Select();

                Term restTerm = SplitTerm(filterTerm, type, ref tmpSel);
                if (restTerm is null)
                {
                    // some problem occurs - simply return whole filter string as it is
                    return null;
                }

                else if ( restTerm.Count == 0 )
                {
                    if (restExpr.Operator == Operator.And)
                        sel.Where &= tmpSel.Where;
                    else
                        sel.Where |= tmpSel.Where;
                    sel.Join += tmpSel.Join;
                }

                else
                {
                    // The original term is kept whole, not restTerm, so every clause of it stays
                    // in the leftover, and the SQL built in tmpSel is discarded.
                    restExpr.Add(filterTerm);
                }
            }

            return restExpr;
        }

        #endregion // Public Methods

        #region Private Methods

        private Term SplitTerm(Term filterTerm, QueryType type, ref Select sel)
        {
            const Core.LibEntities.CategoryType categoryTypeUnknown = Core.LibEntities.CategoryType.UnidentifiedPartCategory;

            Term restTerm = new Term(filterTerm.Operator);

            foreach (var clause in filterTerm.Iterator)
            {
                QueryBuilderBase queryBuilder = null;

                // For accessory lists the builder is first requested with the unidentified
                // category type, then with the default request if none comes back.
                if (type == QueryType.AccessoryList)
                {
                    queryBuilder = _prov.GetQueryBuilder(clause.Property.PropDef, categoryTypeUnknown);
                }

                if (queryBuilder == null)
                {
                    queryBuilder = _prov.GetQueryBuilder(clause.Property.PropDef);
                }

                if (queryBuilder != null && queryBuilder.GetWhereExpression(clause, type, out SqlExpr clauseExpr, out Join joinExpr))
                {
                    if (filterTerm.Operator == Operator.And)
                        sel.Where &= clauseExpr;
                    else
                        sel.Where |= clauseExpr;

                    sel.Join += joinExpr;
                }
                else
                {
                    // QueryBuilder is handling some situation according to QueryType
                    if (type == QueryType.AccessoryList)
                    {
                        // In accessory-list queries, any clause that is not converted aborts the
                        // whole split.
                        return null;
                    }

                    // clauses holding the unidentified category value are left out
                    if ((int)clause.Property.ValueHolder.NumVal != (int)categoryTypeUnknown)
                    {
                        // Clauses whose numeric value equals the unidentified category are
                        // dropped, not kept, so a term that is otherwise converted still counts as
                        // fully converted.
                        restTerm.Add(clause);
                    }
                }
            }

            return restTerm;
        }

        #endregion // Private Methods
    }
}
