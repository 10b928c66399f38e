/*
 * Maps cloud documents one to one onto unlinked AttachedDocInfo entries that carry the file name
 * as Url, along with the extension and the raw data.
 */
using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library.ImportExport.HdzImport;

namespace QUADATO.Harness.StdProviders.Cloud.Conversion.BinaryConversion
{
    /// <summary>
    /// Converts the cloud attached documents to AttachedDocInfoList
    /// </summary>
    public class AttachedDocumentConverter
    {
        /// <summary>
        /// Iteration is deferred, and each pass creates new objects with new Ids, so callers that
        /// need stable Ids must materialize the result once.
        /// </summary>
        public IEnumerable<AttachedDocInfo> ConvertToAttachedDocInfo(IEnumerable<HdzDocument> cloudDocuments)
        {
            foreach (var document in cloudDocuments)
            {
                yield return new AttachedDocInfo {
                    Id = Guid.NewGuid(),
                    Url = document.FileName,
                    IsLinked = false,
                    Extension = document.Extension,
                    Data = document.Data
                };
            }
        }
    }
}
