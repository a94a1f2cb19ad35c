using System;
using System.Data;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// Wraps a single command. Parameters are addressed by name, so GetParameterValue and
	/// SetParameterValue must use the same name they were added with.
	/// </summary>
	public interface ISqlCommandWrapper  : IDisposable
	{
		int CommandTimeout {get;set;}

		/// <summary>
		/// add input parameter to db command
		/// </summary>
		/// <param name="name"></param>
		/// <param name="typeName"></param>
		/// <param name="value"></param>
		void AddInParameter(string name, String typeName, object value);

		/// <summary>
		/// add input parameter to db command
		/// </summary>
		/// <param name="name"></param>
		/// <param name="dbType"></param>
		/// <param name="value"></param>
		void AddInParameter(string name, SqlDbType dbType, object value);

		/// <summary>
		/// add output parameter to db command
		/// </summary>
		/// <param name="name"></param>
		/// <param name="dbType"></param>
		void AddOutParameter(string name, SqlDbType dbType);

		/// <summary>
		/// add output parameter to db command with a size
		/// </summary>
		/// <param name="name"></param>
		/// <param name="dbType"></param>
		/// <param name="size"></param>
		void AddOutParameter(string name, SqlDbType dbType, int size);

		/// <summary>
		/// add parameter to db command with all values
		/// </summary>
		/// <param name="name"></param>
		/// <param name="sqlType"></param>
		/// <param name="size"></param>
		/// <param name="direction"></param>
		/// <param name="nullable"></param>
		/// <param name="precision"></param>
		/// <param name="scale"></param>
		/// <param name="sourceColumn"></param>
		/// <param name="sourceVersion"></param>
		/// <param name="value"></param>
		void AddParameter(string name, SqlDbType sqlType, int size, ParameterDirection direction,
		                  bool nullable, byte precision, byte scale, 
		                  string sourceColumn, DataRowVersion sourceVersion, object value);
		
		/// <summary>
		/// Gets the value of the parameter in the underlying Sql Command object.
		/// </summary>
		/// <param name="name">name of the parameter to get the value for.</param>
		/// <returns></returns>
		object GetParameterValue(string name);

		/// <summary>
		/// Sets the value of the parameter in the undelying Sql Command object.
		/// </summary>
		/// <param name="name">name of the parameter with the appropriate stored procedure.</param>
		/// <param name="value">value to set the parameter as.</param>
		void SetParameterValue(string name, object value);

		/// <summary>
		/// Declared with new, so a call through IDisposable and a call through this interface can
		/// run different implementations.
		/// </summary>
		new void Dispose();
	}
}
