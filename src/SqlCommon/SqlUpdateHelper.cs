/*
 * Provides schema-change helpers for SQL Server that build DDL text and run it through SqlHelper
 * in the caller's transaction. Each change method treats an ExecuteNonQuery result of -2 as
 * failure and throws an Exception naming the table and column or key. Any other result counts as
 * success. Identifiers go into the statements as given, while string literals pass through
 * EscapeLiteral. AddPrimaryKey can consult PrimaryKeyExists first, and DropPrimaryKey can look up
 * the key name itself.
 */
using System;
using System.Data;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SqlCommon
{
    public static class SqlUpdateHelper
    {
        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal: it's becomes it''s,
        /// and null stays null.
        /// </summary>
        private static string EscapeLiteral(string value) => value?.Replace("'", "''");

        /// <summary>
        /// Looks the key up by name in INFORMATION_SCHEMA.TABLE_CONSTRAINTS, limited to the current
        /// schema, and returns true when at least one row matches.
        /// </summary>
        public static bool PrimaryKeyExists(IDbTransaction trans, string tableName, string primaryKeyName)
        {
            // A missing table is logged and reported as having no key, instead of running the
            // lookup.
            if (!SqlHelper.TableExists(trans, tableName))
            {
                Log.Error($"PK {primaryKeyName} cannot be found because table {tableName} does not exist.", Log.VerbosityLevel.Medium);
                return false;
            }

            //to get rid of "query contains both parameter and unparameterized constructors" warning
            string sqlExpression = $"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS " +
                                    $" WHERE CONSTRAINT_TYPE = 'PRIMARY KEY' " +
                                    $"AND TABLE_NAME= '{EscapeLiteral(tableName)}' " +
                                    $"AND CONSTRAINT_NAME = '{EscapeLiteral(primaryKeyName)}'" +
                                    $"AND CONSTRAINT_SCHEMA IN (SELECT SCHEMA_NAME())";

            var data = SqlHelper.GetRecords(trans, sqlExpression);

            return data.Any();
        }

        /// <summary>
        /// The new column is nullable, and every existing row starts with NULL.
        /// </summary>
        public static void AddNewDateTimeColumn(IDbTransaction trans, string tableName, string columnName)
        {
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} ADD {columnName} DATETIME DEFAULT NULL") == -2)
            {
                throw new Exception($"Failed to add datetime column {tableName}.{columnName}");
            }
        }

        public static void AddNewBoolColumn(IDbTransaction trans, string tableName, string columnName)
        {
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} ADD {columnName} BIT DEFAULT 0") == -2)
            {
                throw new Exception($"Failed to add bool column {tableName}.{columnName}");
            }
        }

        public static void AddNewUnicodeVarcharColumn(IDbTransaction trans, string tableName, string columnName, int charNumber, string defaultValue, bool prohibitNull)
        {
            string notNull = prohibitNull ? "NOT NULL" : "";
            // prohibitNull appends NOT NULL, and the default then fills existing rows. Example:
            // length 30, default x and prohibitNull false give ADD c NVARCHAR(30) DEFAULT 'x' with
            // no null constraint.
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} ADD {columnName} NVARCHAR({charNumber}) DEFAULT '{EscapeLiteral(defaultValue)}' {notNull}") == -2)
            {
                throw new Exception($"Failed to add unicode varchar column {tableName}.{columnName}");
            }
        }

        public static void AddNewIntColumn(IDbTransaction trans, string tableName, string columnName, bool autoIncrement, bool primaryKey)
        {
            // autoIncrement adds IDENTITY(1,1), starting at 1 and stepping by 1. primaryKey makes
            // the column the table's key, which the database rejects if a key already exists.
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} ADD {columnName} int {(autoIncrement ? "IDENTITY(1,1)" : "")} {(primaryKey ? "PRIMARY KEY" : "")}") == -2)
            {
                throw new Exception($"Failed to add int column {tableName}.{columnName}");
            }
        }

        public static void RenameTableColumn(IDbTransaction trans, string tableName, string columnName, string newColumnName)
        {
            // sp_rename takes the column as 'table.column' and the new name alone, without the
            // table.
            if(SqlHelper.ExecuteNonQuery(trans, $"EXEC sp_rename '{EscapeLiteral(tableName)}.{EscapeLiteral(columnName)}', '{EscapeLiteral(newColumnName)}'") == -2)
            {
                throw new Exception($"Failed to rename column {tableName}.{columnName} to {tableName}{newColumnName}");
            }
        }

        public static void AddDataVersions(IDbTransaction trans, string tableName)
        {
            // Both counters are added in one statement as NOT NULL with default 0, so existing
            // rows get 0.
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} "+
                $"ADD props_version INT DEFAULT 0 NOT NULL, " +
                $"data_version INT DEFAULT 0 NOT NULL") == -2)
            {
                throw new Exception($"Failed to add data versions for {tableName}" );
            }
        }

        public static void FillValidColumn(IDbTransaction trans, string tableName)
        {
            // Sets valid to '1' on every row, since there is no WHERE clause.
            if (SqlHelper.ExecuteNonQuery(trans, $"UPDATE {tableName} SET valid = '1' ") == -2)
            {
                throw new Exception($"Failed to update 'valid' column in {tableName}");
            }
        }

        public static void DropPrimaryKey(IDbTransaction trans, string tableName, string keyName = null)
        {
            if(keyName == null)
            {
                // Without a name, the primary key constraint name is read from sys.key_constraints
                // for the table, taking the first row.
                keyName = SqlHelper.SafeCastRef<string>(SqlHelper.GetRecords(trans, 
                    $"SELECT name FROM sys.key_constraints WHERE type='PK' AND parent_object_id = OBJECT_ID('{EscapeLiteral(tableName)}')")
                    .FirstOrDefault()?[null, "name"]);
            }

            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} DROP CONSTRAINT {keyName}") == -2)
            {
                throw new Exception($"Failed to drop primary key {tableName}.{keyName}");
            }
        }

        public static void DropColumn(IDbTransaction trans, string tableName, string columnName)
        {
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} DROP COLUMN {columnName}") == -2)
            {
                throw new Exception($"Failed to drop column {tableName}.{columnName}");
            }
        }

        public static void DropIndex(IDbTransaction trans, string tableName, string indexName)
        {
            if (SqlHelper.ExecuteNonQuery(trans, $"DROP INDEX {indexName} ON {tableName}") == -2)
            {
                throw new Exception($"Failed to drop index {tableName}.{indexName}");
            }
        }

        public static void AddPrimaryKey(IDbTransaction trans, string tableName, string keyName, bool checkIfExists, params string[] columnNames)
        {
            // With checkIfExists, a key of that name already present makes the call do nothing,
            // which lets upgrade steps repeat.
            if(checkIfExists && PrimaryKeyExists(trans, tableName, keyName))
            {
                return;
            }

            // Columns are joined in the given order, which becomes the key order: a and b give
            // PRIMARY KEY (a, b).
            if(SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} ADD CONSTRAINT {keyName} PRIMARY KEY ({string.Join(", ", columnNames)})") == -2)
            {
                throw new Exception($"Failed to add primary key {tableName}.{keyName} from columns {string.Join(", ", columnNames)}");
            }
        }

        public static void SetIntegerNonNullColumn(IDbTransaction trans, string tableName, string columnName)
        {
            // The database refuses this while any row still holds NULL, so callers clear such rows
            // first.
            if (SqlHelper.ExecuteNonQuery(trans, $"ALTER TABLE {tableName} ALTER COLUMN {columnName} INTEGER NOT NULL") == -2)
            {
                throw new Exception($"Failed to change column {tableName}.{columnName} to non null");
            }
        }
    }
}
