/*
 * Four seasons, 0 to 3; Any and NumSeasons share the value 4.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
	public enum SeasonType
	{
		Spring,
		Summer,
		Autumn,
		Winter,
		Any,
		NumSeasons = 4
	}
}
