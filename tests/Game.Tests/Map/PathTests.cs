using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// Stacks move along paths that HexMovePath finds over the map's terrain, as the orders of a
	/// turn ask for them.
	/// </summary>
	[Collection("Map")]
	public class PathTests
	{
		static SMap MapWithSeaWall(int gapY)
		{
			ShippedData.Load();
			var map = new SMap(12, 12);
			map.Fill(TerrainType.GetTerrainTypeFromID("Grassland"), ClimateType.Types[0]);
			for (int y = 0; y < 12; ++y)
				if (y != gapY)
					map.SetTerrain(6, y, TerrainType.GetTerrainTypeFromID("Sea").Index);
			SMap.SetCurrent(map);
			Settlement.Map.InitForNewMap();
			RoadNetwork.ClearForNewGame();
			HexMovePath.InitForNewMap(map);
			return map;
		}

		[Fact]
		public void ALandPathGoesRoundWaterThroughTheGap()
		{
			SMap map = MapWithSeaWall(9);
			HexMovePath path = HexMovePath.GetPath(new SPos(2, 3), new SPos(10, 3), null, HexMoveCaps.SimpleLandCaps,
				HexMovePath.MovementRestriction.AllowUnexplored, int.MaxValue);
			Assert.NotNull(path);
			var hexes = path.GetPathIncludingStart();
			Assert.Equal(new SPos(10, 3), hexes[hexes.Count - 1]);
			Assert.Contains(new SPos(6, 9), hexes);
			for (int i = 1; i < hexes.Count; ++i)
			{
				Assert.True(hexes[i - 1].IsAdjacent(hexes[i]));
				Assert.False(map.GetTerrain(hexes[i]).IsWater);
			}
		}

		[Fact]
		public void NoLandPathCrossesUnbrokenWater()
		{
			MapWithSeaWall(-1);
			Assert.Null(HexMovePath.GetPath(new SPos(2, 3), new SPos(10, 3), null, HexMoveCaps.SimpleLandCaps,
				HexMovePath.MovementRestriction.AllowUnexplored, int.MaxValue));
		}

		/// <summary>A settlement's route from a trade resource is its route to it reversed, so it runs back over the same hexes.</summary>
		[Fact]
		public void AReversedPathRunsBackOverTheSameHexes()
		{
			MapWithSeaWall(9);
			HexMovePath path = HexMovePath.GetPath(new SPos(2, 3), new SPos(10, 3), null, HexMoveCaps.SimpleLandCaps,
				HexMovePath.MovementRestriction.AllowUnexplored, int.MaxValue);
			var there = path.GetPathIncludingStart();
			there.Reverse();
			Assert.Equal(there, HexMovePath.GetReversePath(path).GetPathIncludingStart());
		}
	}
}
