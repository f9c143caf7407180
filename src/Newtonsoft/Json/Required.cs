/*
 * Whether a member is required: Default, AllowNull or Always, valued 0 to 2.
 */
namespace Newtonsoft.Json
{
	public enum Required
	{
		Default,
		AllowNull,
		Always
	}
}
