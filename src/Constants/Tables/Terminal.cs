/*
 * Names the Terminal table's id, name and additional length columns as keys.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Terminal : Table
    {
        public Terminal(string prefix) : base(prefix, "Terminal")
        {
            Id = new TableColumnKey(TableName, "id");
            // AdditionalLength reads "additionallengthdefault", whereas the TerminalPosition
            // table's AdditionalLength reads "additionallength".
            AdditionalLength = new TableColumnKey(TableName, "additionallengthdefault");
            Name = new TableColumnKey(TableName, "name");
        }
        public TableColumnKey Id { get; }
        public TableColumnKey AdditionalLength { get; }
        public TableColumnKey Name { get; }
    }
}
