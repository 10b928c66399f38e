/*
 * Configures special-component storage for splices. It picks a default function-definition group
 * from the connection point count and builds its row type map from two fixed arguments.
 */
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.PlatformCore.Enums;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public class StorageLogicForSplice : StorageLogicForSpecialComponents
    {
        protected override FuncDefCategory FunctionDefCategory => FuncDefCategory.Splice;

        /// <summary>
        /// Counts 2, 3 and 4 give groups 1, 2 and 3. Any other count, including the default
        /// argument of -1, gives 99.
        /// </summary>
        protected override int DefaultFuncDefGroup(int numberOfCpds = -1)
        {
            switch (numberOfCpds)
            {
                case 2:
                    return 1;
                case 3:
                    return 2;
                case 4:
                    return 3;
                default:
                    return 99;
            }
        }

        protected override DictionaryBidirectional<int, int> GetFuncRowTypeDict()
        {
            return GetSimpleFunctionRowTypeDict(3, 2);
        }
    }
}
