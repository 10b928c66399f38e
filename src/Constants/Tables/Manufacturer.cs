/*
 * Describes the manufacturer table: an identity id and a name, which the Hpd create script makes
 * unique through the _name index.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Manufacturer : Table
    {
        public Manufacturer(string prefix) : base(prefix, "manufacturer")
        {
            Id = new TableColumnKey(TableName, "id");
            Name = new TableColumnKey(TableName, "name");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey Name { get; }
    }
}
