using System.Data;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
	/// <summary>
	/// An ISqlTransaction on the ISqlDbConnection handed to it. Disposing it rolls back a
	/// transaction that it began and that is still open.
	/// </summary>
	public class ManagedSqlTransaction : ISqlTransaction
	{
		private readonly ISqlDbConnection _connection;
		private IDbTransaction _transaction;

		public ManagedSqlTransaction(ISqlDbConnection connection)
		{
			_connection = connection;
		}

		public void BeginTransaction()
		{
			_transaction = _connection.BeginTransaction();
		}

		public void CommitTransaction()
		{
			_connection.CommitTransaction();
		}

		public void RollbackTransaction()
		{
			_connection.RollbackTransaction();
		}

		public void Disconnect()
		{
			_connection.Disconnect();
		}

		public void Dispose()
		{
			// A committed or rolled back SqlTransaction has no connection.
			if (_transaction?.Connection != null)
			{
				_connection.RollbackTransaction();
			}
		}
	}
}
