// Stand-in for the host's form translator (QUADATO.Harness.Common.LrsSystem.LangRes): it marks
// which controls take texts from the language resources; the stand-in keeps the designer texts.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUADATO.Harness.Common.LrsSystem
{
    public enum LRSOption { None, Static, LocString, Names, LocalizableText, Controls, Containers }

    public partial class LangRes : Component, ISupportInitialize
    {
        private readonly Dictionary<Control, LRSOption> _controls = new Dictionary<Control, LRSOption>();

        public LangRes(IContainer container) { container?.Add(this); }

        public string ControlClass { get; set; }
        public string Namespace { get; set; }
        public Control Parent { get; set; }

        public void SetLRSable(Control control, LRSOption option) { _controls[control] = option; }
        public void BeginInit() { }
        public void EndInit() { }
    }
}
