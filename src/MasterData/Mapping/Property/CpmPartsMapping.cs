/*
 * Chooses the weight row by IsCountableInUnits. Countable parts, such as cables, map the variant
 * cable weight as mass per length. All other parts map part weight as a mass in kilograms with
 * explicit converters.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CpmPartsMapping : ManufacturingMapping
    {
        protected override void MapWeight()
        {
            // Subclasses override IsCountableInUnits with a constant, so reading it during base
            // construction still gives the right branch.
            if (IsCountableInUnits)
            {
                _mappingRows.Add(new SIValueMappingRow(MappingBase.Cpm.Variant.CableWeight, FLEX_PROPERTY.T99RM_WEIGHT,
                    UNIT_CLASS.MassPerLength, UNIT.DIMENSIONLESS) { DBStrLen = 10 });
            }
            else
            {
                _mappingRows.Add(new SIValueMappingRow(MappingBase.Cpm.Part.Weight, FLEX_PROPERTY.T99RM_WEIGHTG,
                    UNIT_CLASS.Mass, UNIT.KG, Convertors.DoubleWithUnitToVHDouble, Convertors.VHDoubleToDoubleInUnit));
            }
        }
    }
}
