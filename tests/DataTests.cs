/*
 * Runs against the server given by configuration. The constructor of each test's new DataTests
 * instance recreates and empties the items table and recreates the add_item function, so every
 * test starts with no rows. The tests then use connections, transactions and commands made by
 * SqlFactory and check the row counts, values and error numbers read back.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.Tests
{
	public class DataTests
	{
		private readonly ISqlDbConnection _db = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.EncoreDatabase);

		public DataTests()
		{
			// add_item's out columns total and last are what the stored procedure test reads back
			// as @total and @last.
			_db.ExecuteNonQuery(_db.CreateCommand(CommandType.Text, "create table if not exists items (id int primary key, name text); truncate items; "
				+ "create or replace function add_item(p_id int, p_name text, out total bigint, out last text) as "
				+ "'insert into items values (p_id, p_name); select count(*), max(name) from items' language sql"));
		}

		private ISqlCommandWrapper Insert(int id, string name)
		{
			ISqlCommandWrapper cmd = _db.CreateCommand(CommandType.Text, "insert into items values (@id, @name)");
			cmd.AddInParameter("@id", SqlDbType.Int, id);
			cmd.AddInParameter("@name", SqlDbType.NVarChar, name);
			return cmd;
		}

		private ISqlDbConnection Login(string database, string password) =>
			SqlFactory.GetObject<ISqlDbConnection>(ConfigurationManager.AppSettings["DBServer"], database, "encore", password, SQLAuthenticationMode.SQLServer);

		/// <summary>
		/// The server returns count(*) as a long, so the boxed result is unboxed as long, not int.
		/// </summary>
		private long Count() => (long)_db.ExecuteScalar(_db.CreateCommand(CommandType.Text, "select count(*) from items"));

		[Fact]
		public void EachThreadHasOneConnectionPerDatabase()
		{
			ISqlDbConnection encore = new Data().Db(ConnectionType.EncoreDatabase), other = null;
			// Two DALBase objects on one thread get the same connection object, while a new thread
			// gets its own.
			Assert.Same(encore, new Data().Db(ConnectionType.EncoreDatabase));
			Thread thread = new Thread(() => other = new Data().Db(ConnectionType.EncoreDatabase));
			thread.Start();
			thread.Join();
			Assert.NotSame(encore, other);
			ISqlDbConnection warehouse = new Data().Db(ConnectionType.WarehouseDatabase);
			warehouse.Connect();
			// Database reports the server's current database once connected, so this checks that
			// WarehouseDatabase leads to the warehouse catalog.
			Assert.Equal("warehouse", warehouse.Database);
		}

		[Fact]
		public void FactoryMakesObjectsFromSettingsAndSharesAConnection()
		{
			ISqlDbConnection settings = SqlFactory.GetObject<ISqlDbConnection>(), warehouse = Login("warehouse", "encore");
			settings.Connect();
			warehouse.Connect();
			Assert.Equal("encore", settings.Database);
			Assert.Equal("warehouse", warehouse.Database);
			_db.BeginTransaction();
			// Both the IDALTransaction and the second connection are built on _db. The insert
			// therefore runs in _db's transaction, and rolling back through the copy undoes it,
			// leaving 0 rows.
			SqlFactory.GetObject<IDALTransaction>(_db).ExecuteNonQuery(Insert(1, "one"));
			SqlFactory.GetObject<ISqlDbConnection>(_db).RollbackTransaction();
			Assert.Equal(0, Count());
		}

		[Fact]
		public void ConnectionOpensChangesDatabaseAndCloses()
		{
			_db.Connect();
			Assert.True(_db.Connected);
			_db.ChangeDatabase("warehouse");
			Assert.Equal("warehouse", _db.Database);
			_db.Disconnect();
			Assert.Equal(ConnectionState.Closed, _db.State);
			// Open rebuilds the connection string from the settings, which still name encore, so
			// the switch made by ChangeDatabase does not survive the reconnect.
			_db.Open();
			Assert.Equal("encore", _db.Database);
			_db.Dispose();
		}

		[Fact]
		public void CommandsRunWithParameters()
		{
			Assert.Equal(1, _db.ExecuteNonQuery(Insert(1, "one")));
			ISqlCommandWrapper select = _db.CreateCommand(CommandType.Text, "select name from items where id = @id");
			select.AddInParameter("@id", SqlDbType.Int, 1);
			Assert.Equal("one", _db.ExecuteScalar(select));
			Assert.Equal("one", _db.GetDataTable(select).Rows[0][0]);
			Assert.Equal("one", _db.GetDataSet(select).Tables[0].Rows[0][0]);
			using (IDataReader reader = _db.GetDataReader(select))
			{
				Assert.True(reader.Read());
				Assert.Equal("one", reader.GetString(0));
			}
		}

		[Fact]
		public void StoredProcedureFillsOutputParameters()
		{
			ISqlCommandWrapper proc = _db.CreateCommand("add_item");
			proc.AddInParameter("@p_id", SqlDbType.Int, 2);
			// The value "x" given here is replaced by SetParameterValue before the call runs.
			proc.AddParameter("@p_name", SqlDbType.NVarChar, 50, ParameterDirection.Input, true, 0, 0, null, DataRowVersion.Current, "x");
			proc.SetParameterValue("@p_name", "two");
			proc.AddOutParameter("@total", SqlDbType.BigInt);
			proc.AddOutParameter("@last", SqlDbType.NVarChar, 50);
			_db.ExecuteNonQuery(proc);
			// After id 2 is inserted into the emptied table, count(*) is 1 and max(name) is two.
			Assert.Equal(1L, proc.GetParameterValue("@total"));
			Assert.Equal("two", proc.GetParameterValue("@last"));
		}

		[Fact]
		public void TransactionsCommitOrLeaveNothingWritten()
		{
			_db.BeginTransaction(IsolationLevel.Serializable);
			_db.ExecuteNonQuery(Insert(1, "one"));
			_db.CommitTransaction();
			IDALTransaction dal = SqlFactory.GetObject<IDALTransaction>(ConnectionType.EncoreDatabase);
			dal.BeginTransaction();
			dal.ExecuteNonQuery(dal.CreateCommand(CommandType.Text, "insert into items values (2, 'two')"));
			dal.RollbackTransaction();
			using (ISqlTransaction managed = SqlFactory.GetObject<ISqlTransaction>(_db))
			{
				managed.BeginTransaction();
				_db.ExecuteNonQuery(Insert(3, "three"));
			}
			// Only id 1 survives: id 2 is rolled back explicitly, and id 3 is rolled back when the
			// ISqlTransaction is disposed with its transaction still open, so Count is 1.
			Assert.Equal(1, Count());
		}

		[Fact]
		public void FailuresLeaveTheirSqlErrorCode()
		{
			_db.ExecuteNonQuery(Insert(1, "one"));
			// The second insert of id 1 breaks the primary key on items.
			Assert.Throws<SqlException>(() => _db.ExecuteNonQuery(Insert(1, "one")));
			Assert.Equal((int)SQLErrorCode.DuplicateRowInsertFailure, _db.SqlErrorCode);
			// Set before CreateCommand because the timeout is copied into a command when it is
			// made; a 1 second limit against a 5 second sleep makes it time out.
			_db.CommandTimeout = 1;
			ISqlCommandWrapper slow = _db.CreateCommand(CommandType.Text, "select pg_sleep(5)");
			Assert.Throws<SqlException>(() => _db.ExecuteScalar(slow));
			Assert.Equal((int)SQLErrorCode.TimeOut, _db.SqlErrorCode);
			ISqlDbConnection wrong = Login("encore", "wrong");
			Assert.Throws<SqlException>(() => wrong.Connect());
			// The refused login's number reaches the new connection's SqlErrorCode because Connect
			// opens through Run.
			Assert.Equal(18456, wrong.SqlErrorCode);
		}
	}
}
