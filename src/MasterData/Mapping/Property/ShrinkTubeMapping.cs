/*
 * Adds ART_NR, SHRINK_RATIO and PROTECTION_SPECIFICATION rows to the surface protection rows.
 * Through SurfProtectionMapping it also inherits IsCountableInUnits as true, so any base
 * constructor that reads that flag picks the per-unit price.
 */
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.GenericDataObjects;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.PlatformCore;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class ShrinkTubeMapping : SurfProtectionMapping
    {
        public ShrinkTubeMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.ART_NR));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.SHRINK_RATIO));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.PROTECTION_SPECIFICATION));
        }
    }
}
