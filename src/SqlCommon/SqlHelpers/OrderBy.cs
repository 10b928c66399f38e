/*
 * Renders an ORDER BY clause for one column key in ascending or descending order. Any other
 * OrderByType value yields an empty string, so no clause is emitted.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  public class OrderBy
  {
    private OrderByType _type;
    private TableColumnKey _tableColumnKey;

    public OrderBy(TableColumnKey tableColumnKey, OrderByType type)
    {
      _type = type;
      _tableColumnKey = tableColumnKey;
    }

    public override string ToString()
    {
      // The key's whole string form is formatted as a single identifier.
      var identifier = SqlHelper.FormatIdentifier(_tableColumnKey.ToString());
      switch (_type)
      {
        case OrderByType.Ascending:
          return ($"ORDER BY {identifier} ASC");

        case OrderByType.Descending:
          return ($"ORDER BY {identifier} DESC");

        default:
          return string.Empty;
      }

    }
  }
}
