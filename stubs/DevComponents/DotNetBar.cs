// Stand-in for the DevComponents.DotNetBar controls: thin subclasses of the WinForms ones.
using System.Drawing;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public enum eCornerType { Square, Rounded }

    public enum eButtonColor { BlueWithBackground, Orange }

    /// <summary>The look of a control's background or border.</summary>
    public class ElementStyle
    {
        public string Class { get; set; }
        public eCornerType CornerType { get; set; }
    }

    public class LabelX : Label
    {
        public ElementStyle BackgroundStyle { get; } = new ElementStyle();
        public int PaddingLeft { get { return Padding.Left; } set { Padding = new Padding(value, Padding.Top, Padding.Right, Padding.Bottom); } }
        public int PaddingTop { get { return Padding.Top; } set { Padding = new Padding(Padding.Left, value, Padding.Right, Padding.Bottom); } }
        /// <summary>
        /// Only stored; the real LabelX aligns and wraps its text by these.
        /// </summary>
        public StringAlignment TextLineAlignment { get; set; }
        public bool WordWrap { get; set; }
    }

    public class ButtonX : Button
    {
        public eButtonColor ColorTable { get; set; }
    }
}

namespace DevComponents.DotNetBar.Controls
{
    public class ProgressBarX : ProgressBar
    {
        public ElementStyle BackgroundStyle { get; } = new ElementStyle();
    }
}
