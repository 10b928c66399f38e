// Stand-in for the DevComponents.DotNetBar text box: a thin subclass of the WinForms one.
namespace DevComponents.DotNetBar.Controls
{
    public class TextBoxX : System.Windows.Forms.TextBox
    {
        public DevComponents.DotNetBar.ElementStyle Border { get; } = new DevComponents.DotNetBar.ElementStyle();
    }
}
