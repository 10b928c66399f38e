/*
 * Wraps a SqlTransaction together with its connection, so disposing the wrapper ends both; a fresh
 * Guid ID tags its log entries.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Interfaces;
using System;
using System.Data;
using System.Data.SqlClient;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
	public class SqlHelperTransaction : IDbTransaction, IDisposable, IIdentifiableG
	{
		public Guid ID { get; private set; }

		private readonly SqlConnection _connection;

		private readonly SqlTransaction _transaction;

		public IDbTransaction Transaction => _transaction;

		public IsolationLevel IsolationLevel => _transaction.IsolationLevel;

		public IDbConnection Connection => _transaction.Connection;

		public SqlHelperTransaction(SqlTransaction transaction)
		{
			_transaction = transaction;
			// The connection is kept because SqlTransaction.Connection becomes null after Commit
			// or Rollback, yet Dispose must still close it.
			_connection = transaction.Connection;
			ID = Guid.NewGuid();
			this.LogConstructor();
		}

		public void Dispose()
		{
			// A still-set Connection means neither Commit nor Rollback ran, and disposing then
			// rolls the transaction back.
			if (_transaction.Connection != null)
			{
				Log.WriteVerbose("Transaction ROLLBACK! (not committed?) {0}".FormatMe(ID));
			}
			_transaction.Dispose();
			_connection.Dispose();
		}

		public void Commit()
		{
			this.LogMethodCall("Transaction COMMIT");
			_transaction.Commit();
		}

		public void Rollback()
		{
			this.LogMethodCall("Transaction ROLL BACK");
			_transaction.Rollback();
		}
	}
}
