/*
 * Turns the SQL settings form into a master-data Connection. With database Parts and server SRV1,
 * Description becomes Parts@SRV1 and FileName is ToValidFileName applied to PartsSRV1.
 */
using DevComponents.DotNetBar.Controls;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.SQL;
using System.Windows.Forms;

namespace QUADATO.Harness.StdProviders.MasterData
{
  public class MasterDataSettings : SqlSettings
  {
    public override Connection ExportConnection()
    {
      Connection con = new Connection("QUADATO.Harness.StdProviders.dll", "LibrarySystem.MasterData.Internal")
      {
        Description = txtDb.Text + '@' + cmbServer.Text
      };
      string name = (txtDb.Text + cmbServer.Text);
      con.FileName = name.ToValidFileName();
      // Database, server, user, password and the Windows-authentication check state are copied
      // from the form controls into AditionalInfo under their keys.
      con.AditionalInfo[AdditionalInfoKeys.DbName] = txtDb.Text;
      con.AditionalInfo[AdditionalInfoKeys.ServerName] = cmbServer.Text;
      con.AditionalInfo[AdditionalInfoKeys.UserName] = txtUser.Text;
      con.AditionalInfo[AdditionalInfoKeys.Password] = txtPwd.Text;
      con.AditionalInfo[AdditionalInfoKeys.WinAuthentification] = chWinAuth.Checked;
      return con;
    }
  }
}
