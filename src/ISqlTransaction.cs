using System;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// Helps with managing database transactions with out worrying about the underlying ADO.net
	/// </summary>
	public interface ISqlTransaction : IDisposable
	{
		/// <summary>
		/// Begins a new database transaction.
		/// </summary>		
		void BeginTransaction();
	
		/// <summary>
		/// Commits a database transaction
		/// </summary>
		void CommitTransaction();

		/// <summary>
		/// Rollsback a transaction
		/// </summary>
		void RollbackTransaction();

		/// <summary>
		/// Disconnects the underlying connection
		/// </summary>
		void Disconnect();

		/// <summary>
		/// Declared with new, so a call through IDisposable and a call through this interface can
		/// run different implementations.
		/// </summary>
		new void Dispose();
	}
 }
