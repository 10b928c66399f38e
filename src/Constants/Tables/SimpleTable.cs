/*
 * Table descriptor without column keys; the one-argument form uses an empty prefix.
 */
namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class SimpleTable : Table
    {
        public SimpleTable(string tableName) : this("", tableName) { }
        public SimpleTable(string prefix, string tableName) : base(prefix, tableName) { }
    }
}
