/*
 * Fuse storage logic that maps a pin count to a function-definition group and each group to a
 * template row type. 2, 4, 6 or 8 pins give groups 1 to 4, with row types 1020, 1040, 1060 and
 * 1080. Any other count gives group 99, which has no row-type entry.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    using QUADATO.Harness.Common;
    using QUADATO.Harness.Core.Collections;
    using QUADATO.Harness.PlatformCore.Enums;

    public class StorageLogicForFuse : StorageLogicForSpecialComponents
    {
        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.Fuse;

        protected override int DefaultFuncDefGroup(int numberOfCpds = -1)
        {
            switch (numberOfCpds)
            {
                case 2: return 1;
                case 4: return 2;
                case 6: return 3;
                case 8: return 4;
                default: return 99;
            }
        }

        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            var dict = new DictionaryBidirectional<int, int>
            {
                {1, 1020},
                {2, 1040},
                {3, 1060},
                {4, 1080}
            };
            return dict;
        }
    }
}
