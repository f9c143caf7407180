namespace Irrelevant.Assets.Scripts.Terrain
{
	/// <summary>
	/// A step on the square grid of the map: North and South keep the column, the diagonals change
	/// it by one. Which diagonals are hex neighbours depends on the row's parity (see SPos).
	/// </summary>
	public enum Dir8
	{
		None,
		North,
		NorthEast,
		East,
		SouthEast,
		South,
		SouthWest,
		West,
		NorthWest
	}
}
