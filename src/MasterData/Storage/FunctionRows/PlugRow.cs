/*
 * Row data for plug-style function templates, holding the function definition identifiers and the
 * list of connection point designations.
 */
using System.Collections.Generic;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    public class PlugRow: MasterDataFuncTemplateRow
    {
        /// <summary>
        /// The four function definition values start at -1 rather than 0 until they are assigned.
        /// </summary>
        public int FunctionDefinitionCategory = -1;
        public int FunctionDefinitionGroup = -1;
        public int FunctionDefinitionId = -1;
        public int FunctionDefinitionRowOrder = -1;

        public PlugRow(List<string> guids): base(guids)
        {
            // The list is created here, so designations can be added without a null check.
            ConnectionPointDesignations = new List<string>();
        }
        public List<string> ConnectionPointDesignations { get; set; }
    }
}
