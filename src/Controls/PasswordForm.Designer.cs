using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Primitives.StdControls;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QUADATO.Harness.StdProviders.Controls
{
    /// <summary>
    /// Class dialog form
    /// </summary>
    public class PasswordForm : Form
    {
        #region Public
        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordForm" /> class.
        /// </summary>
        public PasswordForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <param name="pwd">The password value.</param>
        /// <returns><c>true</c> if the user input, otherwise, <c>false</c>.</returns>
        public bool GetPassword(out string pwd)
        {
            pwd = "";
            if (this.ShowDialog() == DialogResult.OK)
            {
                pwd = txtPwd.Text;
                return true;
            }

            return false;
        }

        /// <summary>
        ///  Ensures that the dialog box is operating in the foreground
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            this.BringToFront();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets whether the password should be remembered
        /// </summary>
        public bool RememberPWD => chbRemeber.Checked;
        #endregion

        #region Protected
        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.Windows.Forms.Form" />
        /// and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both
        /// managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Members
        private IContainer components;
        private Button btnOk;
        private Button btnCancel;
        private CheckBoxStd chbRemeber;
        private TextBox txtPwd;
        private Label lblPassword;
        private LangRes langRes1;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.chbRemeber = new QUADATO.Harness.Primitives.StdControls.CheckBoxStd();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.langRes1 = new QUADATO.Harness.Common.LrsSystem.LangRes(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.langRes1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(92, 92);
            this.langRes1.SetLRSable(this.btnOk, LRSOption.Controls);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(88, 24);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(188, 92);
            this.langRes1.SetLRSable(this.btnCancel, LRSOption.Controls);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(88, 24);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // chbRemeber
            // 
            this.chbRemeber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.chbRemeber.AutoSize = true;
            this.chbRemeber.Location = new System.Drawing.Point(24, 64);
            this.langRes1.SetLRSable(this.chbRemeber, LRSOption.Controls);
            this.chbRemeber.Name = "chbRemeber";
            this.chbRemeber.Size = new System.Drawing.Size(126, 17);
            this.chbRemeber.TabIndex = 2;
            this.chbRemeber.Text = "Remember password";
            // 
            // txtPwd
            // 
            this.txtPwd.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.txtPwd.Location = new System.Drawing.Point(12, 36);
            this.langRes1.SetLRSable(this.txtPwd, LRSOption.Containers);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(268, 21);
            this.txtPwd.TabIndex = 1;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(20, 16);
            this.langRes1.SetLRSable(this.lblPassword, LRSOption.Controls);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(57, 13);
            this.lblPassword.TabIndex = 0;
            this.lblPassword.Text = "Password:";
            // 
            // langRes1
            // 
            this.langRes1.ControlClass = "pwdDialog";
            this.langRes1.Namespace = "Controls";
            this.langRes1.Parent = this;
            // 
            // PasswordForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(292, 127);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.chbRemeber);
            this.Controls.Add(this.txtPwd);
            this.Controls.Add(this.lblPassword);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.langRes1.SetLRSable(this, LRSOption.Controls);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Login";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.langRes1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
