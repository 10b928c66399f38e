/*
 * HPD-specific label mapping that adds comment, label type and long text as plain property rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class LabelMapping : HpdSpecificPartsMapping
    {
        public LabelMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_LABEL_COMMENT));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_LABEL_TYPE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_LONG_TEXT));
        }
    }
}
