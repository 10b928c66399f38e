namespace QUADATO.Harness.StdProviders.Controls
{
    partial class UserPasswordForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblUser = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.chbRemeber = new QUADATO.Harness.Primitives.StdControls.CheckBoxStd();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.langRes1 = new QUADATO.Harness.Common.LrsSystem.LangRes(this.components);
            this.chWinAuth = new QUADATO.Harness.Primitives.StdControls.CheckBoxStd();
            ((System.ComponentModel.ISupportInitialize)(this.langRes1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(24, 44);
            this.langRes1.SetLRSable(this.lblUser, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(62, 13);
            this.lblUser.TabIndex = 0;
            this.lblUser.Text = "User name:";
            // 
            // txtUser
            // 
            this.txtUser.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtUser.Location = new System.Drawing.Point(16, 60);
            this.langRes1.SetLRSable(this.txtUser, QUADATO.Harness.Common.LrsSystem.LRSOption.LocalizableText);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(260, 21);
            this.txtUser.TabIndex = 1;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(24, 88);
            this.langRes1.SetLRSable(this.lblPassword, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(57, 13);
            this.lblPassword.TabIndex = 2;
            this.lblPassword.Text = "Password:";
            // 
            // txtPwd
            // 
            this.txtPwd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtPwd.Location = new System.Drawing.Point(16, 104);
            this.langRes1.SetLRSable(this.txtPwd, QUADATO.Harness.Common.LrsSystem.LRSOption.LocalizableText);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(260, 21);
            this.txtPwd.TabIndex = 3;
            // 
            // chbRemeber
            // 
            this.chbRemeber.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.chbRemeber.AutoSize = true;
            this.chbRemeber.Location = new System.Drawing.Point(24, 132);
            this.langRes1.SetLRSable(this.chbRemeber, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.chbRemeber.Name = "chbRemeber";
            this.chbRemeber.Size = new System.Drawing.Size(126, 17);
            this.chbRemeber.TabIndex = 4;
            this.chbRemeber.Text = "Remember password";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(184, 160);
            this.langRes1.SetLRSable(this.btnCancel, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(88, 24);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(92, 160);
            this.langRes1.SetLRSable(this.btnOk, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(88, 24);
            this.btnOk.TabIndex = 5;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // langRes1
            // 
            this.langRes1.ControlClass = "userpwdDialog";
            this.langRes1.Namespace = "Controls";
            this.langRes1.Parent = this;
            // 
            // chWinAuth
            // 
            this.chWinAuth.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.chWinAuth.AutoSize = true;
            this.chWinAuth.Location = new System.Drawing.Point(24, 12);
            this.langRes1.SetLRSable(this.chWinAuth, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.chWinAuth.Name = "chWinAuth";
            this.chWinAuth.Size = new System.Drawing.Size(141, 17);
            this.chWinAuth.TabIndex = 7;
            this.chWinAuth.Text = "Windows authentication";
            this.chWinAuth.CheckedChanged += new System.EventHandler(this.chWinAuth_CheckedChanged);
            // 
            // UserPasswordForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(290, 195);
            this.Controls.Add(this.chWinAuth);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.chbRemeber);
            this.Controls.Add(this.txtPwd);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.lblUser);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.langRes1.SetLRSable(this, QUADATO.Harness.Common.LrsSystem.LRSOption.Names);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserPasswordForm";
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
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.TextBox txtUser;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPwd;
        private QUADATO.Harness.Primitives.StdControls.CheckBoxStd chbRemeber;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private QUADATO.Harness.Common.LrsSystem.LangRes langRes1;
        private QUADATO.Harness.Primitives.StdControls.CheckBoxStd chWinAuth;
    }
}
