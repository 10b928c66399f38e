/*
 * Builds a SQL DELETE statement for one table, with an optional TOP row limit and WHERE filter.
 * The text is generated on the first ToString call and cached.
 */
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{

  //---------------------------------------------------------------------------------------------------
  public class Delete : SqlStatement
  {
    private readonly string _tableName;
    /// <summary>
    /// Filled on the first ToString call; changes to Top or Where made after that call do not reach
    /// later results.
    /// </summary>
    private string _queryCache;
    public int Top { get; set; }
    public SqlExpr Where { get; set; }

    public Delete(string tableName)
    {
      _tableName = tableName;
    }

    //---------------------------------------------------------------------------------------------------
    public override string ToString()
    {
      if (_queryCache == null)
      {
        var result = new StringBuilder();
        result.Append("DELETE ");
        // A Top of zero or less leaves the TOP clause out. Top = 5 gives "DELETE TOP (5)  FROM
        // ...", with an extra space that SQL ignores.
        if (Top > 0)
          result.AppendFormat("TOP ({0}) ", Top);
        result.Append(" FROM ");
        result.Append(SqlHelper.FormatIdentifier(_tableName));
        // The object cast gives a reference null test instead of SqlExpr's overloaded operator.
        if ((object)Where != null)
        {
          result.Append(" WHERE ");
          result.Append(Where.ToStringBuilder());
        }

        _queryCache = result.ToString();
      }

      return _queryCache;
    }
  }
}
