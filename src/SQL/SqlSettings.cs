namespace QUADATO.Harness.StdProviders.SQL
{
  using System;
  using System.Drawing;
  using System.Text;
  using System.Windows.Forms;
  using QUADATO.Harness.Common;
  using QUADATO.Harness.Common.LrsSystem;
  using QUADATO.Harness.Core.Constants;
  using QUADATO.Harness.Core.Library;
  using QUADATO.Harness.Core.Library.Interfaces;

  /// <summary>
  /// Settings of an SQL Server library: server, database and the login (Windows or SQL Server
  /// authentication).
  /// </summary>
  public class SqlSettings : UserControl, ILibrarySystemSettings
  {
    protected TextBox txtDb;

    protected ComboBox cmbServer;

    protected TextBox txtUser;

    protected TextBox txtPwd;

    protected CheckBox chWinAuth;

    private readonly Label lblServer, lblDb, lblUser, lblPwd;

    public SqlSettings()
    {
      lblServer = NewLabel("Server", 0);
      cmbServer = new ComboBox { Name = "cmbServer", Location = new Point(110, 0), Width = 200 };
      lblDb = NewLabel("Database", 1);
      txtDb = new TextBox { Name = "txtDb", Location = new Point(110, 28), Width = 200 };
      chWinAuth = new CheckBox { Name = "chWinAuth", Text = "Windows authentication", Location = new Point(110, 56), Width = 200 };
      lblUser = NewLabel("User", 3);
      txtUser = new TextBox { Name = "txtUser", Location = new Point(110, 84), Width = 200 };
      lblPwd = NewLabel("Password", 4);
      txtPwd = new TextBox { Name = "txtPwd", Location = new Point(110, 112), Width = 200, UseSystemPasswordChar = true };
      Controls.AddRange(new Control[] { lblServer, cmbServer, lblDb, txtDb, chWinAuth, lblUser, txtUser, lblPwd, txtPwd });
      Size = new Size(320, 140);
      // User and password are disabled while Windows authentication is on. The handler runs only
      // when the value changes, so LoadFromConnection turning Checked from false to true also
      // disables them.
      chWinAuth.CheckedChanged += (s, e) => txtUser.Enabled = txtPwd.Enabled = !chWinAuth.Checked;
    }

    /// <summary>
    /// Rows are 28 px apart and each label sits 3 px lower to line up with its field, e.g. row 4
    /// gives y = 115 beside the password box at 112. Row 2 is the checkbox and has no label.
    /// </summary>
    private static Label NewLabel(string text, int row)
      => new Label { Text = text, Location = new Point(0, 3 + row * 28), Width = 105 };

    /// <summary>
    /// Both modes show the same fields: a new library is created in an existing database when it
    /// is first opened.
    /// </summary>
    public bool AllowCreateNew { get; set; }

    public bool AllowOpen { get; set; }

    /// <summary>
    /// Write-only; labels keep their state, and every other control follows it.
    /// </summary>
    public bool ReadOnly
    {
      set
      {
        foreach (Control c in Controls)
          if (!(c is Label))
            c.Enabled = !value;
      }
    }

    public virtual Connection ExportConnection()
    {
      // The description reads database@server, e.g. Parts@SRV1.
      var con = new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.Mssql.Internal")
      {
        Description = txtDb.Text + '@' + cmbServer.Text
      };
      con.AditionalInfo[AdditionalInfoKeys.DbName] = txtDb.Text;
      con.AditionalInfo[AdditionalInfoKeys.ServerName] = cmbServer.Text;
      con.AditionalInfo[AdditionalInfoKeys.UserName] = txtUser.Text;
      con.AditionalInfo[AdditionalInfoKeys.Password] = txtPwd.Text;
      con.AditionalInfo[AdditionalInfoKeys.WinAuthentification] = chWinAuth.Checked;
      return con;
    }

    public void LoadFromConnection(Connection cn)
    {
      // A null connection leaves the fields as they are.
      if (cn == null)
        return;
      cmbServer.Text = cn.AditionalInfo.GetString(AdditionalInfoKeys.ServerName);
      txtDb.Text = cn.AditionalInfo.GetString(AdditionalInfoKeys.DbName);
      txtUser.Text = cn.AditionalInfo.GetString(AdditionalInfoKeys.UserName);
      txtPwd.Text = cn.AditionalInfo.GetString(AdditionalInfoKeys.Password);
      chWinAuth.Checked = cn.AditionalInfo.GetBool(AdditionalInfoKeys.WinAuthentification);
    }

    /// <summary>
    /// Server and database are required. An empty user is allowed: the login dialog asks for it
    /// when the library is opened.
    /// </summary>
    public bool ValidateData(StringBuilder message)
    {
      string cannotBeEmpty = Singleton<LRS>.Instance["Library", "cannot_be_empty", "cannot_be_empty"];
      bool valid = true;
      // Only server and database are checked. Whitespace counts as empty, and every empty field
      // gets its own line. With a null message only the result is given.
      foreach (var (label, text) in new[] { (lblServer, cmbServer.Text), (lblDb, txtDb.Text) })
      {
        if (!string.IsNullOrWhiteSpace(text))
          continue;
        message?.AppendLine(label.Text + ": " + cannotBeEmpty);
        valid = false;
      }
      return valid;
    }
  }
}
