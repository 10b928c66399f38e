/*
 * Storage logic for a simple component of a given category. The category selects the
 * function-definition category, the default group depends on the connection-point count, and the
 * row-type map has two entries.
 */
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.Storage;
using System.Linq;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public class StorageLogicForSimpleComponent : StorageLogicForSpecialComponents
    {
        private readonly CategoryType _category;

        public StorageLogicForSimpleComponent(CategoryType category)
        {
            _category = category;
        }

        protected override FuncDefCategory FunctionDefCategory
        {
            // The first key of the category's template map is used; if the map is empty, the enum
            // default is returned.
            get { return FuncTemplateRowTypes.GetCorrespondingFunctionTemplates(_category).Keys.FirstOrDefault(); }
        }

        /// <summary>
        /// Two connection points give group 1 and three give group 2. Any other count, including
        /// the default -1, gives 99.
        /// </summary>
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
            // Produces {1 → 1020, 2 → 1030}.
            return GetSimpleFunctionRowTypeDict(2);
        }
    }
}
