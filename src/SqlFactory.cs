using System;
using System.Collections;
using System.Collections.Generic;
using Encore.DataContainers;
using Encore.BusinessAreas.Infrastructure.Contracts;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// The numeric values may be stored or passed between layers, so existing members must keep
	/// their numbers.
	/// </summary>
	public enum ConnectionType
	{
		WarehouseDatabase = 0,
		EncoreDatabase = 1,
		ModemManagementDatabase = 2,
		EWSDatabase = 3,
		InternalDatabase = 4,
		CacheDatabase = 5
	}

	public static class SqlFactory
	{
		/// <summary>
		/// Used to stage SQL Server Factory implementation.
		/// </summary>
		private static SqlBAFactory _sqlFactory = new SqlBAFactory();

		/// <summary>
		/// This gets the Sql server object for the interface the caller specifies using the parameters. 
		/// They are in the config file.
		/// </summary>
		/// <returns>Strongly typed object.</returns>
		public static T GetObject<T>()
		{
			// Resolves T using connection settings from the config file.
			return _sqlFactory.GetObject<T>();
		}

		/// <summary>
		/// This gets the Sql server object for the interface the caller specifies using the passed in parameters.
		/// </summary>
		/// <returns>Strongly typed object.</returns>
		public static T GetObject<T>(string dbServerAddress, 
			string dbName, string dbUsername, string dbPassword, SQLAuthenticationMode dbAuthenticationMode)
		{
			return _sqlFactory.GetObjectWithParameters<T>(dbServerAddress, dbName, dbUsername, dbPassword, dbAuthenticationMode);
		}

		/// <summary>
		/// Resolves T for the named database. DALBase calls this once per thread for each
		/// connection type.
		/// </summary>
		public static T GetObject<T>(ConnectionType connectionType)
		{
			return _sqlFactory.GetObjectWithParameters<T>(connectionType);
		}

        /// <summary>
        /// This gets the Sql server object for the interface the caller specifies using the passed in parameters.
        /// </summary>
        /// <returns>Strongly typed object.</returns>
        public static T GetObject<T>(ISqlDbConnection connection)
        {
            // Resolves T bound to an existing connection, so the object shares that connection and
            // any transaction open on it.
            return _sqlFactory.GetObjectWithParameters<T>(connection);
        }
	}

	/// <summary>
	/// This class is inherited from BAFactoryBase class to register all the classes of sql factory.
	/// </summary>
	internal class SqlBAFactory : BAFactoryBase
	{
		/// <summary>
		/// Passthru Object Factory
		/// </summary>
		/// <returns></returns>
		internal T GetObjectWithParameters<T>(string dbServerAddress, 
			string dbName, string dbUsername, string dbPassword, SQLAuthenticationMode dbAuthenticationMode)
		{
			// These wrappers exist because the base methods are not reachable from SqlFactory;
			// they only forward the call.
			return base.GetObjectWithParameters<T>(dbServerAddress, dbName, dbUsername, dbPassword, dbAuthenticationMode);
		}

		internal T GetObjectWithParameters<T>(ConnectionType connectionType)
		{
			return base.GetObjectWithParameters<T>(connectionType);
		}

		internal T GetObjectWithParameters<T>(ISqlDbConnection connection)
		{
			return base.GetObjectWithParameters<T>(connection);
		}

		/// <summary>
		/// Types are resolved by assembly and class name at run time. Renaming or moving these
		/// classes breaks resolution without a compile error.
		/// </summary>
		protected override IEnumerable<TypeDefinition> RegisterSupportedTypes()
		{
			yield return new TypeDefinition 
			{	
				AssemblyName = "Encore.SqlServer", 
				ClassName = "Encore.SqlServer.DALTransaction", 
				Interface = typeof(IDALTransaction) 
			};

			yield return new TypeDefinition 
			{	
				AssemblyName = "Encore.SqlServer", 
				ClassName = "Encore.SqlServer.SqlDbConnection", 
				Interface = typeof(ISqlDbConnection) 
			};

			yield return new TypeDefinition 
			{	
				AssemblyName = "Encore.SqlServer", 
				ClassName = "Encore.SqlServer.ManagedSqlTransaction", 
				Interface = typeof(ISqlTransaction)
			};
		}
	}
}
