/*
 * Repoints link rows from an old part to a new one inside the caller's transaction. RelinkPart
 * sets the link's name, variant and version to the new part's values.
 */
using System.Data;
using System.Linq;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon
{
    public class SqlCommon
    {
        /// <summary>
        /// Change place in library of all families having version newer than from newPart.
        /// </summary>
        public static void RelinkPart(GenericPart newPart, GenericPart oldPart, IDbTransaction transaction, Hpd hpd)
        {
            // It matches every version in the old part's revision range, as computed by
            // PartVersion, not only its exact version.
            var (minVersion, maxVersion) = PartVersion.FromInt(oldPart.Version).GetRevisionsRange();

            // Only one link category is touched: controlling-part links when the old part is of
            // the unidentified category, and ancestor-part links otherwise.
            var category = oldPart.PartType == Core.LibEntities.CategoryType.UnidentifiedPartCategory
                ? LinkCategory.ControllingPart
                : LinkCategory.AncestorPart;

            var update = new Update(hpd.Link.TableName,
                new SqlData {
                    { hpd.Link.PartName, newPart.Name },
                    { hpd.Link.Variant, newPart.Variant },
                    { hpd.Link.Version, newPart.Version }
                });

            update.Where = hpd.Link.PartName == oldPart.Name
                         & hpd.Link.Variant == oldPart.Variant
                         & hpd.Link.Version >= minVersion
                         & hpd.Link.Version <= maxVersion
                         & hpd.Link.Category == (int)category;

            update.Execute(transaction);
        }
    }
}
