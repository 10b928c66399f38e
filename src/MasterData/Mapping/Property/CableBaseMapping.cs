/*
 * Cable part mapping that adds length and long-text rows, a conductor-count row, a cable row, and
 * a voltage SI row with DBStrLen 10.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CableBaseMapping : CpmPartsMapping
    {
        public CableBaseMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_LENGTH));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_LONG_TEXT));
            // This is a virtual call in the constructor, so an override runs here, before the
            // subclass's own constructor body, and must not rely on that subclass's fields.
            SetFuncTemplateRowCount();
            _mappingRows.Add(new CableMappingRow());
            _mappingRows.Add(new SIValueMappingRow(MappingBase.Cpm.Variant.Voltage, FLEX_PROPERTY.T99RM_VOLTAGE,
                UNIT_CLASS.Voltage, UNIT.DIMENSIONLESS) { DBStrLen = 10 });
        }

        protected override bool IsCountableInUnits => true;

        protected virtual void SetFuncTemplateRowCount()
        {
            _mappingRows.Add(new FuncTemplateCountMappingRow(FuncTemplateRowTypes.FuncTemplateWire,
                FLEX_PROPERTY.T99RM_NUMBER_OF_CONDUCTORS));
        }
    }
}
