/*
 * How self-referencing loops are handled: Error, Ignore or Serialize, valued 0 to 2.
 */
namespace Newtonsoft.Json
{
	public enum ReferenceLoopHandling
	{
		Error,
		Ignore,
		Serialize
	}
}
