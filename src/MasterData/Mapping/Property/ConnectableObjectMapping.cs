/*
 * Connector-base mapping whose pin-count row is built from the caller's dictionary mapping
 * categories to function-definition ids.
 */
using System.Collections.Generic;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class ConnectableObjectMapping : ConnectorBaseMapping
    {
        public ConnectableObjectMapping(Dictionary<FuncDefCategory, List<FuncDefId>> supportedRowTypes)
        {
            _mappingRows.Add(new FuncTemplateCountPinsMappingRow(supportedRowTypes));
        }
    }
}
