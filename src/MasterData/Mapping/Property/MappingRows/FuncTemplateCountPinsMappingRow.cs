/*
 * Counts a part's pins from its function templates and stores the total in PIN_COUNT. Templates
 * are filtered by the definition IDs given to the base. Each template contributes its definition's
 * pin count, or, for variable definitions, the number of its connection points.
 */
using System;
using System.Collections.Generic; 
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core; 
using QUADATO.Harness.Core.Library; 
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.Constants;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    public class FuncTemplateCountPinsMappingRow : FuncTemplateCountMappingRow
    {
        public FuncTemplateCountPinsMappingRow(Dictionary<FuncDefCategory, List<FuncDefId>> definitionIDs)
            : base(definitionIDs, FLEX_PROPERTY.PIN_COUNT)
        {
        }

        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            IEnumerable<SqlData> funcTemplates = dataDict.GetFilteredFunctionTemplates(_definitionIDs);
            int count = 0;
            foreach (var funcTemplate in funcTemplates)
            {
                // A column that is missing or not a short becomes -1.
                var defCategory = funcTemplate[Cpm.FunctionTemplate.FunctionDefCategory] as short? ?? -1;
                var defGroup = funcTemplate[Cpm.FunctionTemplate.FunctionDefGroup] as short? ?? -1;
                var defId = funcTemplate[Cpm.FunctionTemplate.FunctionDefId] as short? ?? -1;
                var fd = FunctionDefinitionFactory.GetFunctionDefinition(defCategory, defGroup, defId, true);
                // A definition that cannot be resolved is reported and contributes nothing to the
                // count.
                if (fd == null)
                {
                    RedPillMod.Fail("dev.maintainer", "Function definition obtained from platform is invalid! ");
                    continue;
                }
                if (fd.IsVariable)
                {
                    // Split keeps empty entries, so two separators give three points, and a
                    // missing or empty designation still counts as one.
                    var connPoints = (funcTemplate[Cpm.FunctionTemplate.ConnectionDesignation] as String ?? String.Empty).Split(MasterDataConstants.CpmConnPointSeparator.ToOneItemArray(), StringSplitOptions.None);
                    count += connPoints.Length;
                    continue;
                }
                // Example: a fixed template with PinCountConductorWire 2 plus a variable one whose
                // designation has one separator gives 4.
                count += fd.PinCountConductorWire;
            }

            // With no matching templates this stores 0; Map always returns true.
            var value = new ValueHolder(count, count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            part.Properties[_destination] = new QUADATO.Harness.Core.Props.Property(_destination, value);
            return true;
        }
    }
}
