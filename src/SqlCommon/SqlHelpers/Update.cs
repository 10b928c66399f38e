/*
 * Renders an UPDATE over a table from column-value pairs, with optional TOP and WHERE, and caches
 * the text on first use.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
	public class Update : SqlStatement
	{
		private readonly string _tableName;

		private readonly SqlData _data;

		private string _queryCache;

		public int Top { get; set; }

		public SqlExpr Where { get; set; }

		public SqlData Data => _data;

		public Update(string tableName, SqlData data)
		{
			_tableName = tableName;
			_data = data;
		}

		public override string ToString()
		{
			// Once built, the text ignores later changes to Top, Where or the data. Example:
			// dbo.Items with Top 5 and Name = "x" gives UPDATE TOP (5) [dbo].[Items] SET
			// [Name]=N'x'.
			if (_queryCache == null)
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("UPDATE ");
				if (Top > 0)
				{
					stringBuilder.AppendFormat("TOP ({0}) ", Top);
				}
				stringBuilder.Append(SqlHelper.FormatIdentifier(_tableName));
				stringBuilder.Append(" SET ");
				foreach (var data in Data)
				{
					TableColumnKey item = data.Item1;
					object item2 = data.Item2;
					// Only the key's column name is written, without a table prefix.
					stringBuilder.Append(SqlHelper.FormatIdentifier(item.Column));
					stringBuilder.Append('=');
					stringBuilder.Append(SqlHelper.FormatValueExpr(item2));
					stringBuilder.Append(',');
				}
				stringBuilder.Remove(stringBuilder.Length - 1, 1);
				if ((object)Where != null)
				{
					stringBuilder.Append(" WHERE ");
					stringBuilder.Append(Where.ToStringBuilder());
				}
				_queryCache = stringBuilder.ToString();
			}
			return _queryCache;
		}
	}
}
