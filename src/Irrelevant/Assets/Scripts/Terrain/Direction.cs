/*
 * Six directions, 0 to 5, starting with First, which equals NorthWest; Num and None are both 6.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
	public enum Direction
	{
		First,
		NorthWest = 0,
		NorthEast,
		East,
		SouthEast,
		SouthWest,
		West,
		Num,
		None = 6
	}
}
