/*
 * Runs a part query against the SQL library once and caches the matching parts, so that category
 * lists and per-category part lists are served from memory. BeginQuery stores the filter and
 * ReloadQuery reruns it. GetCategories and QueryParts only read the cached array, so one of those
 * two must be called first. GetParts gets a Select filled by the expression decomposer, reads GUID
 * and version rows inside a transaction, loads each part through the provider and applies the
 * returned expression to the loaded parts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Exceptions;
using QUADATO.Harness.Common.Profiling;
using QUADATO.Harness.Core.Commands;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Events;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SQL.QueryBuilders;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.Core.Library.Logic;

namespace QUADATO.Harness.StdProviders.SQL
{
    internal class SqlQueryNew : ILibraryQuery
    {
        private readonly ExpressionDecomposer _expressionDecomposer;
        /// <summary>
        /// Parts from the last run of _queryFilter; stays null until BeginQuery or ReloadQuery has
        /// run.
        /// </summary>
        private GenericPart[] _foundParts;
        private readonly SqlServerLibraryProvider _db;
        /// <summary>
        /// Kept so that ReloadQuery can run the same filter again against the current database
        /// state.
        /// </summary>
        private PartQueryExpression _queryFilter;

        public SqlQueryNew(SqlServerLibraryProvider db) 
        {
            _expressionDecomposer = new ExpressionDecomposer(Singleton<SqlServerQueryBuilderProvider>.Instance);
            _db = db;
        }

        private Hpd Hpd {get { return TableList.HpdSql; }}

        public void BeginQuery(PartQueryExpression query)
        {
            _queryFilter = query;
            ReloadQuery();
        }

        public void ReloadQuery()
        {
            _foundParts = GetParts(_queryFilter).ToArray();
        }

        public IEnumerable<Category> GetCategories()
        {
            // Distinct compares the category objects the parts hold, so parts that share a
            // category yield a single entry.
            var categories = _foundParts.Select(gp => gp.Category).Distinct().ToList();
            var rootCat = categories.FirstOrDefault(c => c.Type == CategoryType.Root);
            if (rootCat != null)
            {
                // Overwrites the Path of the shared root Category object with the path of a fresh
                // root, which also changes it for every part that holds that object.
                rootCat.Path = new CategoryDynamic(CategoryType.Root).Path;
            }

            return categories;
        }

        public IEnumerable<GenericPart> QueryParts(Category cat)
        {
            if(cat == null)
            {
                // A null category means no category filter, so every cached part is returned.
                return _foundParts;
            }
            if (cat.Type == CategoryType.Root)
            {
                // Root is matched by type, so any root-typed category instance counts. Parts with
                // a null category fail the ?. comparison and are left out.
                return _foundParts.Where(gp => gp.Category?.Type == CategoryType.Root);
            }
            // Uses ==, which compares references unless Category overloads the operator.
            return _foundParts.Where(gp => gp.Category == cat);
        }

        private IEnumerable<GenericPart> GetParts(PartQueryExpression expression)
        {
            RedPillMod.Assert(expression.IsValid(), "dev.alpha", "Part Query Expresion seems to be invalid !", true, false, false);
            // The category-filtered expression replaces the caller's expression before it is
            // split.
            expression = expression.WithFilteredCategories();

            var sqlQuery = new Select { From = Hpd.Part.TableName };
            // SplitExpression fills sqlQuery through the ref argument. The expression it returns
            // is applied later in memory by FilterParts.
            var expr = _expressionDecomposer.SplitExpression(
                expression,
                QueryType.Part,
                ref sqlQuery);

            if (expr == null)
            {
                RedPillMod.ShowMessage("dev.beta", "SQL Query is null! Unexpected state.");
                // A null split result shows a message and yields an empty list rather than
                // throwing.
                return new List<GenericPart>(0);
            }

            List<SqlData> materialIdsSql;
            using (var t = _db.BeginTransaction())
            {
                materialIdsSql = sqlQuery.GetRows(t);
                t.Commit();
            }

            // Each row's Guid string and Version int form a GUIDVer. Each part is then loaded by
            // its own GetPart call, which means one provider call per row, before the in-memory
            // filter runs.
            return
                materialIdsSql.Select(row => new GUIDVer((string)row[Hpd.Part.Guid], (int)row[Hpd.Part.Version]))
                    .Select(gv => _db.GetPart(gv))
                    .ToList()
                    .FilterParts(expr);
        }
    }
}
