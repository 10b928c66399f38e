/*
 * Adds five property rows shared by pin-based parts: article number, plating, function type,
 * material code and specification. They follow the rows from CpmPartsMapping's constructor.
 * ConnectorBaseMapping builds on this list, so these rows run before its SEAL and gender rows.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{ 
    public class PinBaseMapping : CpmPartsMapping
    {
        public PinBaseMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.ARTICLE_NUMBER));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.PLATING));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.FUNCTION_TYPE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.MATERIAL_CODE));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.SPECIFICATION));
        }
    }
}
