using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.AI
{
	/// <summary>
	/// Idle ships are sent across the body of water they are in (GatherUnusedUnitsPlanner), which
	/// the AI finds from the water areas numbered when a map is set up.
	/// </summary>
	public class TerrainAnalysisTests
	{
		[Fact]
		public void SeasSplitByLandAreSeparateAreasAndAHarbourUsesTheSeaBesideIt()
		{
			ShippedData.Load();

			// columns 0-1 and 8-9 are sea, the rest grassland
			int land = TerrainType.GetTerrainTypeFromID("Grassland").Index;
			int sea = TerrainType.GetTerrainTypeFromID("Sea").Index;
			var map = new SMap(10, 6);
			for (int y = 0; y < 6; y++)
				for (int x = 0; x < 10; x++)
					map.SetTerrain(x, y, x < 2 || x > 7 ? sea : land);
			SMap previous = SMap.Current;
			SMap.SetCurrent(map);
			try {
				TerrainAnalysis.AnalysizeMap();
				CheckAreas(map);
			}
			finally {
				// the map of other tests is left as it was, its seas numbered again when asked
				if (previous != null)
					SMap.SetCurrent(previous);
				TerrainAnalysis.WaterAreaMap = null;
			}
		}

		static void CheckAreas(SMap map)
		{
			var west = TerrainAnalysis.GetWaterArea(new SPos(0, 3));
			var east = TerrainAnalysis.GetWaterArea(new SPos(9, 3));
			Assert.NotEqual(west.ID, east.ID);
			Assert.Equal(12, west.GetHexes(map, TerrainAnalysis.WaterAreaMap).Count);
			Assert.DoesNotContain(new SPos(9, 3), west.GetHexes(map, TerrainAnalysis.WaterAreaMap));
			Assert.Equal(west.ID, TerrainAnalysis.GetWaterArea(new SPos(2, 3)).ID);
			Assert.Empty(TerrainAnalysis.GetWaterArea(new SPos(5, 3)).GetHexes(map, TerrainAnalysis.WaterAreaMap));
		}
	}
}
