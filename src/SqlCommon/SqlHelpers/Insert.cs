/*
 * Builds a single-row SQL INSERT from a table name and a SqlData sequence of column-key and value
 * pairs. It lists the formatted column identifiers, then appends the values rendered by
 * SqlHelper.Values. The text is cached after the first ToString call.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  //---------------------------------------------------------------------------------------------------
  public class Insert : SqlStatement
  {
    private readonly string _tableName;
    private readonly SqlData _data;
    private string _queryCache;

    public SqlData Data
    {
      get { return _data; }
    }

    //---------------------------------------------------------------------------------------------------
    public Insert(string tableName, SqlData data)
    {
      _tableName = tableName;
      _data = data;
    }

    //---------------------------------------------------------------------------------------------------
    public override string ToString()
    {
      if (_queryCache == null)
      {
        var result = new StringBuilder();
        result.Append("INSERT INTO ");
        result.Append(SqlHelper.FormatIdentifier(_tableName));
        result.Append(" (");
        foreach (var item in Data)
        {
          result.Append(SqlHelper.FormatIdentifier(item.Item1.Column));
          result.Append(',');
        }

        // Removes the comma appended after the last column.
        result.Remove(result.Length - 1, 1);
        result.Append(")");
        // Values are taken by enumerating Data again in the same order, so each value lines up
        // with its column.
        result.Append(SqlHelper.Values(Data.Select(item => item.Item2)));
        _queryCache = result.ToString();
      }

      return _queryCache;
    }
  }
}
