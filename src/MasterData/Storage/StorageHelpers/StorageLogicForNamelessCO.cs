/*
 * Adapts connector storage for connection objects whose rows carry no terminal number. It drops
 * the TerminalNumber column from every row that the base class builds for insert or update. It
 * copies plug-row function-definition data onto a PinInfo and gives it an empty designation list.
 * Function group and id are set from the connection point count.
 */
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public abstract class StorageLogicForNamelessCO : StorageLogicForConnector
    {
        private int _pinNo = 1;

        protected StorageLogicForNamelessCO(bool rapid = false) : base(rapid) { }

        internal override SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position, int hpdLink,
            PinInfo part)
        {
            // The base row is built in full first and the column is then removed, so the
            // TerminalNumber column is never written by an insert or update from this class.
            var data = base.GetDefaultCpmRow(cpmPartId, cpmVariantId, position, hpdLink, part);
            data.Remove(Cpm.FunctionTemplate.TerminalNumber);
            return data;
        }

        internal override SqlData UpdateCpmRow(System.Data.IDbTransaction transaction, MappingInfoRecord mir,
            int position, PinInfo part)
        {
            var data = base.UpdateCpmRow(transaction, mir, position, part);
            data.Remove(Cpm.FunctionTemplate.TerminalNumber);
            return data;
        }

        protected override void UpdatePartProperties(PinInfo updatedPart, MasterDataRow p8Part)
        {
            // A direct cast: any row that is not a PlugRow throws InvalidCastException here.
            var namelessRow = (PlugRow) p8Part;
            updatedPart.HpdLink = namelessRow.HpdLink;
            // Designations are reset to an empty list and are not taken from the row.
            updatedPart.ConnectionPointDesignations = new StringList();
            updatedPart.FunctionDefinitionCategory = namelessRow.FunctionDefinitionCategory;
            updatedPart.FunctionDefinitionGroup = namelessRow.FunctionDefinitionGroup;
            updatedPart.FunctionDefinitionId = namelessRow.FunctionDefinitionId;
            updatedPart.FunctionDefinitionRowOrder = namelessRow.FunctionDefinitionRowOrder;
        }

        protected override void BeforeUpdatePart(System.Collections.Generic.IEnumerable<PinInfo> hpdPartsList,
            System.Collections.Generic.IEnumerable<MasterDataRow> p8PartData)
        {
            var hpdList = new PinInfoList(hpdPartsList);
            // Records the lowest pin number for the empty name before rows are merged.
            _pinNo = hpdList.LowestPinNo("");
        }

        protected override void AddFuncDef(SqlData data, FuncDefGroupAndId ftGroupAndId, int cpdCount)
        {
            // The group and id are recomputed from cpdCount before they are written, and the
            // incoming values may be replaced; no category column is added here.
            GetFuncDefGroupAndId(cpdCount, ref ftGroupAndId);
            data.Add(Cpm.FunctionTemplate.FunctionDefGroup, ftGroupAndId.FunctionGroup);
            data.Add(Cpm.FunctionTemplate.FunctionDefId, ftGroupAndId.FunctionId);
        }
    }
}
