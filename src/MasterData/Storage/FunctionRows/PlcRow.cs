using System.Collections.Generic;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    /// <summary>
    /// PLC rows reuse the plug row layout and add a plug designation.
    /// </summary>
    public class PlcRow: PlugRow
    {
        public PlcRow(List<string> guids) : base(guids)
        {
        }

        /// <summary>
        /// Gets or sets the plug designation
        /// </summary>
        /// <value>The plug designation.</value>
        public string PlugDesignation { get; set; }
    }
}
