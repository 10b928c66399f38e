/*
 * Shows a fixed dialog and, when OK is clicked, runs the supplied upgrade action with the given
 * upgrade type on the UI thread. Callers drive the progress bar through SetMaximum and
 * SetProgressValue and end the dialog through Finish, whose DialogResult closes a modal form.
 */
using System;
using System.Windows.Forms;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Primitives.Utils;

namespace QUADATO.Harness.StdProviders
{
    public partial class UpgradeLibraryForm : Form
    {
        readonly Action<UpgradeType> _method;
        readonly UpgradeType _upgradeType;

        public UpgradeLibraryForm(Action<UpgradeType> method, UpgradeType upgradeType, Connection connection)
        {
            InitializeComponent();
            BackColor = ControlUtils.GetFormBGColor();
            _method = method;
            _upgradeType = upgradeType;
            Text += " [" + connection.Description + "]";
        }

        public void SetMaximum(int max)
        {
            progressBarX1.Maximum = max;
        }

        public int GetMaximum()
        {
            return progressBarX1.Maximum;
        }

        public void SetProgressValue(int value)
        {
            progressBarX1.Value = value;
            // DoEvents lets the bar repaint while the upgrade blocks the UI thread.
            Application.DoEvents();
        }

        public void Finish(bool success)
        {
            DialogResult = success ? DialogResult.OK : DialogResult.Cancel;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Disabling both buttons stops DoEvents from letting a second click start another run
            // or cancel partway.
            btnOk.Enabled = btnCancel.Enabled = false;
            lblMessage.Text = Singleton<LRS>.Instance["Library", "upgrade_in_progress", "Library upgrade in progress. Please wait..."];
            Cursor = Cursors.WaitCursor;
            _method(_upgradeType);
            Cursor = Cursors.Default;
        }
    }
}
