/*
 * Adds COLOR, NAME and PITCH rows after those set up by CableBaseMapping's constructor. They
 * therefore run last in Map and RevMap and are skipped if an earlier row fails.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Common;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.Core.Settings;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class RibbonCableMapping : CableBaseMapping
    {
        public RibbonCableMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.COLOR));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.NAME));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.PITCH));

        }       
    }
}
