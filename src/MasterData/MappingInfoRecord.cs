/*
 * Plain record of one mapping row: a GUID, a part id and variant id, and the part type and
 * category type it links.
 */
using System;
using System.Diagnostics;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.Core.LibEntities;

namespace QUADATO.Harness.StdProviders.MasterData
{
    [DebuggerDisplay("{DebuggerDisplay}")]
    public class MappingInfoRecord : IDebuggerDisplayable
    {
        public Guid Guid { get; set; }

        public int CpmPartId { get; set; }

        public string CpmVariantId { get; set; }

        public MasterDataPartType PartType { get; set; }

        public CategoryType CategoryType { get; set; }

        /// <summary>
        /// Reads like "12[A], part -&gt; category guid", with the part and variant ids first.
        /// </summary>
        public string DebuggerDisplay
        {
            get { return ("{0}[{1}], {2} -> {3} {4}").FormatMe(CpmPartId, CpmVariantId, PartType.DebuggerDisplay, CategoryType.ToString(), Guid); }
        }

        public MappingInfoRecord()
        {
        }
    }
}
