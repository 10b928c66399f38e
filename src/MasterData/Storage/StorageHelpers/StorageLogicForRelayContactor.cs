/*
 * Relay and contactor storage logic built on StorageLogicForNamelessCO. It carries each pin's
 * ContactCoilIndex through every conversion: it is written to Cpm Idx1 when a CPM row is created
 * or updated, read back into a RelayContactorRow, copied into the PinInfo on update, filled from
 * CPM when empty, and copied with an HPD part. 2, 3 or 4 pins give groups 1 to 3, with row types
 * 1020, 1030 and 1040; any other count gives 99.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    using QUADATO.Harness.Common;
    using QUADATO.Harness.Core;
    using QUADATO.Harness.Core.Collections;
    using QUADATO.Harness.Core.LibEntities;
    using QUADATO.Harness.PlatformCore.Enums;
    using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
    using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
    using System.Collections.Generic;
    using System.Data;

    public class StorageLogicForRelayContactor : StorageLogicForNamelessCO
    {
        public StorageLogicForRelayContactor(bool rapid = false)
            : base(rapid)
        { }

        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.RelayContactor;

        protected override int DefaultFuncDefGroup(int numberOfCpds = -1) 
        {
            switch (numberOfCpds)
            {
                case 2: return 1;
                case 3: return 2;
                case 4: return 3;
                default: return 99;
            }
        }

        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            var dict = new DictionaryBidirectional<int, int>
            {
                {1, 1020 },
                {2, 1030 },
                {3, 1040 }
            };
            return dict;
        }

        internal override SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position, int hpdLink, PinInfo part)
        {
            var ret = base.GetDefaultCpmRow(cpmPartId, cpmVariantId, position, hpdLink, part);
            ret.Add(Cpm.FunctionTemplate.Idx1, part.ContactCoilIndex);
            return ret;
        }

        internal override SqlData UpdateCpmRow(IDbTransaction transaction, MappingInfoRecord mir, int position, PinInfo part)
        {
            var ret = base.UpdateCpmRow(transaction, mir, position, part);
            ret.Add(Cpm.FunctionTemplate.Idx1, part.ContactCoilIndex);
            return ret;
        }

        /// <summary>
        /// A RelayContactorRow is created when the caller passes none, so the base class fills the
        /// common fields on the subclass instance. Idx1 is stored as its string form.
        /// </summary>
        protected override MasterDataRow GetMasterDataRow(SqlData record, List<string> guids, MasterDataRow createdConcreteInstance = null)
        {
            if (createdConcreteInstance == null)
                createdConcreteInstance = new RelayContactorRow(guids);
            if (createdConcreteInstance is RelayContactorRow rco)
            {
                rco.ContactCoilIndex = record[Cpm.FunctionTemplate.Idx1].ToString();
            }
            return base.GetMasterDataRow(record, guids, createdConcreteInstance);
        }

        protected override void UpdatePartProperties(PinInfo updatedPart, MasterDataRow p8Part)
        {
            base.UpdatePartProperties(updatedPart, p8Part);
            // The cast requires p8Part to be a RelayContactorRow, which GetMasterDataRow produces;
            // any other row type throws InvalidCastException.
            updatedPart.ContactCoilIndex = ((RelayContactorRow)p8Part).ContactCoilIndex;
        }

        protected override void FillMissingDataFromCpm(MasterDataFuncTemplateRow row, PinInfo part)
        {
            base.FillMissingDataFromCpm(row, part);
            // Only the empty string triggers the copy, so a null index is left as it is.
            if (part.ContactCoilIndex == "")
                part.ContactCoilIndex = ((RelayContactorRow)row).ContactCoilIndex;
        }
        protected override PinInfo CopyHpdPart(PinInfo oldPart)
        {
            var newPart = base.CopyHpdPart(oldPart);
            newPart.ContactCoilIndex = oldPart.ContactCoilIndex;
            return newPart;
        }
    }
}
