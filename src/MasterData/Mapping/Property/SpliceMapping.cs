/*
 * Adds COLOR_CODE and PART_NUMBER rows after those from SpecialComponentMapping's constructor, so
 * they run last in Map and RevMap.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class SpliceMapping : SpecialComponentMapping
    {
        public SpliceMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.COLOR_CODE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.PART_NUMBER));
        }
    }
}
