/*
 * Special-component mapping that adds tolerance and resistance property rows after the base rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class ResistorMapping : SpecialComponentMapping
    {
        public ResistorMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_TOLERANCE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_RESISTANCE));
        }
    }
}
