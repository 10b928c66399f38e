/*
 * Pin-base mapping for special components: long text, part number, and a pin-count row over pin
 * base entities. These rows come before any that a subclass, such as a fuse or resistor mapping,
 * adds.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class SpecialComponentMapping : PinBaseMapping
    {
        public SpecialComponentMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_LONG_TEXT));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_PART_NO));
            _mappingRows.Add(new FuncTemplateCountPinsMappingRow(FuncTemplateRowTypes.FuncTemplatePinBaseEntity));
        }
    }
}
