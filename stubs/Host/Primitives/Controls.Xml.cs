// Stand-in for the host's standard WinForms controls (QUADATO.Harness.Primitives.StdControls, .Browsers): thin subclasses of the WinForms ones.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Controls;
using QUADATO.Harness.Common.Events;
using QUADATO.Harness.Primitives.StdControls;

namespace QUADATO.Harness.Primitives.StdControls
{
    public partial class LabelStd : LabelX { }

    public partial class CheckBoxStd : CheckBox { }

    /// <summary>A text box that can be marked invalid (shown with a red background).</summary>
    public partial class TextBoxStd : TextBoxX, QUADATO.Harness.Core.Utils.Utils.IValidateControl
    {
        private bool _invalid;
        public bool IsControlInvalid
        {
            get { return _invalid; }
            set { _invalid = value; BackColor = value ? System.Drawing.Color.MistyRose : System.Drawing.SystemColors.Window; }
        }
    }
}

namespace QUADATO.Harness.Primitives.Browsers
{
    /// <summary>A path box with a browse button; a chosen path may be vetoed by PathChoosing.</summary>
    public partial class FileChooser : UserControl
    {
        public TextBoxStd txtPath = new TextBoxStd { Dock = DockStyle.Fill };
        private readonly Button _browse = new Button { Text = "...", Dock = DockStyle.Right, Width = 30 };

        public FileChooser()
        {
            Height = 22;
            Controls.Add(txtPath);
            Controls.Add(_browse);
            _browse.Click += (s, e) => Browse();
        }

        public event CancelEventHandler PathChoosing;
        public event EventHandler PathChoosed;
        public event EventHandler BeforePathChoose;

        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public string DefaultName { get; set; }
        public string InitialPath { get; set; }
        public bool CheckPathExists { get; set; }
        public bool CheckFileExists { get; set; }
        public string Path { get { return txtPath.Text; } set { txtPath.Text = value ?? ""; } }
        public bool ReadOnly { get { return txtPath.ReadOnly; } set { txtPath.ReadOnly = value; _browse.Enabled = !value; } }

        private void Browse()
        {
            BeforePathChoose?.Invoke(this, EventArgs.Empty);
            using (var dlg = new SaveFileDialog { Filter = Filter, DefaultExt = DefaultExt, FileName = DefaultName, InitialDirectory = InitialPath, CheckPathExists = CheckPathExists, CheckFileExists = CheckFileExists, OverwritePrompt = false })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    ChoosePath(dlg.FileName);
            }
        }

        /// <summary>What the browse dialog does with the path the user picked.</summary>
        public bool ChoosePath(string path)
        {
            var args = new CancelableEventArgs<string>(path);
            PathChoosing?.Invoke(this, args);
            if (args.Cancel)
                return false;
            Path = path;
            PathChoosed?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }
}
