using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// How a settlement's farmers and flocks are spread over its hexes (PopulationManager): a farm
	/// takes two farmers at most, each hex gets its first farmer before any gets a second, and a
	/// grazed hex holds as many flocks as its terrain's Grazing.
	/// </summary>
	[Collection("Map")]
	public class FoodSupplyTests
	{
		static List<FoodSupplyHex> Hexes(string terrain, int count)
		{
			var map = new SMap(8, 8);
			map.Fill(TerrainType.GetTerrainTypeFromID(terrain), ClimateType.Types[0]);
			SMap.SetCurrent(map);
			var list = new List<FoodSupplyHex>();
			for (int i = 0; i < count; ++i)
				list.Add(new FoodSupplyHex(new SPos(i, 0)));
			return list;
		}

		[Fact]
		public void FarmersGoOneToEachFarmBeforeAnyGetsASecond()
		{
			ShippedData.Load();
			List<FoodSupplyHex> farms = Hexes("Farmland", 3);
			TerrainType farmland = TerrainType.GetTerrainTypeFromID("Farmland");

			Assert.Equal(4, FoodSupplyHex.AllocateLabour(farms, 4));
			Assert.Equal(new[] { 2, 1, 1 }, farms.ConvertAll(f => f.LabourAllocated).ToArray());
			Assert.Equal(farmland.FoodProduction2 + 2 * farmland.FoodProduction1, FoodSupplyHex.GetTotalFarmingProduction(farms));
			// Only two more farmers fit.
			Assert.Equal(2, FoodSupplyHex.AllocateLabour(farms, 5));
		}

		[Fact]
		public void TheFewestFarmersToFeedCountFirstFarmersFirst()
		{
			ShippedData.Load();
			List<FoodSupplyHex> farms = Hexes("Farmland", 2);
			TerrainType farmland = TerrainType.GetTerrainTypeFromID("Farmland");
			Assert.Equal(0, FoodSupplyHex.GetMinFarmLabourToFeedPopulation(farms, 0f));
			Assert.Equal(2, FoodSupplyHex.GetMinFarmLabourToFeedPopulation(farms, 2 * farmland.FoodProduction1));
			Assert.Equal(3, FoodSupplyHex.GetMinFarmLabourToFeedPopulation(farms, 2 * farmland.FoodProduction1 + 0.1f));
			Assert.Equal(4, FoodSupplyHex.GetMinFarmLabourToFeedPopulation(farms, 1000f));
		}

		[Fact]
		public void FlocksFillTheTendedPasturesInTurn()
		{
			ShippedData.Load();
			List<FoodSupplyHex> pastures = Hexes("Grassland", 3);
			int perHex = TerrainType.GetTerrainTypeFromID("Grassland").Grazing;
			Assert.Equal(2, FoodSupplyHex.CalcGrazingHexesNeeded(pastures, perHex + 1));
			// One labour tends two hexes; the flocks beyond them graze nowhere.
			FoodSupplyHex.AllocateFlocks(pastures, 1, 3 * perHex);
			Assert.Equal(new[] { perHex, perHex, 0 }, pastures.ConvertAll(f => f.FlocksAllocated).ToArray());
		}
	}
}
