/*
 * Connector mapping that adds a pin-count row over pin base entities. Through the SetGenderMapping
 * override, it also adds a gender row wherever the base class calls that hook.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class ConnectorMapping : ConnectorBaseMapping
    {
        public ConnectorMapping()
        {
            _mappingRows.Add(new FuncTemplateCountPinsMappingRow(FuncTemplateRowTypes.FuncTemplatePinBaseEntity));
        }

        protected override void SetGenderMapping()
        {
            _mappingRows.Add(new GenderMappingRow());
        }
    }
}
