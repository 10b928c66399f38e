/*
 * Surface-protection mapping that adds part number, diameter, temperature range and 3D-parts
 * material as plain property rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class FlexTubeMapping : SurfProtectionMapping
    {
        public FlexTubeMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_PART_NO));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_DIAMETER));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_TEMPERATURE_RANGE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY._3DPARTS_MATERIAL));
        }
    }
}
