/*
 * Storage logic for switches, sensors and push buttons, which the factory routes here for all
 * seven categories while the logic itself reports PushButton. The group number equals the pin
 * count for 2, 3 or 4 pins, and row types 1020, 1030 and 1040 are keyed by those numbers. Any
 * other count gives group 99, which has no row type.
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

    public class StorageLogicForSensorSwitchAndPushButton : StorageLogicForNamelessCO
    {

        public StorageLogicForSensorSwitchAndPushButton(bool rapid = false)
            : base(rapid)
        { }

        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.PushButton;

        protected override int DefaultFuncDefGroup(int numberOfCpds = -1)
        {
            switch (numberOfCpds)
            {
                case 2: return 2;
                case 3: return 3;
                case 4: return 4;
                default: return 99;
            }
        }

        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            var dict = new DictionaryBidirectional<int, int>
            {
                {2, 1020 },
                {3, 1030 },
                {4, 1040 }
            };
            return dict;
        }
    }
}
