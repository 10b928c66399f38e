/*
 * Writes a part's modification date back to a single table column; the forward direction does
 * nothing.
 */
using System;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.Core.Logging;
using System.Runtime.CompilerServices;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore.Exceptions;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    public class LastModifiedDateMappingRow : SimpleMappingRowBase
    {
        private readonly FLEX_PROPERTY _destinationDate;
        private readonly TableColumnKey _sourceSingleLastModifiedDate;

        public LastModifiedDateMappingRow(TableColumnKey sourceSingleLastModifiedDate, FLEX_PROPERTY destinationDate)
            : base(new TableColumnKey(string.Empty, string.Empty), 0)
        {
            _sourceSingleLastModifiedDate = sourceSingleLastModifiedDate;
            _destinationDate = destinationDate;
        }

        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            // Leaves the part unchanged and reports success, so this row never halts Map.
            return true;
        }

        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            var dateProp = part.Properties[_destinationDate];
            // A missing date property or a failed conversion returns false, which stops RevMap.
            if (dateProp?.ValueHolder == null)
            {
                return false;
            }

            object date;
            if (!Convertors.VHDateToDate(dateProp.ValueHolder, out date))
            {
                return false;
            }

            // The cast relies on VHDateToDate producing a DateTime whenever it succeeds.
            var d = (DateTime) date;
            dataDict.Add(_sourceSingleLastModifiedDate, d);
            return true;
        }
    }
}
