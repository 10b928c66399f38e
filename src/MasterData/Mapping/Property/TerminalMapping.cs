/*
 * Adds a pin count row to the connector rows. It totals the pins of the function templates
 * selected by FuncTemplatePinBaseEntity, writes PIN_COUNT, and runs after the SEAL and gender
 * rows.
 */
using QUADATO.Harness.Core;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.GenericDataObjects;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.PlatformCore;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class TerminalMapping : ConnectorBaseMapping
    {
        public TerminalMapping()
        {
            _mappingRows.Add(new FuncTemplateCountPinsMappingRow(FuncTemplateRowTypes.FuncTemplatePinBaseEntity));
        }
    }
}
