namespace Encore.DataContainers
{
	/// <summary>
	/// The languages the application supports; each value is the language's keyboard layout id.
	/// </summary>
	public enum SupportedLanguage
	{
		AmericanEnglish = 1033
	}
}
