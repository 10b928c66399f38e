/*
 * Extends connector storage logic for terminals by carrying a terminal Level through every path
 * the base class drives. Level is kept in the function template Idx1 column when CPM rows are
 * built or updated and read back into TerminalRow.Level. From there it reaches new, updated,
 * copied and gap-filled parts. Each override calls the base method first and then adds Level on
 * top. The class also fixes the function definition category to Terminal, the default group to 3,
 * and a terminal row-type table.
 */
using System.Collections.Generic;
using System.Data;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.QueryBuilders;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    /// <summary>
    /// StorageLogicForTerminal
    /// </summary>
    public class StorageLogicForTerminal : StorageLogicForConnector
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StorageLogicForTerminal"/> class.
        /// </summary>
        /// <param name="isSuperPin">if set to <c>true</c> [is super pin].</param>
        public StorageLogicForTerminal(bool isSuperPin = false) :base(isSuperPin) 
        {
        }      

        internal override SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position, int hpdLink, PinInfo part)
        {
            var baseSqlData = base.GetDefaultCpmRow(cpmPartId, cpmVariantId, position, hpdLink, part);
            // Added after the base call, so Idx1 sits beside the common columns the base row
            // already holds.
            baseSqlData.Add(Cpm.FunctionTemplate.Idx1, part.Level);
            return baseSqlData;
        }

        internal override SqlData UpdateCpmRow(IDbTransaction transaction, MappingInfoRecord mir, int position, PinInfo part)
        {
            var baseSqlData = base.UpdateCpmRow(transaction, mir, position, part);
            baseSqlData.Add(Cpm.FunctionTemplate.Idx1, part.Level);
            return baseSqlData;
        }

        /// <summary>
        /// When no instance is passed, a TerminalRow is created. Level is set only if the instance
        /// is a TerminalRow, and the base method then fills the shared fields.
        /// </summary>
        protected override MasterDataRow GetMasterDataRow(SqlData record, List<string> guids, MasterDataRow createdConcreteInstance = null)
        {
            if (createdConcreteInstance == null)
                createdConcreteInstance = new TerminalRow(guids);

            if (createdConcreteInstance is TerminalRow terminal)
            {
                terminal.Level = record[Cpm.FunctionTemplate.Idx1].ToString();
            }

            return base.GetMasterDataRow(record, guids, createdConcreteInstance);
        }

        /// <summary>
        /// New default parts get Level "1".
        /// </summary>
        protected override PinInfo GetDefaultHpdPart(MasterDataRow p8PartData)
        {
            var part = base.GetDefaultHpdPart(p8PartData);
            part.Level = "1";
            return part;
        }
        protected override void UpdatePartProperties(PinInfo updatedPart, MasterDataRow p8Part)
        {
            base.UpdatePartProperties(updatedPart, p8Part);
            // The cast requires p8Part to be a TerminalRow, as GetMasterDataRow produces here, and
            // throws InvalidCastException for any other row type.
            var terminalrow = (TerminalRow)p8Part;
            updatedPart.Level = terminalrow.Level;
        }

        protected override void FillMissingDataFromCpm(MasterDataFuncTemplateRow row, PinInfo part)
        {
            base.FillMissingDataFromCpm(row, part);
            // Only an exactly empty Level is filled from the row; any other value, including null,
            // is kept as it is.
            if (part.Level == "")
            {
                var terminal = (TerminalRow)row;
                part.Level = terminal.Level;
            }
        }

        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.Terminal;
        /// <summary>
        /// Always 3, whatever numberOfCpds is passed.
        /// </summary>
        protected override int DefaultFuncDefGroup(int numberOfCpds = -1) => 3;

        /// <summary>
        /// If the group differs and no match was found, the id is reset to the default. For
        /// example, groups 3 and 5 with found false give FunctionId = DefaultFuncDefId. Otherwise
        /// groupAndId is returned unchanged.
        /// </summary>
        protected override FuncDefGroupAndId GetFuncDefId(FuncDefGroupAndId funcDefGroupAndId, FuncDefGroupAndId groupAndId, bool found)
        {
            if (groupAndId.FunctionGroup != funcDefGroupAndId.FunctionGroup &&
                !found)
            {
                groupAndId.FunctionId = DefaultFuncDefId;
            }

            return groupAndId;
        }

        protected override void AddDefaultFuncDef(SqlData data, int cpdCount)
        {
            var funcDefGroupAndId = new FuncDefGroupAndId
            {
                FunctionId = DefaultFuncDefId,
                FunctionGroup = DefaultFuncDefGroup(),
            };
            // Goes through AddFuncDef so the default pair gets the same cpdCount adjustment as any
            // other pair.
            AddFuncDef(data, funcDefGroupAndId, cpdCount);
        }

        protected override void AddFuncDef(SqlData data, FuncDefGroupAndId ftGroupAndId, int cpdCount)
        {
            // The pair is passed by ref, so whatever GetFuncDefGroupAndId sets for cpdCount is
            // what gets written to both columns.
            GetFuncDefGroupAndId(cpdCount, ref ftGroupAndId);
            data.Add(Cpm.FunctionTemplate.FunctionDefGroup, ftGroupAndId.FunctionGroup);
            data.Add(Cpm.FunctionTemplate.FunctionDefId, ftGroupAndId.FunctionId);
        }

        /// <summary>
        /// Builds a new bidirectional table on each call, so lookups can go from key to value or
        /// from value to key.
        /// </summary>
        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict() =>
            new DictionaryBidirectional<int, int>
            {
                {4, 1010},
                {6, 1020},
                {8, 1030},
                {10, 1040},
                {16, 1050},
                {12, 1060},
                {18, 1070},
                {14, 1080},
                {20, 1090},
                {3, 2010},
                {5, 2020},
                {7, 2030},
                {9, 2040},
                {15, 2050},
                {11, 2060},
                {17, 2070},
                {13, 2080},
                {19, 2090}
            };

        protected override PinInfo CopyHpdPart(PinInfo oldPart)
        {
            var newPin = base.CopyHpdPart(oldPart);
            // Level is copied explicitly, because the base copy is extended here rather than
            // replaced.
            newPin.Level = oldPart.Level;
            return newPin;
        }
    }
}
