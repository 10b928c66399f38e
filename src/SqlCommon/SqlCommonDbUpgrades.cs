/*
 * Holds schema upgrade steps that run inside a caller-supplied transaction, built on
 * SqlUpdateHelper and SqlHelper. The Hpd-based methods act on whatever table list they are given.
 * CreateSomeCpmColumns instead names tblPart directly. It adds only the audit columns it finds
 * missing, so it can run again.
 */
using System.Data;
using QUADATO.Harness.Common;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon
{
    internal class SqlCommonDbUpgrades
    {
        internal static void AddPrimaryKeysToHpdDataAndHpdDbConfigAndHpdPartTag(IDbTransaction trans, Hpd Hpd)
        {
            // checkIfExists is true, so a key that already exists is left alone and the step can
            // be repeated.
            SqlUpdateHelper.AddPrimaryKey(trans, Hpd.Data.TableName, "PK_" + Hpd.Data.TableName, true,
                Hpd.Data.IdPart.Column, Hpd.Data.Name.Column);

            // The version column must be NOT NULL before it can form the primary key added next,
            // so this order is required.
            SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {Hpd.DbConfig.TableName} ALTER COLUMN {Hpd.DbConfig.Version.Column} INT NOT NULL");

            SqlUpdateHelper.AddPrimaryKey(trans, Hpd.DbConfig.TableName, "PK_" + Hpd.DbConfig.TableName, true,
                Hpd.DbConfig.Version.Column);

            SqlUpdateHelper.AddPrimaryKey(trans, Hpd.PartTag.TableName, "PK_" + Hpd.PartTag.TableName, true,
                Hpd.PartTag.IdPart.Column, Hpd.PartTag.Tag.Column);
        }

        public static void AddPlacementAndPrimaryKey(IDbTransaction trans, Hpd hpdTable)
        {
            // The old link key is dropped first because the Id column added below becomes the
            // primary key, and a table holds only one.
            SqlUpdateHelper.DropPrimaryKey(trans, hpdTable.Link.TableName, "PK_link");
            // Placement is NOT NULL with an empty default, which fills the existing rows.
            SqlUpdateHelper.AddNewUnicodeVarcharColumn(trans, hpdTable.Link.TableName, hpdTable.Link.Placement.Column, 50, string.Empty, true);
            // IDENTITY(1,1) numbers the existing rows, giving the new key unique values.
            SqlUpdateHelper.AddNewIntColumn(trans, hpdTable.Link.TableName, hpdTable.Link.Id.Column, true, true);
        }

        public static void AddTypeToPartNamePrimaryKey(IDbTransaction transaction, Hpd hpdTable)
        {
            // No key name is passed, so the table's current primary key name is looked up.
            SqlUpdateHelper.DropPrimaryKey(transaction, hpdTable.PartName.TableName);

            //To avoid updating this table values to null (e.g. when adding new variant not from QUADATO...)
            SqlHelper.ExecuteNonQuery(transaction, $"DELETE FROM {hpdTable.PartName.TableName} WHERE {hpdTable.PartName.Type.Column} IS NULL");

            // Type must be non-null to join the key, and the delete above clears the rows that
            // would block this change.
            SqlUpdateHelper.SetIntegerNonNullColumn(transaction, hpdTable.PartName.TableName, hpdTable.PartName.Type.Column);

            SqlUpdateHelper.AddPrimaryKey(transaction, hpdTable.PartName.TableName, "PK_PartName", true, 
                hpdTable.PartName.IdMan.Column, hpdTable.PartName.IdPart.Column, hpdTable.PartName.Type.Column);
        }

        internal static void CreateSomeCpmColumns(IDbTransaction tran)
        {
            // column names replacing datanr
            const string tableName = "tblPart";
            // Each column is checked before it is added, so existing columns are kept and reruns
            // do no harm.
            if (!SqlHelper.ColumnExists(tran, tableName, "createuser"))
            {
                Log.WriteVerbose($"DB column [createuser] does not exists in tblPart. It will be created");
                SqlUpdateHelper.AddNewUnicodeVarcharColumn(tran, tableName, "createuser", 30, string.Empty, false);
            }
            if (!SqlHelper.ColumnExists(tran, tableName, "lastchangeuser"))
            {
                Log.WriteVerbose($"DB column [lastchangeuser] does not exists in tblPart. It will be created");
                SqlUpdateHelper.AddNewUnicodeVarcharColumn(tran, tableName, "lastchangeuser", 30, string.Empty, false);
            }
            if (!SqlHelper.ColumnExists(tran, tableName, "createdate"))
            {
                Log.WriteVerbose($"DB column [createdate] does not exists in tblPart. It will be created");
                SqlUpdateHelper.AddNewDateTimeColumn(tran, tableName, "createdate");
            }
            if (!SqlHelper.ColumnExists(tran, tableName, "lastchangedate"))
            {
                Log.WriteVerbose($"DB column [lastchangedate] does not exists in tblPart. It will be created");
                SqlUpdateHelper.AddNewDateTimeColumn(tran, tableName, "lastchangedate");
            }
        }
    }
}
