/*
 * How members are chosen for serialization: OptOut (0) or OptIn (1).
 */
namespace Newtonsoft.Json
{
	public enum MemberSerialization
	{
		OptOut,
		OptIn
	}
}
