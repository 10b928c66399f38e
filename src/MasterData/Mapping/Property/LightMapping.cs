/*
 * Special-component mapping that adds luminous value and current property rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class LightMapping : SpecialComponentMapping
    {
        public LightMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_LUMINOUS_VALUE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_CURRENT));
        }
    }
}
