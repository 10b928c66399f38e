/*
 * Provides a WinForms panel for choosing or creating an XML library file with the extension hxlib.
 * The panel also holds a name for the library and, when creating one, a password typed twice. The
 * host sets AllowCreateNew, AllowOpen and ReadOnly, which change the file chooser's existence
 * checks, the name box and the password fields. Choosing a path reads a Connection from the file
 * when it can and loads it into the fields, and ExportConnection turns the fields back into a
 * Connection. ValidateData checks the input, creates the data folder and, if allowed, the library
 * file, and marks bad controls; editing a control clears its mark.
 */
namespace QUADATO.Harness.StdProviders.XML
{
  using System;
  using System.ComponentModel;
  using System.Text;
  using System.Windows.Forms;
  using DevComponents.DotNetBar.Controls;
  using QUADATO.Harness.Common;
  using QUADATO.Harness.Common.Events;
  using QUADATO.Harness.Common.LrsSystem;
  using QUADATO.Harness.Core.Controls;
  using QUADATO.Harness.Core.Library;
  using QUADATO.Harness.Core.Library.Interfaces;
  using QUADATO.Harness.Core.Utils;
  using QUADATO.Harness.IO;
  using QUADATO.Harness.Primitives.StdControls;
  using Utils = QUADATO.Harness.Core.Utils.Utils;

  /// <summary>
  /// Common library settings.
  /// </summary>
  public class XmlSettings : UserControl, ILibrarySystemSettings
  {
    /// <summary>
    /// Localized text: "cannot_be_empty".
    /// </summary>
    internal static string lrs_cannotbeempty;

    /// <summary>
    /// Backs AllowCreateNew; setFD reads it to turn the chooser's existence checks off while
    /// creating.
    /// </summary>
    private bool _AllowCreateNew;

    /// <summary>
    /// Backs AllowOpen; it makes the name read-only and lets an existing file be picked.
    /// </summary>
    private bool _AllowOpen;

    private IContainer components;

    private LabelStd lblPath;

    public QUADATO.Harness.Primitives.Browsers.FileChooser fchsLibrary;

    private TextBoxStd txtName;

    private LabelStd lblName;

    private TextBoxStd txtPwd;

    private LabelStd lblPassword;

    private LabelStd lblRetype;

    private TextBoxStd txtPwd2;

    private LangRes langRes1;

    static XmlSettings()
    {
      // Resolved once, when the type is first used, and shared by every instance.
      lrs_cannotbeempty = Singleton<LRS>.Instance["Library", "cannot_be_empty", "cannot_be_empty"];
    }

    /// <summary>
    /// Marks required labels; ReadOnly sets it to empty or back to an asterisk.
    /// </summary>
    private string prefix = "*";

    /// <summary>
    /// Initializes a new instance of the XmlSettings class.
    /// </summary>
    public XmlSettings()
    {
      this.InitializeComponent();
      // In the designer, localization and event wiring are skipped, and only the layout from
      // InitializeComponent stays.
      if (Utils.IsInDesigner())
      {
        return;
      }

      const string filter = "*.hxlib";
      // For example, this gives "<localized text>(*.hxlib)|*.hxlib", a display part and a pattern
      // part split by the bar.
      this.fchsLibrary.Filter = Singleton<LRS>.Instance["Library", "XMLLibrary_file", "XMLLibrary_file"] + string.Format("({0})|{0}", filter);
      this.fchsLibrary.DefaultExt = "hxlib";
      this.fchsLibrary.CheckPathExists = false;

      // Both events bind the same method name; the compiler picks the overload whose parameters
      // match each event's delegate.
      this.fchsLibrary.PathChoosing += this.fchsLibrary_PathChoosed;
      this.fchsLibrary.PathChoosed += this.fchsLibrary_PathChoosed;
      this.fchsLibrary.BeforePathChoose += this.fchsLibrary_BeforePAthChoose;
      this.txtName.TextChanged += this.value_Modified;
      this.fchsLibrary.txtPath.TextChanged += this.value_Modified;
      this.txtPwd.TextChanged += this.value_Modified;
      this.txtPwd2.TextChanged += this.value_Modified;
      // Both start false, so by default the chosen file must exist, the name is editable and the
      // password fields are hidden.
      this.AllowCreateNew = false;
      this.AllowOpen = false;
    }

    protected override void OnCreateControl()
    {
      base.OnCreateControl();
      this.SetText();
    }

    private void SetText()
    {
      // Each call puts the prefix in front of the label's current text.
      this.lblName.Text = prefix + this.lblName.Text;
      this.lblPath.Text = prefix + this.lblPath.Text;
    }

    private void value_Modified(object sender, EventArgs e)
    {
      // ValidateData sets these flags; typing in a marked control clears only that control's mark.
      if (sender is Utils.IValidateControl utils)
      {
        utils.IsControlInvalid = false;
      }
    }

    private void fchsLibrary_BeforePAthChoose(object sender, EventArgs e)
    {
      // With no path yet, the typed name is offered as the file name in the dialog.
      if (this.fchsLibrary.Path == string.Empty && this.txtName.Text != string.Empty)
      {
        this.fchsLibrary.DefaultName = this.txtName.Text;
      }
    }

    private void fchsLibrary_PathChoosed(object sender, EventArgs e)
    {
      Connection cn = null;

      try
      {
        // First check if it is real path
        cn = XmlLibraryProvider.GetConnectionFromFile(this.fchsLibrary.Path);
      }
      catch (Exception)
      {
        // Any failure to read the file, including a file that does not exist yet, falls back to a
        // connection built from the current fields, as ExportConnection builds it.
        cn = new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.XML.Internal");
        cn.AditionalInfo["LibPath"] = this.fchsLibrary.Path;
        cn.Description = this.txtName.Text;
        cn.FileName = this.txtName.Text;
      }

      if (cn != null)
      {
        if (FlexIOBase.FileExists(this.fchsLibrary.Path))
        {
          // For an existing file, the chosen path replaces the path read from the file, so the
          // chooser keeps what the user picked.
          cn.AditionalInfo["LibPath"] = this.fchsLibrary.Path;
        }

        this.LoadFromConnection(cn);
      }

      if (this.txtName.Text == string.Empty)
      {
        // An empty name takes the file name without its extension, e.g. "parts" for a file named
        // parts.hxlib.
        this.txtName.Text = FlexIOBase.GetFileNameWithoutExt(this.fchsLibrary.Path);
      }
    }

    private void fchsLibrary_PathChoosed(object sender, CancelEventArgs e)
    {
      if (!(e is CancelableEventArgs<string> args))
      {
        return;
      }

      // Picking an existing file is cancelled with a warning unless AllowOpen is set.
      if (FlexIOBase.FileExists(args.Object) && !this._AllowOpen)
      {
        FlexMessageBox.Warning("Library", "Cannot_choose_existing_lib");
        args.Cancel = true;
      }
    }

    /// <summary>
    /// Gets or sets AllowCreateNew.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AllowCreateNew
    {
      get
      {
        return this._AllowCreateNew;
      }

      set
      {
        this._AllowCreateNew = value;
        this.setFD();
        this.txtPwd.Visible = value;
        this.txtPwd2.Visible = value;
        this.lblPassword.Visible = value;
        this.lblRetype.Visible = value;
      }
    }

    /// <summary>
    /// Gets or sets AllowOpen.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AllowOpen
    {
      get
      {
        return this._AllowOpen;
      }

      set
      {
        this._AllowOpen = value;
        this.setFD();
      }
    }

    private void setFD()
    {
      // Both existence checks are off while creating, so a file that does not exist yet can be
      // named.
      this.fchsLibrary.CheckPathExists = !this._AllowCreateNew;
      this.fchsLibrary.CheckFileExists = !this._AllowCreateNew;
      this.txtName.ReadOnly = this._AllowOpen;
    }

    /// <summary>
    /// Create connection.
    /// </summary>
    public Connection ExportConnection()
    {
      Connection cn = new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.XML.Internal");
      cn.AditionalInfo["LibPath"] = this.fchsLibrary.Path;
      cn.Description = this.txtName.Text;
      cn.FileName = this.txtName.Text;
      return cn;
    }

    /// <summary>
    /// Load from connection.
    /// </summary>
    /// <param name="cn">Connection.</param>
    public void LoadFromConnection(Connection cn)
    {
      // The connection must hold a "LibPath" entry.
      this.fchsLibrary.Path = cn.AditionalInfo["LibPath"].ToString();
      this.txtName.Text = cn.Description;

      // A stored password is loaded only when the connection carries one; otherwise the password
      // boxes keep their old text.
      if (cn.AditionalInfo.ContainsKey("hes"))
      {
        this.txtPwd.Text = this.txtPwd2.Text = cn.AditionalInfo["hes"].ToString();
      }
    }

    /// <summary>
    /// Validate data.
    /// </summary>
    public bool ValidateData(StringBuilder msg)
    {
      string path = this.fchsLibrary.Path;

      // check name
      if (this.txtName.Text == string.Empty)
      {
        // Errors are collected, not returned at once, so one call can report the name, the path
        // and the password together.
        msg.AddToStringBuilder(this.lblName.Text, lrs_cannotbeempty);
        this.txtName.IsControlInvalid = true;
      }

      // check path
      if (this.fchsLibrary.Path == string.Empty)
      {
        msg.AddToStringBuilder(this.lblPath.Text, lrs_cannotbeempty);
        this.fchsLibrary.txtPath.IsControlInvalid = true;
      }

      // check pwd
      if (this.txtPwd.Text != this.txtPwd2.Text)
      {
        msg.AppendLine(Singleton<LRS>.Instance["Library", "Lib_pwdMustEqual", "Lib_pwdMustEqual"]);
        this.txtPwd2.IsControlInvalid = this.txtPwd.IsControlInvalid = true;
      }

      // Any text in msg, including text the caller put there before, stops the call here.
      if (msg.Length > 0)
      {
        return false;
      }

      // check or create working dir
      string folder = XmlLibraryProvider.GetDataPath(this.fchsLibrary.Path);
      // The data folder is taken from the library path and is created before the library file.
      if (!FlexIOBase.DirExists(folder))
      {
        try
        {
          FlexIOBase.CreateDir(folder);
        }
        catch (Exception exc)
        {
          msg.AppendLine(Singleton<LRS>.Instance["Core", "lib_create_error_access", "lib_create_error_access"]);
          Log.WriteException(exc, true);

          return false;
        }
      }

      // check or dcreate file
      if (!FlexIOBase.FileExists(path))
      {
        if (!this._AllowCreateNew)
        {
          // If the file is missing and creating is not allowed, this returns false without adding
          // a message.
          return false;
        }

        // OK dir exists => может быть создано
        try
        {
          // A blank password is passed as null.
          string pwd = this.txtPwd.Text == string.Empty ? null : this.txtPwd.Text.GetCData();
          var l = new XmlLibraryProvider();
          l.CreateLibrary(path, this.ExportConnection(), pwd);

          // Создать временный файл, чтобы проверить запись в папку.
          FlexIOBase.IsFileWritable(FlexIOBase.BuildPath(FlexIOBase.GetTempDir(), this.txtName.Text + ".pom"), true);
        }
        catch (Exception exc)
        {
          msg.AppendLine(Singleton<LRS>.Instance["Core", "lib_create_error", "lib_create_error"]);
          Log.WriteException(exc, true);

          return false;
        }
      }

      // check file extention
      if (FlexIOBase.FileExists(path) && FlexIOBase.GetExtension(path) != "hxlib")
      {
        // Any other extension on an existing file is refused with a message.
        msg.AppendLine(Singleton<LRS>.Instance["Core", "lib_wrong_ext", "Wrong library extension"]);
        return false;
      }

      // True only when the file exists, the data folder exists and the extension is hxlib.
      return FlexIOBase.FileExists(path) && FlexIOBase.DirExists(folder) && FlexIOBase.GetExtension(path) == "hxlib";
    }

    /// <summary>
    /// Sets ReadOnly. 
    /// </summary>
    public bool ReadOnly
    {
      set
      {
        // Read-only also hides the password boxes and drops the asterisk from the labels.
        this.fchsLibrary.ReadOnly = value;
        this.txtName.ReadOnly = value;

        this.txtPwd.Visible = !value;
        this.txtPwd2.Visible = !value;

        if (value)
        {
          this.prefix = string.Empty;
        }
        else
        {
          this.prefix = "*";
        }

        this.SetText();
      }
    }

    protected override void Dispose(bool disposing)
    {
      // The components container holds the LangRes component created in InitializeComponent.
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.fchsLibrary = new QUADATO.Harness.Primitives.Browsers.FileChooser();
      this.lblPath = new QUADATO.Harness.Primitives.StdControls.LabelStd();
      this.txtName = new QUADATO.Harness.Primitives.StdControls.TextBoxStd();
      this.lblName = new QUADATO.Harness.Primitives.StdControls.LabelStd();
      this.txtPwd = new QUADATO.Harness.Primitives.StdControls.TextBoxStd();
      this.lblPassword = new QUADATO.Harness.Primitives.StdControls.LabelStd();
      this.lblRetype = new QUADATO.Harness.Primitives.StdControls.LabelStd();
      this.txtPwd2 = new QUADATO.Harness.Primitives.StdControls.TextBoxStd();
      this.langRes1 = new LangRes(this.components);
      ((System.ComponentModel.ISupportInitialize)(this.langRes1)).BeginInit();
      this.SuspendLayout();
      // 
      // fchsLibrary
      // 
      this.fchsLibrary.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right));
      this.fchsLibrary.CheckFileExists = true;
      this.fchsLibrary.CheckPathExists = false;
      this.fchsLibrary.DefaultExt = "";
      this.fchsLibrary.DefaultName = "";
      this.fchsLibrary.Filter = "";
      this.fchsLibrary.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      this.fchsLibrary.InitialPath = "";
      this.fchsLibrary.Location = new System.Drawing.Point(8, 30);
      this.langRes1.SetLRSable(this.fchsLibrary, QUADATO.Harness.Common.LrsSystem.LRSOption.Parent);
      this.fchsLibrary.Name = "fchsLibrary";
      this.fchsLibrary.Path = "";
      this.fchsLibrary.ReadOnly = false;
      this.fchsLibrary.Size = new System.Drawing.Size(352, 21);
      this.fchsLibrary.TabIndex = 3;
      // 
      // lblPath
      // 
      this.lblPath.AutoSize = true;
      // 
      // 
      // 
      this.lblPath.BackgroundStyle.Class = "";
      this.lblPath.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.lblPath.ForeColor = System.Drawing.SystemColors.WindowText;
      this.lblPath.Location = new System.Drawing.Point(16, 9);
      this.langRes1.SetLRSable(this.lblPath, QUADATO.Harness.Common.LrsSystem.LRSOption.Text);
      this.lblPath.Name = "lblPath";
      this.lblPath.Size = new System.Drawing.Size(80, 15);
      this.lblPath.TabIndex = 2;
      this.lblPath.Text = "Library location:";
      // 
      // txtName
      // 
      this.txtName.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right));
      // 
      // 
      // 
      this.txtName.Border.Class = "TextBoxBorder";
      this.txtName.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.txtName.Location = new System.Drawing.Point(8, 80);
      this.langRes1.SetLRSable(this.txtName, QUADATO.Harness.Common.LrsSystem.LRSOption.Parent);
      this.txtName.Name = "txtName";
      this.txtName.Size = new System.Drawing.Size(352, 20);
      this.txtName.TabIndex = 1;
      // 
      // lblName
      // 
      this.lblName.AutoSize = true;
      // 
      // 
      // 
      this.lblName.BackgroundStyle.Class = "";
      this.lblName.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.lblName.ForeColor = System.Drawing.SystemColors.WindowText;
      this.lblName.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.lblName.Location = new System.Drawing.Point(16, 60);
      this.langRes1.SetLRSable(this.lblName, QUADATO.Harness.Common.LrsSystem.LRSOption.Text);
      this.lblName.Name = "lblName";
      this.lblName.Size = new System.Drawing.Size(35, 15);
      this.lblName.TabIndex = 0;
      this.lblName.Text = "Name:";
      // 
      // txtPwd
      // 
      this.txtPwd.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right));
      // 
      // 
      // 
      this.txtPwd.Border.Class = "TextBoxBorder";
      this.txtPwd.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.txtPwd.Location = new System.Drawing.Point(8, 136);
      this.langRes1.SetLRSable(this.txtPwd, QUADATO.Harness.Common.LrsSystem.LRSOption.Parent);
      this.txtPwd.Name = "txtPwd";
      this.txtPwd.PasswordChar = '*';
      this.txtPwd.Size = new System.Drawing.Size(352, 20);
      this.txtPwd.TabIndex = 7;
      // 
      // lblPassword
      // 
      this.lblPassword.AutoSize = true;
      // 
      // 
      // 
      this.lblPassword.BackgroundStyle.Class = "";
      this.lblPassword.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.lblPassword.ForeColor = System.Drawing.SystemColors.WindowText;
      this.lblPassword.Location = new System.Drawing.Point(16, 116);
      this.langRes1.SetLRSable(this.lblPassword, QUADATO.Harness.Common.LrsSystem.LRSOption.Text);
      this.lblPassword.Name = "lblPassword";
      this.lblPassword.Size = new System.Drawing.Size(54, 15);
      this.lblPassword.TabIndex = 6;
      this.lblPassword.Text = "Password:";
      // 
      // lblRetype
      // 
      this.lblRetype.AutoSize = true;
      // 
      // 
      // 
      this.lblRetype.BackgroundStyle.Class = "";
      this.lblRetype.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.lblRetype.ForeColor = System.Drawing.SystemColors.WindowText;
      this.lblRetype.Location = new System.Drawing.Point(16, 169);
      this.langRes1.SetLRSable(this.lblRetype, QUADATO.Harness.Common.LrsSystem.LRSOption.Text);
      this.lblRetype.Name = "lblRetype";
      this.lblRetype.Size = new System.Drawing.Size(64, 15);
      this.lblRetype.TabIndex = 8;
      this.lblRetype.Text = "Retype pwd:";
      // 
      // txtPwd2
      // 
      this.txtPwd2.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right));
      // 
      // 
      // 
      this.txtPwd2.Border.Class = "TextBoxBorder";
      this.txtPwd2.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
      this.txtPwd2.Location = new System.Drawing.Point(8, 190);
      this.langRes1.SetLRSable(this.txtPwd2, QUADATO.Harness.Common.LrsSystem.LRSOption.Parent);
      this.txtPwd2.Name = "txtPwd2";
      this.txtPwd2.PasswordChar = '*';
      this.txtPwd2.Size = new System.Drawing.Size(352, 20);
      this.txtPwd2.TabIndex = 9;
      // 
      // langRes1
      // 
      this.langRes1.ControlClass = "xmlSettings";
      this.langRes1.Namespace = "Controls";
      this.langRes1.Parent = this;
      // 
      // XmlSettings
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      this.Controls.Add(this.txtPwd2);
      this.Controls.Add(this.lblRetype);
      this.Controls.Add(this.txtPwd);
      this.Controls.Add(this.lblPassword);
      this.Controls.Add(this.txtName);
      this.Controls.Add(this.lblName);
      this.Controls.Add(this.lblPath);
      this.Controls.Add(this.fchsLibrary);
      this.langRes1.SetLRSable(this, QUADATO.Harness.Common.LrsSystem.LRSOption.Text);
      this.Name = "XmlSettings";
      this.Size = new System.Drawing.Size(371, 220);
      ((System.ComponentModel.ISupportInitialize)(this.langRes1)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
