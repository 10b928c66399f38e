/*
 * Extends the pin rows with connector rows: after the base rows come SEAL and then the gender row,
 * which is added through an overridable hook.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.GenericDataObjects;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.MasterData;
using QUADATO.Harness.Core.Settings;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public abstract class ConnectorBaseMapping : PinBaseMapping
    {
        protected ConnectorBaseMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.SEAL));
            // This virtual call runs from the constructor, so an override executes before the
            // derived constructor body and cannot rely on state that body sets.
            SetGenderMapping();
        }

        protected virtual void SetGenderMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.GENDER));
        }
    }
}
