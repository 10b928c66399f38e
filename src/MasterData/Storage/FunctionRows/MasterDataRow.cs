using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    /// <summary>
    /// Common row data: the identity list, the primary Guid, the name and whether the row is new.
    /// </summary>
    public class MasterDataRow
    {
        public MasterDataRow(List<string> guids)
        {
            // The list is kept by reference, so later changes by the caller show through Guids.
            Guids = guids;
            // Guid is the first entry, or null when guids is null or empty; setting Guid later
            // does not update Guids.
            Guid = guids?.FirstOrDefault();
        }

        /// <summary>
        /// Gets or sets the guids.
        /// </summary>
        /// <value>The guids.</value>
        public List<string> Guids { get; set; }

        /// <summary>
        /// Gets or sets the row GUID.
        /// </summary>
        /// <value>The row GUID.</value>
        public string Guid { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether [new row].
        /// </summary>
        /// <value><c>true</c> if [new row]; otherwise, <c>false</c>.</value>
        public bool NewRow { get; set; }
    }
}
