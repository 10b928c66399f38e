/*
 * Adds MATERIAL_DESCRIPTION, WIRELENGTH and DESIRED_ROLL_LENGTH rows for surface protection parts.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class SurfProtectionMapping : HpdSpecificPartsMapping
    {
        public SurfProtectionMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.MATERIAL_DESCRIPTION));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.WIRELENGTH));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.DESIRED_ROLL_LENGTH));
        }

        /// <summary>
        /// True makes any base constructor that reads this flag, as ManufacturingMapping's does,
        /// choose PRICE_PER_UNIT over PRICE.
        /// </summary>
        protected override bool IsCountableInUnits
        {
            get { return true; }
        }
    }
}
