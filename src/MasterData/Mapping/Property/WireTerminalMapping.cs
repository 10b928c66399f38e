/*
 * Adds six plain property rows, from ADDITIONAL_PARTS through ART_NR, after the rows from
 * ConnectorMapping's constructor. Each maps one property, and because Map and RevMap stop at the
 * first failing row, their position at the end means they are skipped whenever an earlier row
 * fails.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.Core.GenericDataObjects;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class WireTerminalMapping : ConnectorMapping
    {
        public WireTerminalMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.ADDITIONAL_PARTS));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.RETENTION_FORCE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.CONNECTION_TYPE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.STRIP_LENGTH));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.MECH_SECUR_ELEMENT));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.ART_NR));
        }
    }
}
