// Stand-in for host namespaces the SQL library imports without using a type of them.
namespace QUADATO.Harness.Core.Commands { public static partial class CommandsNamespace { } }
namespace QUADATO.Harness.Core.Library.Events { public static partial class LibraryEventsNamespace { } }
namespace QUADATO.Harness.Core.Library.Logic { public static partial class LibraryLogicNamespace { } }
namespace QUADATO.Harness.Primitives.StdControls { public partial class CheckBoxStd : System.Windows.Forms.CheckBox { } }
