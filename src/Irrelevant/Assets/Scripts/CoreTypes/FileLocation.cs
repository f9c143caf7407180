/*
 * Where a file comes from: Unknown (0), Resource, Local or Workshop.
 */
namespace Irrelevant.Assets.Scripts.CoreTypes
{
	public enum FileLocation
	{
		Unknown,
		Resource,
		Local,
		Workshop
	}
}
