/*
 * Base for statements that render their SQL through ToString and run it as a non-query.
 */
using System.Data;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
	public abstract class SqlStatement
	{
		public virtual int Execute(IDbTransaction transaction)
		{
			string query = ToString();
			return SqlHelper.ExecuteNonQuery(transaction, query);
		}

		public string ToStringQuery()
		{
			return ToString();
		}
	}
}
