using System;
using System.Data;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// Re-declares many IDbConnection members with new, so calls through this interface and through
	/// IDbConnection can reach different implementations.
	/// </summary>
	public interface ISqlDbConnection : IDbConnection
	{

		/// <summary>
		/// Takes an isolation level; the overload without one uses the implementation's default.
		/// </summary>
		IDbTransaction BeginTransaction(IsolationLevel il);
		/// <summary>
		/// This method gets a database transaction to support a transaction operation on DB connection.
		/// </summary>
		/// <returns>IDbTransaction with the appropriate connection.</returns>
		new IDbTransaction BeginTransaction();

		new void ChangeDatabase(string databaseName);
		
		new void Close();
			
		int CommandTimeout {get;set;}

		/// <summary>
		/// Commits a transaction to the SQL database
		/// </summary>
		void CommitTransaction();

		void Connect();
		bool Connected{get;}
		string ConnectionString { get; set; } 	
		int ConnectionTimeout{get;} 
		new IDbCommand CreateCommand();

		/// <summary>
		/// Creates a command bound to this connection, so it runs in any transaction open on it.
		/// </summary>
		ISqlCommandWrapper CreateCommand(CommandType commandType, String sqlCommand);
				
		ISqlCommandWrapper CreateCommand(string storedProcedureName);
		/// <summary>
		/// Retrieves the DBname from the connection.
		/// </summary>
		string Database{get;}
		SQLAuthenticationMode DBAuthenticationMode{get;set;}
		string DBName{get;set;}
		string DBPassword{set;}
		string DBServer{get;set;}
		string DBUsername{set;}
		void Disconnect();
		
		new void Dispose();

		int ExecuteNonQuery(ISqlCommandWrapper cmd);
				
		object ExecuteScalar(ISqlCommandWrapper cmd);

		IDataReader GetDataReader(ISqlCommandWrapper cmd);
				
		DataSet GetDataSet(ISqlCommandWrapper cmd);

		DataTable GetDataTable(ISqlCommandWrapper cmd);
		
		new void Open();
		
		void RollbackTransaction();
		/// <summary>
		/// Holds the SQL Server error number of the last failure, compared against SQLErrorCode
		/// values.
		/// </summary>
		int SqlErrorCode{get;}	
		
		new ConnectionState State{get;}


	}
}
