/*
 * Configures connectable-object storage for the PLC function-definition category. It supplies the
 * fixed bidirectional table of function row type pairs that the base class uses.
 */
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.PlatformCore.Enums;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public class StorageLogicForPlc : StorageLogicForConnectableObject
    {
        public StorageLogicForPlc(bool rapid = false) : base(rapid) { }

        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.PLC;

        /// <summary>
        /// Each key and each value is unique, so the pairs can be read in either direction.
        /// </summary>
        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            return new DictionaryBidirectional<int, int>
            {
                {1, 1010},
                {2, 2010},
                {4, 4010},
                {3, 3010}
            };
        }
    }
}
