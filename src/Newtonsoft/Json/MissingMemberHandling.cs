/*
 * What happens when JSON names a member the type lacks: Ignore (0) or Error (1).
 */
namespace Newtonsoft.Json
{
	public enum MissingMemberHandling
	{
		Ignore,
		Error
	}
}
