/*
 * Adds four plain property rows: part number, wall thickness, surface coverage and material
 * composition. They come after any rows the SurfProtectionMapping constructor adds, because base
 * constructors run first.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class BraidedSleeveMapping : SurfProtectionMapping
    {
        public BraidedSleeveMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_PART_NO));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_WALL_THICKNESS));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_SURFACE_COVERAGE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_MATERIAL_COMPOSITION));
        }
    }
}
