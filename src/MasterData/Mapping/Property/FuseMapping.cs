/*
 * Special-component mapping that adds current and fuse time property rows after the base rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class FuseMapping : SpecialComponentMapping
    {
        public FuseMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_CURRENT));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_FUSE_TIME));
        }
    }
}
