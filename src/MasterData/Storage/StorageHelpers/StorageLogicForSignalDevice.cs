/*
 * Storage logic for signal devices such as buzzers, bells, horns and sirens. 2 or 3 pins give
 * groups 1 and 2, with row types 1020 and 1030. Any other count gives group 99, which has no
 * row-type entry.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    using QUADATO.Harness.Common;
    using QUADATO.Harness.Core;
    using QUADATO.Harness.Core.Collections;
    using QUADATO.Harness.PlatformCore.Enums;

    public class StorageLogicForSignalDevice : StorageLogicForNamelessCO
    {
        public StorageLogicForSignalDevice(bool rapid = false)
            : base(rapid)
        { }

        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.SignalDevice;

        protected override int DefaultFuncDefGroup(int numberOfCpds = -1)
        {
            switch (numberOfCpds)
            {
                case 2: return 1;
                case 3: return 2;
                default: return 99;
            }
        }

        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            var dict = new DictionaryBidirectional<int, int>
            {
                {1, 1020 },
                {2, 1030 },
            };
            return dict;
        }
    }
}
