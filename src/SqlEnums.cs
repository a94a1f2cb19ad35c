using System;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// Enum for representing values of SqlErrorCodes 
	/// </summary>
	public enum SQLErrorCode
	{
		/// <summary>
		/// Dead lock was detected.
		/// </summary>
		DeadLock					= 1205,
		
		/// <summary>
		/// Time out was detected.
		/// </summary>
		TimeOut						= -2,

		/// <summary>
		/// Insert of a row when it already exists in sql.
		/// </summary>
		DuplicateRowInsertFailure	= 2601
	}

	/// <summary>
	/// Describes the Authentication mode for the connection coming in.
	/// </summary>
	public enum SQLAuthenticationMode
	{
		/// <summary>
		/// Unknown is -1, so SQLServer is 0 and the later members follow as 1 and 2. Inserting a
		/// member shifts these numbers.
		/// </summary>
		Unknown = -1,
		SQLServer,
		WindowsCurrentUser,
		WindowsImpersonation
	}
}
