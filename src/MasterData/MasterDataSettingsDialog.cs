using DevComponents.DotNetBar;
using QUADATO.Harness.StdProviders.SQL;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace QUADATO.Harness.StdProviders.MasterData
{
}
