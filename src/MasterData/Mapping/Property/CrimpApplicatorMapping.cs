/*
 * HPD-specific mapping for crimp applicators that adds three plain comment property rows, in
 * order, after the base rows.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CrimpApplicatorMapping : HpdSpecificPartsMapping
    {
        public CrimpApplicatorMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_CRIMPAP_COMMENT1));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_CRIMPAP_COMMENT2));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_HPD_CRIMPAP_COMMENT3));
        }
    }
}
