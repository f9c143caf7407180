/*
 * Four ways to treat a DateTime's kind: Local, Utc, Unspecified or RoundtripKind.
 */
namespace Newtonsoft.Json.Converters
{
	public enum JsonDateTimeSerializationMode
	{
		Local,
		Utc,
		Unspecified,
		RoundtripKind
	}
}
