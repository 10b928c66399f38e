/*
 * Shield function-template row for cables. It is built on the wire-shield row type and the
 * electrical shield-advanced definition, but its overrides read and write nothing.
 */
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.Alternatives;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    internal class CableMappingRow : FuncTemplateMappingRowBase
    {
        public CableMappingRow()
            : base(FuncTemplateRowTypes.FuncTemplateWireShield, Cpm.FunctionTemplate.AllColumns,
                new FuncTemplateRowDef(FuncDefCategory.Electrical, FuncDefGroup.Shield, FuncDefId.ShieldAdvanced))
        {
        }

        public override bool GetDataForFuncTemplate(GenericPart part, out object data)
        {
            // Supplies null data and reports success.
            data = null;
            return true;
        }

        public override bool FillGenericPart(GenericPart part, MasterDataProcessorDict dataDict, object data)
        {
            return false;
        }

        /// <summary>
        /// Returns true without touching dataDict or part, so it never stops the Map chain; RevMap
        /// is inherited.
        /// </summary>
        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            return true;
        }
    }
}
