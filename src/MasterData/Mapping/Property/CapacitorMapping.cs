/*
 * Special-component mapping that adds capacity and voltage as plain property rows after the base
 * rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CapacitorMapping : SpecialComponentMapping
    {
        public CapacitorMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_CAPACITY));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_VOLTAGE));
        }
    }
}
