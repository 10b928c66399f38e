/*
 * Adds HFE, WIDTH and COLOR rows after the surface protection rows, and inherits
 * IsCountableInUnits as true from SurfProtectionMapping.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class WrapTapeMapping : SurfProtectionMapping
    {
        public WrapTapeMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.HFE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.WIDTH));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.COLOR));
        }
    }
}
