/*
 * Names the FunctionTemplate table's columns as keys for identity, variant, function definition
 * and terminal data; all of them are assigned once in the constructor and exposed read-only.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class FunctionTemplate : Table
    {
        public FunctionTemplate(string prefix) : base(prefix, "FunctionTemplate")
        {
            Id = new TableColumnKey(TableName, "id");
            Position = new TableColumnKey(TableName, "pos");
            // VariantId reads "variant", the same column name the Assembly table uses for its
            // VariantId.
            VariantId = new TableColumnKey(TableName, "variant");
            // Two column names here keep mixed case ("connectionDesignation" and "terminalNr"),
            // while the rest are lower case, so keep the spelling exactly as written when editing
            // them.
            ConnectionDesignation = new TableColumnKey(TableName, "connectionDesignation");
            FunctionDefCategory = new TableColumnKey(TableName, "functiondefcategory");
            FunctionDefId = new TableColumnKey(TableName, "functiondefid");
            FunctionDefGroup = new TableColumnKey(TableName, "functiondefgroup");
            // FunctionDefCharacteristic is the only FunctionDef key whose column lacks the
            // "functiondef" prefix; it reads "characteristics".
            FunctionDefCharacteristic = new TableColumnKey(TableName, "characteristics");
            Idx1 = new TableColumnKey(TableName, "idx1");
            TerminalNumber = new TableColumnKey(TableName, "terminalNr");
            HpdLink = new TableColumnKey(TableName, "hpdlink");
        }
        public TableColumnKey Id { get; }
        public TableColumnKey Position { get; }        
        public TableColumnKey VariantId { get; }
        public TableColumnKey ConnectionDesignation { get; }
        public TableColumnKey FunctionDefCategory { get; }
        public TableColumnKey FunctionDefId { get; }
        public TableColumnKey FunctionDefGroup { get; }
        public TableColumnKey FunctionDefCharacteristic { get; }
        public TableColumnKey Idx1 { get; }
        public TableColumnKey TerminalNumber { get; }
        public TableColumnKey HpdLink { get; }
    }
}
