// Stand-in for the host's library model members used by the SQL library (QUADATO.Harness.Core.Library and neighbours).
using System;
using System.Windows.Forms;
using QUADATO.Harness.Core.LibEntities;

namespace QUADATO.Harness.Core.Library
{
    public partial class StdProviderSettings
    {
        public bool GetBool(string key)
        {
            var v = this[key];
            bool b;
            return v is bool ? (bool)v : v != null && bool.TryParse(v.ToString(), out b) && b;
        }
    }


}

namespace QUADATO.Harness.Core.Common
{
    public partial class PartVersion
    {
        /// <summary>First and last version (both inclusive) that differ from this one only in the revision.</summary>
        public (int, int) GetRevisionsRange()
        {
            int min = VersionWithoutRevision(Value);
            return (min, min + RevisionSpan - 1);
        }
    }

}

namespace QUADATO.Harness.Core.Library.Exceptions
{
    public partial class LibraryProviderConnectionException
    {
        public LibraryProviderConnectionException(string message, Exception inner) : base(message, inner) { }
    }

    public partial class LibraryProviderPermissionException : Exception
    {
        public LibraryProviderPermissionException() : base("No permission to the library") { }
        public LibraryProviderPermissionException(string message) : base(message) { }
    }

    public partial class LibraryProviderGreaterVersionException : Exception
    {
        public LibraryProviderGreaterVersionException() : base("The library is newer than this program") { }
        public LibraryProviderGreaterVersionException(string message) : base(message) { }
    }

    public partial class LibraryProviderReadOnlyException : Exception
    {
        public LibraryProviderReadOnlyException() : base("The library is read-only") { }
        public LibraryProviderReadOnlyException(string message) : base(message) { }
    }
}

namespace QUADATO.Harness.Core.Controls
{
    /// <summary>Message boxes print their text and answer with the button that lets the job go on.</summary>
    public static partial class FlexMessageBox
    {
        public enum Type { Info, Warning, Error, Question }
        public enum Buttons { Ok, OkCancel, YesNo, YesNoCancel, OK = Ok }

        public static DialogResult ShowText(Type type, Buttons buttons, string text, bool showDialog = true)
        {
            Console.Error.WriteLine("[" + type + "] " + text);
            return buttons == Buttons.YesNo || buttons == Buttons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
        }

        public static DialogResult Warning(Buttons buttons, string ns, string key) { return ShowText(Type.Warning, buttons, ns + "/" + key); }
    }
}

namespace QUADATO.Harness.Core.Utils
{
    public static partial class Utils
    {
        public static bool TryParseDouble(string text, out double value)
        {
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>True for the built-in number types; false for enums.</summary>
        public static bool IsNumericType(System.Type t)
        {
            if (t == null || t.IsEnum) return false;
            switch (System.Type.GetTypeCode(t))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32: case TypeCode.UInt32:
                case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: return true;
                default: return false;
            }
        }
    }
}

namespace QUADATO.Harness.Core.Collections
{
    public partial class DictionaryBidirectional<TFirst, TSecond>
    {
        public void UpdateByFirst(TFirst first, TSecond second)
        {
            RemoveByFirst(first);
            Add(first, second);
        }
    }
}
