// Stand-in for host namespaces the SQL library imports without using a type of them.
namespace QUADATO.Harness.Core.Commands { public static partial class CommandsNamespace { } }
namespace QUADATO.Harness.Core.Library.Events { public static partial class LibraryEventsNamespace { } }
namespace QUADATO.Harness.Core.Library.Logic { public static partial class LibraryLogicNamespace { } }
namespace QUADATO.Harness.Core.Settings { public static partial class SettingsNamespace { } }
namespace QUADATO.Harness.Core.Constants { public static partial class ConstantsNamespace { } }
namespace QUADATO.Harness.Core.Extensions { public static partial class CoreExtensionsNamespace { } }
namespace QUADATO.Harness.Core.Controls { public static partial class ControlsNamespace { } }
namespace QUADATO.Harness.Core.Library.Exceptions { public static partial class LibraryExceptionsNamespace { } }
namespace QUADATO.Harness.Core.LibEntities.Enums { public static partial class EnumsNamespace { } }
namespace QUADATO.Harness.Primitives.StdControls { public partial class CheckBoxStd : System.Windows.Forms.CheckBox { } }
