using System.Configuration;

namespace Encore.Utilities
{
	/// <summary>
	/// Reads the appSettings of the program's config file.
	/// </summary>
	public static class Config
	{
		public static int GetInt(string key, int defaultValue)
		{
			string value = ConfigurationManager.AppSettings[key];
			return value == null ? defaultValue : int.Parse(value);
		}
	}
}
