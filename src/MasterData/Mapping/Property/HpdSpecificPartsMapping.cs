/*
 * Weight mapping for HPD-specific parts. Both branches read the part's Weight column and use the
 * same converters; they differ only in target property, unit class and unit.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class HpdSpecificPartsMapping : ManufacturingMapping
    {
        protected override void MapWeight()
        {
            if (IsCountableInUnits)
            {
                // Countable parts map weight as mass per length with no unit, while all other
                // parts map it as mass in kilograms.
                _mappingRows.Add(new SIValueMappingRow(MappingBase.Cpm.Part.Weight, FLEX_PROPERTY.T99RM_WEIGHT,
                    UNIT_CLASS.MassPerLength, UNIT.DIMENSIONLESS, Convertors.DoubleWithUnitToVHDouble,
                    Convertors.VHDoubleToDoubleInUnit));
            }
            else
            {
                _mappingRows.Add(new SIValueMappingRow(MappingBase.Cpm.Part.Weight, FLEX_PROPERTY.T99RM_WEIGHTG,
                    UNIT_CLASS.Mass, UNIT.KG, Convertors.DoubleWithUnitToVHDouble, Convertors.VHDoubleToDoubleInUnit));
            }
        }
    }
}
