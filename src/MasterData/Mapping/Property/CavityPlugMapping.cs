/*
 * HPD-specific part mapping that adds one plain property row for the HPD color.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CavityPlugMapping : HpdSpecificPartsMapping
    {
        public CavityPlugMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_COLOR));
        }
    }
}
