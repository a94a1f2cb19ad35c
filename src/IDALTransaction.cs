using System;
using System.Data;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// Data access operations bound to a single database connection, including transactions.
	/// </summary>
	public interface IDALTransaction : IDisposable
	{
		/// <summary>
		/// Connects to the database.
		/// </summary>
		void Connect();

		/// <summary>
		/// Creates a command of the given type with the given sql text.
		/// </summary>
		ISqlCommandWrapper CreateCommand(CommandType commandType, String sqlCommand);

		/// <summary>
		/// Creates a command for the given stored procedure.
		/// </summary>
		ISqlCommandWrapper CreateCommand(string storedProcedureName);

		/// <summary>
		/// Runs on this object's single connection, so it joins any transaction started by
		/// BeginTransaction.
		/// </summary>
		int ExecuteNonQuery(ISqlCommandWrapper cmd);

		object ExecuteScalar(ISqlCommandWrapper cmd);

		IDataReader GetDataReader(ISqlCommandWrapper cmd);

		DataSet GetDataSet(ISqlCommandWrapper cmd);

		DataTable GetDataTable(ISqlCommandWrapper cmd);

		/// <summary>
		/// Begin, then Commit or Rollback, all run on the one connection this object holds.
		/// </summary>
		void BeginTransaction();

		void CommitTransaction();

		void RollbackTransaction();

		void Disconnect();

		/// <summary>
		/// Compare against SQLErrorCode values, for example 1205 for a deadlock.
		/// </summary>
		int SqlErrorCode {get;}

		bool Connected {get;}

		string DBServer {get;set;}

		/// <summary>
		/// Declared with new, so a call through IDisposable and a call through this interface can
		/// run different implementations.
		/// </summary>
		new void Dispose();
	}
}
