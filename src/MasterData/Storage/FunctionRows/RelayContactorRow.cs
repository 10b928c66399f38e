using System.Collections.Generic;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    /// <summary>
    /// Relay or contactor row: a plug row plus the contact coil index.
    /// </summary>
    public class RelayContactorRow: PlugRow
    {
        public RelayContactorRow(List<string> guids) : base(guids)
        {
        }

        /// <summary>
        /// Gets or sets the contact coil index
        /// </summary>
        /// <value>The contact coil index.</value>
        public string ContactCoilIndex { get; set; }
    }
}
