/*
 * Adds no members to SqlData; only its runtime type sets it apart.
 */
namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    public class SqlDataFDUpdate : SqlData
    {
        public SqlDataFDUpdate() : base()
        {
        }
    }
}
