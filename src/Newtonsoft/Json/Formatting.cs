/*
 * JSON output layout: None (0) writes compact output, and Indented adds indentation.
 */
namespace Newtonsoft.Json
{
	public enum Formatting
	{
		None,
		Indented
	}
}
