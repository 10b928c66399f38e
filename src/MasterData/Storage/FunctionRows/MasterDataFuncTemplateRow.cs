using System.Collections.Generic;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    /// <summary>
    /// Base for rows stored as function templates, adding the template position and the HPD link to
    /// the common row data.
    /// </summary>
    public class MasterDataFuncTemplateRow: MasterDataRow
    {
        /// <summary>
        /// The identity list is passed through unchanged; the first entry becomes Guid.
        /// </summary>
        public MasterDataFuncTemplateRow(List<string> guids) : base(guids)
        {
        }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the HPD link.
        /// </summary>
        /// <value>The HPD link.</value>
        public int HpdLink { get; set; }
    }
}
