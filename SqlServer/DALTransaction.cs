/*
 * Forwards every member to the wrapped ISqlDbConnection and keeps no state of its own beyond the
 * ownership flag. Transaction calls therefore act on the connection itself, and other code holding
 * that same connection sees their effects.
 */
using System.Data;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
	/// <summary>
	/// An IDALTransaction on one ISqlDbConnection: one that it gets from SqlFactory, which it
	/// disposes, or one handed to it, which it leaves to its owner.
	/// </summary>
	public class DALTransaction : IDALTransaction
	{
		private readonly ISqlDbConnection _connection;
		private readonly bool _ownsConnection;

		/// <summary>
		/// The chained constructor runs first and stores the factory's connection. The body then
		/// marks it as owned, so Dispose disposes it; the next two constructors do the same.
		/// </summary>
		public DALTransaction()
			: this(SqlFactory.GetObject<ISqlDbConnection>())
		{
			_ownsConnection = true;
		}

		public DALTransaction(ConnectionType connectionType)
			: this(SqlFactory.GetObject<ISqlDbConnection>(connectionType))
		{
			_ownsConnection = true;
		}

		public DALTransaction(string dbServerAddress, string dbName, string dbUsername, string dbPassword, SQLAuthenticationMode dbAuthenticationMode)
			: this(SqlFactory.GetObject<ISqlDbConnection>(dbServerAddress, dbName, dbUsername, dbPassword, dbAuthenticationMode))
		{
			_ownsConnection = true;
		}

		/// <summary>
		/// Leaves _ownsConnection false, so Dispose does nothing and the caller must dispose the
		/// connection. A null connection is not checked here; it fails only when a forwarding
		/// member is used.
		/// </summary>
		public DALTransaction(ISqlDbConnection connection)
		{
			_connection = connection;
		}

		public int SqlErrorCode
		{
			get { return _connection.SqlErrorCode; }
		}

		public bool Connected
		{
			get { return _connection.Connected; }
		}

		public string DBServer
		{
			get { return _connection.DBServer; }
			// SqlDbConnection copies its settings into the SqlConnection only when Connect opens
			// it, so on that implementation a new server takes effect at the next connect.
			set { _connection.DBServer = value; }
		}

		public void Connect()
		{
			_connection.Connect();
		}

		public ISqlCommandWrapper CreateCommand(CommandType commandType, string sqlCommand)
		{
			return _connection.CreateCommand(commandType, sqlCommand);
		}

		public ISqlCommandWrapper CreateCommand(string storedProcedureName)
		{
			return _connection.CreateCommand(storedProcedureName);
		}

		public int ExecuteNonQuery(ISqlCommandWrapper cmd)
		{
			return _connection.ExecuteNonQuery(cmd);
		}

		public object ExecuteScalar(ISqlCommandWrapper cmd)
		{
			return _connection.ExecuteScalar(cmd);
		}

		public IDataReader GetDataReader(ISqlCommandWrapper cmd)
		{
			return _connection.GetDataReader(cmd);
		}

		public DataSet GetDataSet(ISqlCommandWrapper cmd)
		{
			return _connection.GetDataSet(cmd);
		}

		public DataTable GetDataTable(ISqlCommandWrapper cmd)
		{
			return _connection.GetDataTable(cmd);
		}

		public void BeginTransaction()
		{
			_connection.BeginTransaction();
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

		/// <summary>
		/// For a borrowed connection this does nothing, so a transaction left open here stays open
		/// on that connection after the using block ends.
		/// </summary>
		public void Dispose()
		{
			if (_ownsConnection)
			{
				_connection.Dispose();
			}
		}
	}
}
