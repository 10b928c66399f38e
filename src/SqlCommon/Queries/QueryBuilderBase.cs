/*
 * Abstract base for query builders that turn a clause into a SQL where expression, plus a join,
 * for a given query type.
 */
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon.Queries
{
    public abstract class QueryBuilderBase
    {
        protected abstract Hpd Hpd { get; }

        public abstract bool IsPropdefImplemented(PropDef propDef);
        
        public abstract bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr);

        protected bool IsClauseForSystemProp(Clause clause, FLEX_PROPERTY systemProp)
        {
            // Tests, without failing on null, whether the clause targets the given system
            // property.
            return clause != null && clause.Property != null && clause.Property.PropDef == systemProp;
        }
    }
}
