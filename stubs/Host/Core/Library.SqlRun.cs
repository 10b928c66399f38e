// Stand-in for the host's library model: the value comparison of categories that the SQL query's category lists use.
namespace QUADATO.Harness.Core.LibEntities
{
    public partial class Category
    {
        public static bool operator ==(Category a, Category b) { return ReferenceEquals(a, b) || !ReferenceEquals(a, null) && a.Equals(b); }
        public static bool operator !=(Category a, Category b) { return !(a == b); }
    }
}
