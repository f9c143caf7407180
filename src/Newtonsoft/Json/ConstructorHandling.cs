/*
 * Sets whether Json.NET may use a non-public default constructor; Default is 0.
 */
namespace Newtonsoft.Json
{
	public enum ConstructorHandling
	{
		Default,
		AllowNonPublicDefaultConstructor
	}
}
