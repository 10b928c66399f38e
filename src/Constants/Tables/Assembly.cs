/*
 * Names the Assembly table's columns as keys fixed at construction, and several property names
 * differ from their column names.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Assembly : Table
    {
        public Assembly(string prefix) : base(prefix, "Assembly")
        {
            Id = new TableColumnKey(TableName, "id");
            // Position maps to "pos", while PositionNumber further down maps to a separate column,
            // "posnr"; the two are different keys.
            Position = new TableColumnKey(TableName, "pos");
            // VariantId reads the "variant" column, and ParentVariant reads "parentvariant".
            VariantId = new TableColumnKey(TableName, "variant");
            Count = new TableColumnKey(TableName, "count");
            PartNumber = new TableColumnKey(TableName, "partnr");
            ParentVariant= new TableColumnKey(TableName, "parentvariant");
            AdditionalText = new TableColumnKey(TableName, "additionaltext");
            PositionNumber = new TableColumnKey(TableName, "posnr");
        }
        /// <summary>
        /// All keys are get-only, so an instance's column mapping cannot change after construction.
        /// </summary>
        public TableColumnKey Id { get; }
        public TableColumnKey Position { get; }        
        public TableColumnKey VariantId { get; }
        public TableColumnKey Count { get; }
        public TableColumnKey PartNumber { get; }
        public TableColumnKey ParentVariant { get; }
        public TableColumnKey AdditionalText { get; }
        public TableColumnKey PositionNumber { get; }
    }
}
