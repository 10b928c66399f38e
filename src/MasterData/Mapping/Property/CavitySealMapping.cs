/*
 * HPD-specific part mapping that adds part-number and HPD color property rows after any rows its
 * base constructors add.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CavitySealMapping : HpdSpecificPartsMapping
    {
        public CavitySealMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_PART_NO));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_COLOR));
        }
    }
}
