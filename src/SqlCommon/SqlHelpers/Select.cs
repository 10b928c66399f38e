/*
 * Builds a SELECT statement from parts that can be set, turns it into SQL text and runs that text
 * through SqlHelper. Columns may be strings, TableColumnKey values or SqlExpr objects. ToString
 * writes the clauses in a fixed order (SELECT, DISTINCT, TOP, columns, FROM, join, WHERE, ORDER
 * BY) and caches the result. Every property setter clears that cache, so the next ToString builds
 * the text again. Each query method first builds the text and then passes it to SqlHelper together
 * with the caller's transaction.
 */
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Data;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    public class Select : SqlStatement
    {
        private string _tableName;
        /// <summary>
        /// Holds strings, TableColumnKey values or SqlExpr objects and is never empty: both the
        /// default constructor and the Columns setter fall back to a single "*".
        /// </summary>
        private object[] _columns;
        /// <summary>
        /// The last SQL text built by ToString, or null after any setter has changed the statement.
        /// </summary>
        private string _queryCache;
        private SqlExpr _where;
        private int _top;
        private Join _join;
        private bool _distinct;
        private OrderBy _orderBy;

        public Select()
        {
            _columns = new object[] {"*"};
        }

        public Select(params object[] columns)
        {
            // Goes through the setter, so calling with no arguments still gives "*".
            Columns = columns;
        }

        public IEnumerable<object> Columns
        {
            get { return _columns; }
            set
            {
                // Null or empty input becomes "*". Duplicates are removed and the first occurrence
                // is kept, so ("a", "b", "a") is stored as ("a", "b").
                _columns = value.IsNotNullOrEmpty() ? value.Distinct().ToArray() : new object[] {"*"};
                InvalidateCache();
            }
        }

        public IEnumerable<SqlExpr> ColumnsExprs
        {
            get
            {
                // Maps each column by its runtime type: a string becomes an identifier expression,
                // and a TableColumnKey or SqlExpr is passed through.
                return _columns.IsNullOrEmpty() 
                    ? new SqlExprIdentifier("*").Enumerate() 
                    : _columns.Select(new TypeSwitchReturn<SqlExpr>()
                    .Case<string>(columnName => new SqlExprIdentifier(columnName))
                    .Case<TableColumnKey>(tableColumnKey => tableColumnKey)
                    .CaseIs<SqlExpr>(expr => expr)
                    .Evaluate);
            }
        }

        public string From
        {
            get { return _tableName; }
            set
            {
                _tableName = value;
                InvalidateCache();
            }
        }

        public SqlExpr Where
        {
            get { return _where; }
            set
            {
                _where = value;
                InvalidateCache();
            }
        }

        /// <summary>
        /// Zero or a negative value leaves out the TOP clause.
        /// </summary>
        public int Top
        {
            get { return _top; }
            set
            {
                _top = value;
                InvalidateCache();
            }
        }

        public Join Join
        {
            get { return _join; }
            set
            {
                _join = value;
                InvalidateCache();
            }
        }

        public OrderBy OrderBy
        {
            get { return _orderBy; }
            set
            {
                _orderBy = value;
                InvalidateCache();
            }
        }

        public bool Distinct
        {
            get { return _distinct; }
            set
            {
                _distinct = value;
                InvalidateCache();
            }
        }

        public bool GetFirstRecord<T>(out T value, IDbTransaction transaction)
        {
            string queryString = ToString();
            return SqlHelper.GetFirstRecord(out value, transaction, queryString);
        }

        public T? GetFirstRecord<T>(IDbTransaction transaction) where T : struct
        {
            string queryString = ToString();
            return SqlHelper.GetFirstRecord<T>(transaction, queryString);
        }

        public IEnumerable<SqlData> GetRecords(IDbTransaction transaction)
        {
            string queryString = ToString();
            // KeyInfo asks the provider for column and key metadata along with the rows.
            return SqlHelper.GetRecords(transaction, queryString, CommandBehavior.KeyInfo);
        }

        public SqlData GetRow(IDbTransaction transaction)
        {
            string queryString = ToString();
            // Reads the whole result into a list and returns its first row, or null when there are
            // none.
            return SqlHelper.GetRecords(transaction, queryString, CommandBehavior.KeyInfo).ToList().FirstOrDefault();
        }

        public List<SqlData> GetRows(IDbTransaction transaction)
        {
            return GetRecords(transaction).ToList();
        }

        public override string ToString()
        {
            // This check runs before the cache is read, so a missing table name throws even when
            // text is cached.
            if (string.IsNullOrEmpty(_tableName))
                throw new System.NullReferenceException("Table name can't be null or empty.");
            if (_queryCache != null) return _queryCache;
            var sb = new StringBuilder();

            sb.Append("SELECT ");

            if (Distinct) sb.Append("DISTINCT ");
            
            if (Top > 0) sb.AppendFormat("TOP {0} ", Top);

            // A lone "*" is written bare and not passed through FormatIdentifier.
            if (_columns.Length == 1 && _columns[0].ToString().Equals("*"))
                sb.Append('*');
            else
            {
                var typeSwitch = new TypeSwitch()
                    .Case<string>(columnName => sb.Append(SqlHelper.FormatIdentifier(columnName)))
                    .Case<TableColumnKey>(tableColumnKey => sb.Append(SqlHelper.FormatIdentifier(tableColumnKey.ToString())))
                    .CaseIs<SqlExpr>(expr => sb.Append(expr.ToStringBuilder()));
                // Each column is followed by a comma. Because _columns always holds at least one
                // entry, there is always a trailing comma for the next step to remove.
                foreach (var column in _columns)
                {
                    typeSwitch.Evaluate(column);
                    sb.Append(',');
                }
                sb.Remove(sb.Length - 1, 1);
            }

            sb.Append(" FROM ");
            sb.Append(SqlHelper.FormatIdentifier(_tableName));

            if (Join != null)
            {
                sb.Append(' ');
                // StringBuilder.Append(object) writes the join's ToString text.
                sb.Append(Join);
            }

            // The cast to object makes this a reference comparison, so an overloaded == on SqlExpr
            // is not used.
            if ((object)Where != null)
            {
                sb.Append(" WHERE ");
                sb.Append(Where.ToStringBuilder());
            }

            if (OrderBy != null)
            {
                sb.Append(' ');
                sb.Append(OrderBy);
            }

            // Stores the text so that later calls return it until a setter clears it.
            return _queryCache = sb.ToString();
        }

        private void InvalidateCache()
        { 
            // Called by every setter so that a stale query is never returned.
            _queryCache = null;
        }
    }
}
