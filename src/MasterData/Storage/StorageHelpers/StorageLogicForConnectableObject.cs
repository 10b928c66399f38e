/*
 * Extends the nameless CO storage logic so that each step carrying a pin part to or from storage
 * also carries its plug designation, which is kept in the Cpm function template's TerminalNumber
 * column. The base class builds and updates CPM rows, reads stored rows, fills gaps and copies HPD
 * parts, and each override here adds that one field on top. The default function definition group
 * is fixed at 1.
 */
using System.Collections.Generic;
using System.Data;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    /// <summary>
    /// Default functionality for CO
    /// </summary>
    public class StorageLogicForConnectableObject : StorageLogicForNamelessCO
    {
        public StorageLogicForConnectableObject(bool rapid = false) : base(rapid)
        {
        }

        internal override SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position, int hpdLink, PinInfo part)
        {
            var defaultCpmRow = base.GetDefaultCpmRow(cpmPartId, cpmVariantId, position, hpdLink, part);
            // The base row is built first, so the plug designation overwrites any TerminalNumber
            // value the base may have set.
            defaultCpmRow[Cpm.FunctionTemplate.TerminalNumber] = part.PlugDesignation;
            return defaultCpmRow;
        }

        internal override SqlData UpdateCpmRow(IDbTransaction transaction, MappingInfoRecord mir, int position, PinInfo part)
        {
            var defaultCpmRow = base.UpdateCpmRow(transaction, mir, position, part);
            defaultCpmRow[Cpm.FunctionTemplate.TerminalNumber] = part.PlugDesignation;
            return defaultCpmRow;
        }

        protected override MasterDataRow GetMasterDataRow(SqlData record, List<string> guids, MasterDataRow createdConcreteInstance = null)
        {
            if (createdConcreteInstance == null)
            {
                // When no derived instance is passed in, a PlcRow is created so the base can fill
                // its common fields. A caller-supplied instance must also be a PlcRow for the cast
                // below to succeed.
                createdConcreteInstance = new PlcRow(guids);
            }

            ((PlcRow)createdConcreteInstance).PlugDesignation = record[Cpm.FunctionTemplate.TerminalNumber].ToString();
            return base.GetMasterDataRow(record, guids, createdConcreteInstance);
        }

        protected override void UpdatePartProperties(PinInfo updatedPart, MasterDataRow p8Part)
        {
            base.UpdatePartProperties(updatedPart, p8Part);
            updatedPart.PlugDesignation = ((PlcRow)p8Part).PlugDesignation;
        }

        protected override void FillMissingDataFromCpm(MasterDataFuncTemplateRow row, PinInfo part)
        {
            base.FillMissingDataFromCpm(row, part);
            // Only an empty string counts as missing here, so a null designation is left
            // unchanged.
            if (part.PlugDesignation == "")
            {
                part.PlugDesignation = ((PlcRow)row).PlugDesignation;
            }
        }

        protected override PinInfo CopyHpdPart(PinInfo oldPart)
        {
            var updatedPart = base.CopyHpdPart(oldPart);
            updatedPart.PlugDesignation = oldPart.PlugDesignation;
            return updatedPart;
        }

        protected override int DefaultFuncDefGroup(int numberOfCpds = -1)
        {
            // The CPD count is ignored, so the result is 1 for any count.
            return 1;
        }
        
        protected override void AddDefaultFuncDef(SqlData data, int cpdCount)
        {
            // The group comes from the virtual DefaultFuncDefGroup, so a subclass override of it
            // also changes this group.
            var FuncDef = new StorageLogicForConnector.FuncDefGroupAndId()
            {
                FunctionId = DefaultFuncDefId,
                FunctionGroup = DefaultFuncDefGroup()
            };
            AddFuncDef(data, FuncDef, cpdCount);
        }
    }
}
