/*
 * Adds plain property rows for PC_DIAMETER, COLOR and MATERIAL_DESCRIPTION after the rows from
 * HpdSpecificPartsMapping's constructor.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class TieMapping : HpdSpecificPartsMapping
    {
        public TieMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.PC_DIAMETER));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.COLOR));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.MATERIAL_DESCRIPTION));
        }
    }
}
