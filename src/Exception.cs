namespace Encore.Exception
{
	/// <summary>
	/// Thrown when the data access layer is asked for something it cannot do.
	/// </summary>
	public class DataAccessException : System.Exception
	{
		public DataAccessException(string message) : base(message)
		{
		}
	}
}
