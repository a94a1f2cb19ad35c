/*
 * Holds one SqlCommand and adds parameters to it by name. The constructor is internal, so
 * instances come from SqlDbConnection. That class later reaches the command through Command to set
 * its connection and transaction and run it.
 */
using System.Data;
using System.Data.SqlClient;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
	/// <summary>
	/// An ISqlCommandWrapper over a SqlCommand that SqlDbConnection creates.
	/// </summary>
	public class SqlCommandWrapper : ISqlCommandWrapper
	{
		internal SqlCommandWrapper(SqlCommand command)
		{
			Command = command;
		}

		internal SqlCommand Command { get; }

		public int CommandTimeout
		{
			get { return Command.CommandTimeout; }
			set { Command.CommandTimeout = value; }
		}

		/// <summary>
		/// Adds a table-valued parameter of the named table type.
		/// </summary>
		public void AddInParameter(string name, string typeName, object value)
		{
			// SqlDbType.Structured marks the parameter as table-valued; typeName must name a table
			// type on the server, and value is passed on as given.
			Command.Parameters.Add(new SqlParameter(name, SqlDbType.Structured) { TypeName = typeName, Value = value });
		}

		public void AddInParameter(string name, SqlDbType dbType, object value)
		{
			Command.Parameters.Add(name, dbType).Value = value;
		}

		public void AddOutParameter(string name, SqlDbType dbType)
		{
			// Size 0 suits fixed-size types such as BigInt; variable-length outputs such as
			// NVarChar use the overload with a size, as @last does in the tests.
			AddOutParameter(name, dbType, 0);
		}

		public void AddOutParameter(string name, SqlDbType dbType, int size)
		{
			Command.Parameters.Add(name, dbType, size).Direction = ParameterDirection.Output;
		}

		public void AddParameter(string name, SqlDbType sqlType, int size, ParameterDirection direction,
			bool nullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
		{
			Command.Parameters.Add(new SqlParameter(name, sqlType, size, direction, nullable, precision, scale, sourceColumn, sourceVersion, value));
		}

		public object GetParameterValue(string name)
		{
			// An unknown name throws from the parameter collection's indexer; an output value is
			// only filled in after the command has run.
			return Command.Parameters[name].Value;
		}

		public void SetParameterValue(string name, object value)
		{
			Command.Parameters[name].Value = value;
		}

		public void Dispose()
		{
			// Disposes the SqlCommand only; the connection it ran on is left as it is.
			Command.Dispose();
		}
	}
}
