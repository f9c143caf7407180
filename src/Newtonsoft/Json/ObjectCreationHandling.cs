/*
 * Whether deserialization reuses existing objects or replaces them: Auto, Reuse or Replace.
 */
namespace Newtonsoft.Json
{
	public enum ObjectCreationHandling
	{
		Auto,
		Reuse,
		Replace
	}
}
