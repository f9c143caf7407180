/*
 * Checks road networks on a fresh 12 by 12 map: adding roads merges networks, destroying a road
 * splits them, and the placement checks refuse a road that would touch a second road. The
 * constructor resets the static map and networks before every test.
 */
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// Roads join into networks hex by hex; trade and movement ask RoadNetwork.Map which network
	/// a road hex belongs to.
	/// </summary>
	[Collection("Map")]
	public class RoadNetworkTests
	{
		public RoadNetworkTests()
		{
			SMap.SetCurrent(new SMap(12, 12));
			RoadNetwork.ClearForNewGame();
		}

		[Fact]
		public void ARoadBetweenTwoNetworksJoinsThemAndTakingItAwaySplitsThem()
		{
			// Hexes 2,2 and 4,2 are two apart, so each starts its own network until 3,2 bridges
			// them.
			RoadNetwork.AddRoad(new SPos(2, 2));
			RoadNetwork.AddRoad(new SPos(4, 2));
			Assert.NotSame(RoadNetwork.Map.Get(new SPos(2, 2)), RoadNetwork.Map.Get(new SPos(4, 2)));

			RoadNetwork.AddRoad(new SPos(3, 2));
			Assert.Same(RoadNetwork.Map.Get(new SPos(2, 2)), RoadNetwork.Map.Get(new SPos(4, 2)));

			RoadNetwork.DestroyRoad(new SPos(3, 2));
			Assert.False(RoadNetwork.Map[new SPos(3, 2)]);
			Assert.NotNull(RoadNetwork.Map.Get(new SPos(2, 2)));
			Assert.NotSame(RoadNetwork.Map.Get(new SPos(2, 2)), RoadNetwork.Map.Get(new SPos(4, 2)));
		}

		[Fact]
		public void ANewRoadMayTouchNoRoadButTheOneItComesFrom()
		{
			RoadNetwork.AddRoad(new SPos(2, 2));
			Assert.True(RoadNetwork.AdjacentRoadsAllowRoad(new SPos(3, 2), new SPos(2, 2)));
			RoadNetwork.AddRoad(new SPos(4, 2));
			Assert.False(RoadNetwork.AdjacentRoadsAllowRoad(new SPos(3, 2), new SPos(2, 2)));
			Assert.True(RoadNetwork.HexAdjacentToAny(new SPos(3, 3)));
			Assert.False(RoadNetwork.HexAdjacentToAny(new SPos(8, 8)));
		}
	}
}
