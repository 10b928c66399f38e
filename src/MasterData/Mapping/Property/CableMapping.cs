/*
 * Cable mapping that adds bending radius, an outer-diameter SI row with DBStrLen 16, and cable
 * type. It also overrides the conductor-count hook to add a filtered count row.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CableMapping : CableBaseMapping
    {
        public CableMapping()
        {
            _mappingRows.Add(new BendingRadiusMappingRow());
            _mappingRows.Add(new SIValueMappingRow(MappingBase.Cpm.Variant.OuterDiameter, FLEX_PROPERTY.T99RM_DIAMETER,
                UNIT_CLASS.SmallLength, UNIT.DIMENSIONLESS) { DBStrLen = 16 });
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_CABLE_TYPE));
        }

        /// <summary>
        /// Runs from the CableBaseMapping constructor, before CableMapping's own rows are added.
        /// </summary>
        protected override void SetFuncTemplateRowCount()
        {
            _mappingRows.Add(new FuncTemplateCountMappingRow(FuncTemplateRowTypes.FuncTemplateWire,
                FLEX_PROPERTY.T99RM_NUMBER_OF_CONDUCTORS)
            {
                Filter = (ft, functionTemp) =>
                {
                    // The cable can shield a connection or the cable itself.
                    // If the connections is null or empty the cable shields itself.
                    string connNumber = ft[MappingBase.Cpm.FunctionTemplate.ConnectionDesignation] as string;
                    // The as cast turns a non-string value into null, and a null value also yields
                    // true here.
                    if (connNumber.IsNullOrWhiteSpace())
                        return true;

                    // Returns true only if no row's non-blank Idx1 equals this designation,
                    // compared ordinally. For example, designation "X3" against Idx1 values "X1",
                    // "" and "X3" gives false. An empty collection gives true.
                    return functionTemp.Select(funcTemp => funcTemp[MappingBase.Cpm.FunctionTemplate.Idx1] as string)
                        .Where(shieldedBy => !shieldedBy.IsNullOrWhiteSpace())
                        .All(shieldedBy => !shieldedBy.Equals(connNumber));
                }
            }
            );
        }
    }
}
