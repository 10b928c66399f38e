/*
 * Configures connectable-object storage for the Motor function-definition category. It supplies
 * the fixed bidirectional table of function row type pairs that the base class uses.
 */
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions.Abstractions;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public class StorageLogicForMotors : StorageLogicForConnectableObject
    {
        public StorageLogicForMotors(bool rapid = false) : base(rapid) { }

        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.Motor;

        /// <summary>
        /// Builds a new bidirectional map on each call; each key and each value occurs once, so the
        /// map can be looked up from either side.
        /// </summary>
        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            return new DictionaryBidirectional<int, int>
            {
                {2, 1030},
                {3, 1040},
                {1, 2020},
                {4, 2040}
            };
        }
    }
}
