/*
 * Builds the wire rows: cross-section, inner color, bending radius, outer diameter and voltage as
 * SI values, further property rows, wire color and HALOGEN_OFF. Wires are counted in units, so a
 * price row built from the flag targets the per-unit price.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class WireMapping : CpmPartsMapping
    {
        public WireMapping()
        {
            _mappingRows.Add(new WireCrossSecMappingRow());
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.INNER_COLOR));
            // On Map this row reads the outer diameter directly from the source data, so it does
            // not depend on the PC_DIAMETER row below it. Its RevMap does read PC_DIAMETER from
            // the part.
            _mappingRows.Add(new BendingRadiusMappingRow());
            // DBStrLen is set separately for each SI row: 16 here and 10 for voltage.
            _mappingRows.Add(new SIValueMappingRow(Cpm.Variant.OuterDiameter, FLEX_PROPERTY.PC_DIAMETER, Common.UNIT_CLASS.LENGTH, Common.UNIT.METER) { DBStrLen = 16 }); 
            _mappingRows.Add(new SIValueMappingRow(Cpm.Variant.Voltage, FLEX_PROPERTY.VOLTAGE, Common.UNIT_CLASS.ELECTRIC_POTENTIAL_DIFFERENCE, Common.UNIT.DIMENSIONLESS) { DBStrLen = 10});
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.RESISTANCE_PER_UNIT_LENGTH));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.INIT_PO));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.INDUKCNOST));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.KAPACITA));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.L_DIN));
            _mappingRows.Add(new WireColorMappingRow());
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.HALOGEN_OFF));
        }

        /// <summary>
        /// True selects PRICE_PER_UNIT wherever a base constructor reads this flag.
        /// </summary>
        protected override bool IsCountableInUnits
        {
            get { return true; }
        }
    }
}
