/*
 * Builds a Select that lists each part's main name, variant, GUID, version and category type. It
 * joins the category table on Category.Id = Part.Category and the part-name table on
 * PartName.IdPart = Part.Id.
 */
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;

namespace QUADATO.Harness.StdProviders.SQL
{
    public static class SqlServerHelper
    {
        /// <summary>
        /// Value of PartName.Main that marks the main name row.
        /// </summary>
        private const string MainPartId = "1";

        private static Hpd Hpd { get { return TableList.HpdSql; } }
        public static Select SelectHpdParts()
        {
            return new Select(Hpd.PartName.Name, Hpd.Part.Variant, Hpd.Part.Guid, Hpd.Part.Version, Hpd.Category.Type)
            {
                From = Hpd.Part.TableName,
                Join =
                    new Join(Hpd.Category.TableName, Hpd.Category.Id, Hpd.Part.Category).JoinTo(
                        new Join(Hpd.PartName.TableName, Hpd.PartName.IdPart, Hpd.Part.Id)),
                Where = (Hpd.PartName.Main == MainPartId)
            };
        }
    }
}
