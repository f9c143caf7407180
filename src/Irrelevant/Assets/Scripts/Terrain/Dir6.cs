/*
 * Six byte-sized directions, 1 to 6, after None at 0. FirstDir and LastDir mark the range, and Num
 * is 7.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
	public enum Dir6 : byte
	{
		None,
		FirstDir,
		NorthWest = 1,
		NorthEast,
		East,
		SouthEast,
		SouthWest,
		West,
		LastDir = West,
		Num
	}
}
