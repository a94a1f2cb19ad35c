/*
 * Wraps one SqlConnection and keeps its settings, open transaction, command timeout and last SQL
 * error number in a Shared object. Settings collect in a SqlConnectionStringBuilder and reach the
 * SqlConnection only when Connect opens it. CreateCommand stamps each command with the current
 * transaction and timeout. Every execution goes through Execute, which opens the connection if
 * needed and binds the command to the transaction open at that moment. Transaction, database and
 * command calls run inside Run, so a SqlException leaves its number in SqlErrorCode.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
	/// <summary>
	/// An ISqlDbConnection over a SqlConnection. A SqlDbConnection made from another shares all its state.
	/// </summary>
	public class SqlDbConnection : ISqlDbConnection
	{
		/// <summary>
		/// Kept in a separate object so the copy constructor can give two SqlDbConnection objects
		/// one connection. A transaction begun through either is then used by commands run through
		/// both.
		/// </summary>
		private sealed class Shared
		{
			public readonly SqlConnectionStringBuilder Settings = new SqlConnectionStringBuilder();
			public readonly SqlConnection Connection = new SqlConnection();
			/// <summary>
			/// Remembers which Windows mode was set, since the builder only stores
			/// IntegratedSecurity as true or false.
			/// </summary>
			public SQLAuthenticationMode WindowsMode = SQLAuthenticationMode.WindowsCurrentUser;
			public SqlTransaction Transaction;
			/// <summary>
			/// Copied into each command when CreateCommand makes it, so changing it later does not
			/// reach commands already made.
			/// </summary>
			public int CommandTimeout = 30;
			public int SqlErrorCode;
		}

		private readonly Shared _shared = new Shared();

		/// <summary>
		/// Uses the appSettings DBServer, DBName, DBUsername, DBPassword and DBAuthenticationMode.
		/// </summary>
		public SqlDbConnection()
			: this(ConfigurationManager.AppSettings["DBServer"], ConfigurationManager.AppSettings["DBName"],
				ConfigurationManager.AppSettings["DBUsername"], ConfigurationManager.AppSettings["DBPassword"],
				Enum.Parse<SQLAuthenticationMode>(ConfigurationManager.AppSettings["DBAuthenticationMode"]))
		{
		}

		public SqlDbConnection(string dbServerAddress, string dbName, string dbUsername, string dbPassword, SQLAuthenticationMode dbAuthenticationMode)
		{
			DBServer = dbServerAddress;
			DBName = dbName;
			DBUsername = dbUsername;
			DBPassword = dbPassword;
			DBAuthenticationMode = dbAuthenticationMode;
		}

		/// <summary>
		/// Uses the connection string named after the connection type.
		/// </summary>
		public SqlDbConnection(ConnectionType connectionType)
		{
			// A connection type with no connectionStrings entry makes the indexer return null, and
			// this line then throws NullReferenceException.
			ConnectionString = ConfigurationManager.ConnectionStrings[connectionType.ToString()].ConnectionString;
		}

		/// <summary>
		/// Throws InvalidCastException unless connection is a SqlDbConnection. Both objects then
		/// hold one Shared, so Dispose or Disconnect through either affects both.
		/// </summary>
		public SqlDbConnection(ISqlDbConnection connection)
		{
			_shared = ((SqlDbConnection)connection)._shared;
		}

		public int CommandTimeout
		{
			get { return _shared.CommandTimeout; }
			set { _shared.CommandTimeout = value; }
		}

		public bool Connected
		{
			get { return State == ConnectionState.Open; }
		}

		public string ConnectionString
		{
			get { return _shared.Settings.ConnectionString; }
			set { _shared.Settings.ConnectionString = value; }
		}

		public int ConnectionTimeout
		{
			get { return _shared.Settings.ConnectTimeout; }
		}

		public string Database
		{
			// Before connecting, reports the configured name; once open, reports the server's
			// current database, which ChangeDatabase may have changed.
			get { return Connected ? _shared.Connection.Database : DBName; }
		}

		/// <summary>
		/// SQLServer logs in with DBUsername and DBPassword; the Windows modes use integrated security.
		/// </summary>
		public SQLAuthenticationMode DBAuthenticationMode
		{
			get { return _shared.Settings.IntegratedSecurity ? _shared.WindowsMode : SQLAuthenticationMode.SQLServer; }
			set
			{
				_shared.WindowsMode = value;
				// Relies on the enum order: any value above SQLServer counts as a Windows mode and
				// turns on integrated security.
				_shared.Settings.IntegratedSecurity = value > SQLAuthenticationMode.SQLServer;
			}
		}

		public string DBName
		{
			get { return _shared.Settings.InitialCatalog; }
			set { _shared.Settings.InitialCatalog = value; }
		}

		public string DBPassword
		{
			set { _shared.Settings.Password = value; }
		}

		public string DBServer
		{
			get { return _shared.Settings.DataSource; }
			set { _shared.Settings.DataSource = value; }
		}

		public string DBUsername
		{
			set { _shared.Settings.UserID = value; }
		}

		public int SqlErrorCode
		{
			get { return _shared.SqlErrorCode; }
		}

		public ConnectionState State
		{
			get { return _shared.Connection.State; }
		}

		public IDbTransaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.Unspecified);
		}

		public IDbTransaction BeginTransaction(IsolationLevel il)
		{
			Connect();
			// Connect comes first because SqlConnection.BeginTransaction needs an open connection;
			// keeping the transaction in Shared lets every later Execute pick it up.
			Run(() => _shared.Transaction = _shared.Connection.BeginTransaction(il));
			return _shared.Transaction;
		}

		public void CommitTransaction()
		{
			// With no open transaction, _shared.Transaction is null and this line throws before
			// Run is entered, so no SqlErrorCode is recorded.
			Run(_shared.Transaction.Commit);
			// Cleared only after a successful commit; if Commit throws, the transaction stays in
			// Shared.
			_shared.Transaction = null;
		}

		public void RollbackTransaction()
		{
			Run(_shared.Transaction.Rollback);
			_shared.Transaction = null;
		}

		public void ChangeDatabase(string databaseName)
		{
			Run(() => _shared.Connection.ChangeDatabase(databaseName));
		}

		/// <summary>
		/// Opens the connection with the current settings unless it is open already.
		/// </summary>
		public void Connect()
		{
			if (!Connected)
			{
				// The builder's string is copied in only here, while the connection is closed,
				// because SqlConnection refuses a new ConnectionString while open.
				_shared.Connection.ConnectionString = ConnectionString;
				Run(_shared.Connection.Open);
			}
		}

		public void Open()
		{
			Connect();
		}

		public void Disconnect()
		{
			// Forgets the transaction before closing, so commands made after reconnecting are not
			// bound to it.
			_shared.Transaction = null;
			_shared.Connection.Close();
		}

		public void Close()
		{
			Disconnect();
		}

		public void Dispose()
		{
			_shared.Connection.Dispose();
		}

		public IDbCommand CreateCommand()
		{
			SqlCommand command = _shared.Connection.CreateCommand();
			// Execute binds the command again when it runs, so a command made before
			// BeginTransaction still runs inside the transaction.
			command.Transaction = _shared.Transaction;
			command.CommandTimeout = CommandTimeout;
			return command;
		}

		public ISqlCommandWrapper CreateCommand(CommandType commandType, string sqlCommand)
		{
			SqlCommand command = (SqlCommand)CreateCommand();
			command.CommandType = commandType;
			command.CommandText = sqlCommand;
			return new SqlCommandWrapper(command);
		}

		public ISqlCommandWrapper CreateCommand(string storedProcedureName)
		{
			return CreateCommand(CommandType.StoredProcedure, storedProcedureName);
		}

		public int ExecuteNonQuery(ISqlCommandWrapper cmd)
		{
			return Execute(cmd, command => command.ExecuteNonQuery());
		}

		public object ExecuteScalar(ISqlCommandWrapper cmd)
		{
			return Execute(cmd, command => command.ExecuteScalar());
		}

		public IDataReader GetDataReader(ISqlCommandWrapper cmd)
		{
			// The reader is returned open; no CommandBehavior is passed, so closing it leaves the
			// connection open.
			return Execute(cmd, command => command.ExecuteReader());
		}

		public DataSet GetDataSet(ISqlCommandWrapper cmd)
		{
			DataSet dataSet = new DataSet();
			// Fill leaves an already open connection open, and Execute has just opened it, so the
			// connection stays open afterwards.
			Execute(cmd, command => new SqlDataAdapter(command).Fill(dataSet));
			return dataSet;
		}

		public DataTable GetDataTable(ISqlCommandWrapper cmd)
		{
			DataTable table = new DataTable();
			Execute(cmd, command => new SqlDataAdapter(command).Fill(table));
			return table;
		}

		/// <summary>
		/// Runs the command on this connection, opened if need be, and in its open transaction.
		/// </summary>
		private T Execute<T>(ISqlCommandWrapper cmd, Func<SqlCommand, T> action)
		{
			Connect();
			// Throws InvalidCastException for any ISqlCommandWrapper that is not a
			// SqlCommandWrapper.
			SqlCommand command = ((SqlCommandWrapper)cmd).Command;
			// Rebinding here lets a command made on another SqlDbConnection, or before a
			// transaction began or ended, run on this connection in its current transaction.
			command.Connection = _shared.Connection;
			command.Transaction = _shared.Transaction;
			T result = default(T);
			// The lambda stores the result, so Run, which takes an Action, can wrap any Func.
			Run(() => result = action(command));
			return result;
		}

		/// <summary>
		/// Keeps the number of a SqlException in SqlErrorCode and throws it on.
		/// </summary>
		private void Run(Action action)
		{
			try
			{
				action();
			}
			catch (SqlException ex)
			{
				// Only SqlException numbers are stored. Other exceptions pass through, and
				// SqlErrorCode is never cleared on success, so it keeps the last failure's number.
				_shared.SqlErrorCode = ex.Number;
				throw;
			}
		}
	}
}
