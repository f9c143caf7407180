/*
 * Whether null values are included (0) or ignored (1) during serialization.
 */
namespace Newtonsoft.Json
{
	public enum NullValueHandling
	{
		Include,
		Ignore
	}
}
