/*
 * Wraps SqlClient for the providers. GetSqlConnection turns a Connection's stored settings into an
 * open SqlConnection, prompting for credentials when needed and caching the working connection
 * string per Connection. BeginTransaction wraps a transaction on such a connection in
 * SqlHelperTransaction, and the query helpers build their commands from that wrapper through
 * CreateSqlCommand, so a transaction must be begun first. Most query helpers log and swallow
 * errors, reporting false, null or a negative count instead. FormatValue and FormatIdentifier
 * render literals and bracketed names for SQL text.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Controls;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
	public static class SqlHelper
	{
		/// <summary>
		/// Maps each Connection to the string that last opened successfully. It is created lazily
		/// by GetSqlConnection or TestSqlServerOnline.
		/// </summary>
		private static Dictionary<Connection, string> _connectionStringCache;

		public static SqlConnection GetSqlConnection(this Connection connection)
		{
			SqlConnection result = null;
			if (_connectionStringCache == null)
			{
				_connectionStringCache = new Dictionary<Connection, string>();
			}
			// A cached string skips settings and prompts. The new SqlConnection starts closed, so
			// Open always runs here, and any failure becomes FlexSecurityException. The caller
			// owns the returned connection.
			if (_connectionStringCache.TryGetValue(connection, out var value))
			{
				result = new SqlConnection(value);
				if (result.State != ConnectionState.Open)
				{
					try
					{
						result.Open();
						return result;
					}
					catch (Exception)
					{
						throw new FlexSecurityException();
					}
				}
				return result;
			}
			StdProviderSettings aditionalInfo = connection.AditionalInfo;
			SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
			bool num = aditionalInfo.GetBool(AdditionalInfoKeys.WinAuthentification);
			bool flag = aditionalInfo.GetBool(AdditionalInfoKeys.NoGui);
			string @string = aditionalInfo.GetString(AdditionalInfoKeys.UserName);
			string string2 = aditionalInfo.GetString(AdditionalInfoKeys.ServerName);
			string string3 = aditionalInfo.GetString(AdditionalInfoKeys.DbName);
			string password = aditionalInfo.GetString(AdditionalInfoKeys.Password);
			Controls.UserPasswordForm userPasswordForm = new Controls.UserPasswordForm();
			// Up to three attempts. Each pass either breaks with an open connection, clears the
			// user name and continues so the next pass can prompt again, or throws; the third
			// failure always throws.
			for (int i = 0; i < 3; i++)
			{
				// With SQL authentication, no stored user name and no NoGui, the dialog asks for
				// credentials and may switch num to Windows authentication. In the Api
				// application, or when GetPassword returns false, nothing is attempted.
				if (@string == "" && !num && !flag && (ApplicationInfo.ApplicationName == "Api" || !userPasswordForm.GetPassword(string2, string3, out @string, out password, out num)))
				{
					throw new FlexSecurityException();
				}
				if (!num)
				{
					sqlConnectionStringBuilder.UserID = @string;
					sqlConnectionStringBuilder.Password = password;
				}
				sqlConnectionStringBuilder.DataSource = string2;
				sqlConnectionStringBuilder.InitialCatalog = string3;
				sqlConnectionStringBuilder.IntegratedSecurity = num;
				sqlConnectionStringBuilder.PersistSecurityInfo = !num;
				sqlConnectionStringBuilder.ConnectTimeout = 10;
				value = sqlConnectionStringBuilder.ToString();
				result = new SqlConnection(value);
				try
				{
					result.Open();
				}
				catch (SqlException ex)
				{
					Log.WriteVerbose(ex.Message);
					// Error number 4060 in any SqlError stops retrying at once; otherwise only the
					// third failure ends the loop. No message box is shown in NoGui mode or for an
					// empty message.
					bool flag2 = ex.Errors.OfType<SqlError>().Any((SqlError err) => err.Number == 4060);
					if (i >= 2 || flag2)
					{
						if (!flag && ex.Message != string.Empty)
						{
							FlexMessageBox.ShowText(FlexMessageBox.Type.Error, FlexMessageBox.Buttons.Ok, Singleton<LRS>.Instance["Controls", "sql_cannot_connect", "sql_cannot_connect"] + ex.Message, showDialog: false);
						}
						throw new FlexSecurityException();
					}
					@string = "";
					continue;
				}
				// The cache changes only after Open succeeds, so a failed attempt keeps the
				// previous entry.
				if (_connectionStringCache.ContainsKey(connection))
				{
					_connectionStringCache.Remove(connection);
				}
				_connectionStringCache.Add(connection, value);
				// Credentials are written back only if RememberPWD is set. The Windows
				// authentication choice is always stored, and the connection is saved unless the
				// NoSave key exists.
				if (userPasswordForm.RememberPWD)
				{
					aditionalInfo[AdditionalInfoKeys.UserName] = @string;
					aditionalInfo[AdditionalInfoKeys.Password] = password;
				}
				aditionalInfo[AdditionalInfoKeys.WinAuthentification] = num;
				if (!aditionalInfo.ContainsKey(AdditionalInfoKeys.NoSave))
				{
					connection.Save();
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Each call opens its own connection, which the wrapper disposes with the transaction. Any
		/// failure, including a refused login, is logged and rethrown as
		/// LibraryProviderConnectionException with the original exception inside.
		/// </summary>
		public static IDbTransaction BeginTransaction(this Connection connection, IsolationLevel isolationLevel = IsolationLevel.Serializable, string transactionName = "")
		{
			try
			{
				SqlConnection sqlConnection = GetSqlConnection(connection);
				Log.WriteSuperVerbose("BeginingTransaction (Isolation={0}, Name={1})".FormatMe(isolationLevel.ToString(), transactionName.ToStringEx()));
				return new SqlHelperTransaction(string.IsNullOrEmpty(transactionName) ? sqlConnection.BeginTransaction(isolationLevel) : sqlConnection.BeginTransaction(isolationLevel, transactionName));
			}
			catch (Exception ex)
			{
				Log.WriteException(ex, prependStackTrace: true);
				throw new LibraryProviderConnectionException(string.Empty, ex);
			}
		}

		/// <summary>
		/// Unwraps SqlHelperTransaction and binds the command to the SqlTransaction and its
		/// connection; any other transaction type gives null.
		/// </summary>
		private static SqlCommand CreateSqlCommand(string query, IDbTransaction transaction)
		{
			if (transaction is SqlHelperTransaction sqlHelperTransaction)
			{
				transaction = sqlHelperTransaction.Transaction;
			}
			if (transaction is SqlTransaction sqlTransaction)
			{
				return new SqlCommand(query, sqlTransaction.Connection, sqlTransaction);
			}
			return null;
		}

		/// <summary>
		/// Every name must match, either as a bare table name or as schema.table, so "dbo.Items"
		/// matches schema dbo, table Items. One prepared command runs once per name. The first
		/// missing name or any exception gives false; a null list gives false and an empty list
		/// gives true.
		/// </summary>
		public static bool TableExists(IDbTransaction transaction, IEnumerable<string> tableNames)
		{
			if (tableNames == null)
			{
				return false;
			}
			string cmdText = "SELECT table_name FROM INFORMATION_SCHEMA.TABLES WHERE table_name=@tableName OR table_schema + '.' + table_name=@tableName";
			using (SqlCommand sqlCommand = CreateSqlCommand(cmdText, transaction))
			{
				try
				{
					SqlParameter sqlParameter = new SqlParameter("@tableName", SqlDbType.NVarChar, 128);
					sqlCommand.Parameters.Add(sqlParameter);
					sqlCommand.Prepare();
					foreach (string tableName in tableNames)
					{
						sqlParameter.Value = tableName;
						if (sqlCommand.ExecuteScalar() == null)
						{
							return false;
						}
					}
				}
				catch (Exception)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// COL_LENGTH yields NULL for a missing table or column, which arrives as DBNull with an
		/// empty ToString, so the result is false. Null names are sent as empty strings.
		/// </summary>
		public static bool ColumnExists(IDbTransaction transaction, string tableName, string columnName)
		{
			string cmdText = "select COL_LENGTH(@tableName, @columnName)";
			using (SqlCommand sqlCommand = CreateSqlCommand(cmdText, transaction))
			{
				try
				{
					sqlCommand.Parameters.Add(new SqlParameter("@tableName", SqlDbType.NVarChar, 4000) { Value = (object)tableName ?? string.Empty });
					sqlCommand.Parameters.Add(new SqlParameter("@columnName", SqlDbType.NVarChar, 4000) { Value = (object)columnName ?? string.Empty });
					sqlCommand.Prepare();
					if ((sqlCommand.ExecuteScalar()?.ToString() ?? string.Empty) == string.Empty)
					{
						return false;
					}
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Tries only a string cached by an earlier successful GetSqlConnection; without one, or on
		/// any error, the result is false.
		/// </summary>
		public static bool TestSqlServerOnline(Connection connection)
		{
			string cmdText = "SELECT 1";
			if (_connectionStringCache == null)
			{
				_connectionStringCache = new Dictionary<Connection, string>();
			}
			if (_connectionStringCache.TryGetValue(connection, out var value))
			{
				using SqlConnection sqlConnection = new SqlConnection(value);
				if (sqlConnection.State != ConnectionState.Open)
				{
					try
					{
						sqlConnection.Open();
						return (int)new SqlCommand(cmdText, sqlConnection).ExecuteScalar() == 1;
					}
					catch (Exception)
					{
					}
				}
			}
			return false;
		}

		public static bool TableExists(IDbTransaction transaction, params string[] tableNames)
		{
			return TableExists(transaction, (IEnumerable<string>)tableNames);
		}

		public static void DropIfExists(IDbTransaction transaction, string tableName)
		{
			if (TableExists(transaction, tableName))
			{
				ExecuteNonQuery(transaction, "DROP TABLE " + FormatIdentifier(tableName));
			}
		}

		/// <summary>
		/// Returns the affected row count, or -2 after logging the query and error; the parameter
		/// overload below returns -1 instead.
		/// </summary>
		public static int ExecuteNonQuery(IDbTransaction transaction, string query)
		{
			using (SqlCommand sqlCommand = CreateSqlCommand(query, transaction))
			{
				try
				{
					return sqlCommand.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					Log.Write("MSSQL : executing query '" + query + "' failed");
					Log.Write(ex.Message);
					Log.Write(ex.StackTrace);
					return -2;
				}
			}
		}

		public static int ExecuteNonQuery(IDbTransaction transaction, string query, SqlParameter[] parameters)
		{
			using (SqlCommand sqlCommand = CreateSqlCommand(query, transaction))
			{
				sqlCommand.Parameters.AddRange(parameters);
				try
				{
					return sqlCommand.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					Log.Write("MSSQL : executing query '" + query + "' failed");
					Log.Write(ex.Message);
					Log.Write(ex.StackTrace);
					return -1;
				}
			}
		}

		/// <summary>
		/// vals are inserted through string.Format as their plain string form, with no quoting, and
		/// literal braces in query must be doubled.
		/// </summary>
		public static int ExecuteNonQuery(IDbTransaction transaction, string query, params object[] vals)
		{
			return ExecuteNonQuery(transaction, string.Format(query, vals));
		}

		public static T? GetFirstRecord<T>(IDbTransaction transaction, string query) where T : struct
		{
			if (!GetFirstRecord<T>(out var value, transaction, query))
			{
				return null;
			}
			return value;
		}

		/// <summary>
		/// The scalar must already be exactly T. A bigint read as int gives false, and so does
		/// NULL, which arrives as DBNull; value then stays default(T). Errors are logged and also
		/// give false.
		/// </summary>
		public static bool GetFirstRecord<T>(out T value, IDbTransaction transaction, string query)
		{
			value = default(T);
			using (SqlCommand sqlCommand = CreateSqlCommand(query, transaction))
			{
				try
				{
					object obj = sqlCommand.ExecuteScalar();
					if (obj is T)
					{
						value = (T)Convert.ChangeType(obj, typeof(T));
						return true;
					}
				}
				catch (Exception ex)
				{
					Log.Write("MSSQL : executing query '" + query + "' failed");
					Log.Write(ex.Message);
					Log.Write(ex.StackTrace);
				}
				return false;
			}
		}

		public static bool GetFirstRecord<T>(out T value, IDbTransaction transaction, string query, params object[] vals)
		{
			return GetFirstRecord<T>(out value, transaction, string.Format(query, vals));
		}

		/// <summary>
		/// An iterator: the command runs only when enumeration starts, and the reader and command
		/// are disposed when it ends or the enumerator is disposed. Each SqlData is built at the
		/// reader's current row.
		/// </summary>
		public static IEnumerable<SqlData> GetRecords(IDbTransaction transaction, string query, CommandBehavior cmdBehavior)
		{
			using SqlCommand cmd = CreateSqlCommand(query, transaction);
			using SqlDataReader reader = cmd.ExecuteReader(cmdBehavior);
			if (!reader.HasRows)
			{
				yield break;
			}
			while (reader.Read())
			{
				yield return new SqlData(reader);
			}
		}

		public static IEnumerable<SqlData> GetRecords(IDbTransaction transaction, string query, CommandBehavior cmdBehavior, params object[] vals)
		{
			return GetRecords(transaction, string.Format(query, vals), cmdBehavior);
		}

		public static IEnumerable<SqlData> GetRecords(IDbTransaction transaction, string query, params object[] vals)
		{
			return GetRecords(transaction, string.Format(query, vals), CommandBehavior.KeyInfo);
		}

		public static int? GetLastInsertedId(this IDbTransaction transaction)
		{
			// The cast to INT makes the result match T=int in GetFirstRecord; @@IDENTITY alone
			// returns decimal. Gives null when no identity was generated in the session.
			return GetFirstRecord<int>(transaction, "SELECT CAST(@@IDENTITY AS INT)");
		}

		/// <summary>
		/// Null and DBNull give " NULL" with a leading space. Numbers use the invariant culture, so
		/// 1.5 keeps its dot, enums become their Int32 value and bools become 1 or 0. Strings get
		/// the N prefix with quotes doubled, so O'Neil becomes N'O''Neil'. DateTime uses
		/// yyyy-MM-ddTHH:mm:ss, and a SqlParameter contributes its name.
		/// </summary>
		public static string FormatValue(object value)
		{
			if (value == null || value is DBNull)
			{
				return " NULL";
			}
			if (Utils.IsNumericType(value.GetType()))
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}", value);
			}
			if (value is Enum)
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}", Convert.ToInt32(value));
			}
			if (value is bool)
			{
				return ((bool)value) ? "1" : "0";
			}
			if (value is string)
			{
				value = ((string)value).Replace("'", "''");
				return string.Format(CultureInfo.InvariantCulture, "N'{0}'", value);
			}
			switch (value)
			{
			case DateTime dateTime:
				return string.Format("'{0:s}'", dateTime);
			case SqlParameter sqlParameter:
				return sqlParameter.ParameterName;
			default:
				return string.Format(CultureInfo.InvariantCulture, "'{0}'", value);
			}
		}

		public static string FormatValueExpr(object value)
		{
			if (value is SqlExpr sqlExpr)
			{
				return sqlExpr.ToString();
			}
			return FormatValue(value);
		}

		/// <summary>
		/// Splits on dots, brackets each part except *, then drops the trailing dot: "dbo.Items"
		/// gives [dbo].[Items] and "t.*" gives [t].*.
		/// </summary>
		public static StringBuilder FormatIdentifier(string identifier)
		{
			StringBuilder stringBuilder = new StringBuilder();
			string[] array = identifier.Split('.');
			foreach (string text in array)
			{
				if (text == "*")
				{
					stringBuilder.Append("*.");
					continue;
				}
				stringBuilder.Append('[');
				stringBuilder.Append(text);
				stringBuilder.Append(']');
				stringBuilder.Append('.');
			}
			stringBuilder.Remove(stringBuilder.Length - 1, 1);
			return stringBuilder;
		}

		public static StringBuilder Values(params object[] values)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("VALUES(");
			// A single enumerable argument is expanded, so Values(list) and Values(a, b) give the
			// same result. A single string is not expanded.
			IEnumerable<object> source = ((values.Length == 1 && values[0] is System.Collections.IEnumerable && !(values[0] is string)) ? ((System.Collections.IEnumerable)values[0]).Cast<object>() : ((IEnumerable<object>)values));
			stringBuilder.Append(ValueList(source));
			stringBuilder.Append(")");
			return stringBuilder;
		}

		/// <summary>
		/// Expects at least one value: with none, Remove gets index -1 and throws.
		/// </summary>
		private static StringBuilder ValueList(IEnumerable<object> values)
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (object value in values)
			{
				stringBuilder.Append(FormatValueExpr(value));
				stringBuilder.Append(',');
			}
			stringBuilder.Remove(stringBuilder.Length - 1, 1);
			return stringBuilder;
		}

		/// <summary>
		/// True only when left's runtime type is exactly T and Equals agrees; null, or a long
		/// compared with an int, gives false.
		/// </summary>
		public static bool SafeEquals<T>(object left, T right)
		{
			if (left != null && typeof(T) == left.GetType())
			{
				return ((T)left).Equals(right);
			}
			return false;
		}

		public static T? SafeCastValue<T>(this object left) where T : struct
		{
			if (left is T)
			{
				return (T)left;
			}
			return null;
		}

		public static T SafeCastRef<T>(this object left) where T : class
		{
			if (!(left is T result))
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Write access starts from the database's CREATE TABLE permission, and a NULL answer
		/// clears it. Each table found in the current schema's sys.tables then needs SELECT for
		/// read, and INSERT, UPDATE, DELETE and ALTER for write; tables not found there are
		/// skipped. Both flags give ReadWrite, read alone gives Read, and anything else or any
		/// exception gives None.
		/// </summary>
		public static SqlPermission CheckPermissions(IDbTransaction transaction, IEnumerable<Table> tables)
		{
			try
			{
				bool flag = true;
				bool flag2 = true;
				flag = (GetFirstRecord<int>(transaction, "SELECT HAS_PERMS_BY_NAME(QUOTENAME(DB_NAME()), 'DATABASE', 'CREATE TABLE')") == 1) && flag;
				string cmdText = "\r\n\t\t\t\t\tSELECT DISTINCT name,\r\n\t\t\t\t\t\tHAS_PERMS_BY_NAME(name, 'OBJECT', 'SELECT') AS canSelect,\r\n\t\t\t\t\t\tHAS_PERMS_BY_NAME(name, 'OBJECT', 'INSERT') AS canInsert,\r\n\t\t\t\t\t\tHAS_PERMS_BY_NAME(name, 'OBJECT', 'UPDATE') AS canUpdate,\r\n\t\t\t\t\t\tHAS_PERMS_BY_NAME(name, 'OBJECT', 'DELETE') AS canDelete,\r\n\t\t\t\t\t\tHAS_PERMS_BY_NAME(name, 'OBJECT', 'ALTER') AS canAlter\r\n\t\t\t\t\tFROM sys.tables\r\n\t\t\t\t\tWHERE schema_id = SCHEMA_ID()";
				Dictionary<string, SqlData> dictionary = GetRecords(transaction, cmdText).ToDictionary((SqlData data) => (string)data[null, "name"]);
				foreach (Table table in tables)
				{
					if (dictionary.TryGetValue(table.TableName, out var value))
					{
						flag2 &= (int)value[null, "canSelect"] == 1;
						flag &= (int)value[null, "canInsert"] == 1;
						flag &= (int)value[null, "canUpdate"] == 1;
						flag &= (int)value[null, "canDelete"] == 1;
						flag &= (int)value[null, "canAlter"] == 1;
					}
				}
				if (flag && flag2)
				{
					return SqlPermission.ReadWrite;
				}
				if (flag2)
				{
					return SqlPermission.Read;
				}
			}
			catch
			{
			}
			return SqlPermission.None;
		}
	}
}
