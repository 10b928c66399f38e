// Stand-in for the host's control helpers (QUADATO.Harness.Primitives.Utils).
using System.Drawing;

namespace QUADATO.Harness.Primitives.Utils
{
    public static partial class ControlUtils
    {
        public static Color GetFormBGColor() { return SystemColors.Control; }
    }
}
