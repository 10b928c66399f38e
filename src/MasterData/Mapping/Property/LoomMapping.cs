/*
 * Surface-protection mapping that adds loom deviation and diameter as plain property rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class LoomMapping : SurfProtectionMapping
    {
        public LoomMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_LOOM_DEVIATION));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_DIAMETER));
        }
    }
}
