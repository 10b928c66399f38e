/*
 * Modal login dialog that asks for a user name and password for one database on one server, or for
 * Windows authentication in their place. GetPassword sets the title, shows the form and copies the
 * fields out only on OK. RememberPWD is read separately afterwards.
 */
using System;
using System.Windows.Forms;

namespace QUADATO.Harness.StdProviders.Controls
{
    public partial class UserPasswordForm : Form
    {
        public UserPasswordForm()
        {
            InitializeComponent();

        }

        public bool GetPassword(string server, string db, out string uname, out string pwd, out bool integrated)
        {
            this.Text = db + "@" + server;
            uname = "";
            pwd = "";
            // Only the password is cleared, so a reused form keeps the last user name.
            txtPwd.Clear();
            integrated = false;
            if (ShowDialog() == DialogResult.OK)
            {
                uname = txtUser.Text;
                pwd = txtPwd.Text;
                integrated = chWinAuth.Checked;
                return true;
            }
            return false;
        }

        public bool RememberPWD
        {
            get { return chbRemeber.Checked; }
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            BringToFront();
        }

        private void chWinAuth_CheckedChanged(object sender, EventArgs e)
        {
            txtUser.Enabled = txtPwd.Enabled = chbRemeber.Enabled = !chWinAuth.Checked;
        }
    }
}
