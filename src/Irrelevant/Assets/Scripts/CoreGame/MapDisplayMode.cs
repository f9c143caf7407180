/*
 * Three map views: Normal, TerrainType and ClimateType, valued 0 to 2.
 */
namespace Irrelevant.Assets.Scripts.CoreGame
{
	public enum MapDisplayMode
	{
		Normal,
		TerrainType,
		ClimateType
	}
}
