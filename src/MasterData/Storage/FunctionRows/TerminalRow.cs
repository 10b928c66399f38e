/*
 * Plug row for terminals, adding a Level string that StorageLogicForTerminal stores in the Idx1
 * column.
 */
using System.Collections.Generic;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    public class TerminalRow: PlugRow
    {
        /// <summary>
        /// The first guid in the list becomes the row's Guid.
        /// </summary>
        public TerminalRow(List<string> guids) : base(guids)
        {
        }

        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>The level.</value>
        public string Level { get; set; }
    }
}
