/*
 * Treats two SQL rows as the same part variant when both carry a part id and a variant id and
 * those values match. Equals and GetHashCode read the same two columns, so rows that compare equal
 * also hash alike in sets and dictionaries.
 */
using System.Collections.Generic;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Comparers {
    /// <summary>
    /// This comparer compares two rows by part_guid and variant_guid
    /// </summary>
    public class SqlDataPartVariantComparer : IEqualityComparer<SqlData> {
        public bool Equals(SqlData row1, SqlData row2) {

            // A null on either side never compares equal.
            if(row1 == null || row2 == null) {
                return false;
            }

            // A row missing either column never matches any row.
            if(!row1.ContainsKey(TableList.Cpm.Part.Id) ||
               !row2.ContainsKey(TableList.Cpm.Part.Id) ||
               !row1.ContainsKey(TableList.Cpm.Variant.VariantId) ||
               !row2.ContainsKey(TableList.Cpm.Variant.VariantId))
            {
                return false;
            }

            // The casts unbox the stored values, so the part id must be held as int and the
            // variant id as string.
            return ((int)row1[TableList.Cpm.Part.Id] == (int)row2[TableList.Cpm.Part.Id]) &&
                         ((string)row1[TableList.Cpm.Variant.VariantId] == (string)row2[TableList.Cpm.Variant.VariantId]);
        }

        public int GetHashCode(SqlData obj) {
            if(obj == null) return 0;

            // This combines the column hashes with the 17/31 scheme, and a missing column adds
            // nothing. For example, a row with only part id 5 hashes to 17*31+5 = 532.
            int hash = 17;
            if(obj.ContainsKey(TableList.Cpm.Part.Id))
                hash = hash * 31 + (obj[TableList.Cpm.Part.Id]?.GetHashCode() ?? 0);
            if(obj.ContainsKey(TableList.Cpm.Variant.VariantId))
                hash = hash * 31 + (obj[TableList.Cpm.Variant.VariantId]?.GetHashCode() ?? 0);
            return hash;
        }
    }
}
