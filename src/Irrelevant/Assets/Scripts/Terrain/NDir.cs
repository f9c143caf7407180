/*
 * The four sides in clockwise order from the top: Above, Right, Below, Left, valued 0 to 3.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
	internal enum NDir
	{
		Above,
		Right,
		Below,
		Left
	}
}
