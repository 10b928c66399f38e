using System.Collections.Generic;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    /// <summary>
    /// Row model for an assembly part; the identity list is handed to the base row unchanged.
    /// </summary>
    public class AssemblyRow: MasterDataRow
    {
        /// <summary>
        /// The first entry of guids becomes the row Guid; a null or empty list leaves Guid null.
        /// </summary>
        public AssemblyRow(List<string> guids) : base(guids)
        {
        }

        /// <summary>
        /// Gets or sets the part number.
        /// </summary>
        /// <value>The part number.</value>
        public string PartNumber { get; set; }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        /// <value>The quantity.</value>
        public int Quantity { get; set; }

        /// <summary>
        /// Gets or sets the parent variant.
        /// </summary>
        /// <value>The parent variant.</value>
        public int ParentVariant { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the assembly variation.
        /// </summary>
        /// <value>The row listed content variant guid.</value>
        public string Variant { get; set; }
    }
}
