using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	/// <summary>
	/// A hex that feeds a settlement, farmed or grazed. A farm takes up to two farmers: the first
	/// brings in the terrain's FoodProduction1, and with the second the hex gives FoodProduction2
	/// in all. A grazed hex holds as many flocks as the terrain's Grazing, each giving
	/// SettlementRules.FoodPerFlock. Lists of these are ranked best first, and labour and flocks
	/// go to the front of the list first.
	/// </summary>
	public class FoodSupplyHex
	{
		public const int MaxFarmersPerHex = 2;

		public readonly SPos Pos;
		public readonly float RawFoodProduction1;
		private readonly float rawFoodProduction2;
		private readonly int grazing;
		public int LabourAllocated { get; private set; }
		public int FlocksAllocated { get; set; }

		/// <summary>For a saved game: its fields are read back, and the map may not be loaded yet.</summary>
		private FoodSupplyHex()
		{
		}

		public FoodSupplyHex(SPos pos)
		{
			Pos = pos;
			TerrainType tt = SMap.Current.GetTerrain(pos);
			RawFoodProduction1 = tt.FoodProduction1;
			rawFoodProduction2 = tt.FoodProduction2;
			grazing = tt.Grazing;
		}

		public void ClearLabour()
		{
			LabourAllocated = 0;
		}

		private float FarmProduction
		{
			get { return LabourAllocated == 0 ? 0f : (LabourAllocated == 1 ? RawFoodProduction1 : rawFoodProduction2); }
		}

		/// <summary>
		/// Better farms first: more food with both farmers, then more with one.
		/// </summary>
		public static int RankForFarming(FoodSupplyHex a, FoodSupplyHex b)
		{
			int c = b.rawFoodProduction2.CompareTo(a.rawFoodProduction2);
			return c != 0 ? c : b.RawFoodProduction1.CompareTo(a.RawFoodProduction1);
		}

		public static int RankForGrazing(FoodSupplyHex a, FoodSupplyHex b)
		{
			return b.grazing.CompareTo(a.grazing);
		}

		/// <summary>
		/// Adds labour to the hexes: one farmer to each hex in turn, then a second to each; returns
		/// how much labour the hexes took.
		/// </summary>
		public static int AllocateLabour(List<FoodSupplyHex> hexes, int labour)
		{
			int taken = 0;
			for (int farmers = 1; farmers <= MaxFarmersPerHex; ++farmers)
			{
				foreach (FoodSupplyHex h in hexes)
				{
					if (taken == labour)
						return taken;
					if (h.LabourAllocated < farmers)
					{
						h.LabourAllocated++;
						taken++;
					}
				}
			}
			return taken;
		}

		public static float GetTotalFarmingProduction(List<FoodSupplyHex> hexes)
		{
			float total = 0f;
			foreach (FoodSupplyHex h in hexes)
				total += h.FarmProduction;
			return total;
		}

		/// <summary>
		/// The farmers needed, placed as AllocateLabour places them, to grow requiredFood; all the
		/// hexes can take when they cannot grow that much.
		/// </summary>
		public static short GetMinFarmLabourToFeedPopulation(List<FoodSupplyHex> hexes, float requiredFood)
		{
			float food = 0f;
			short labour = 0;
			for (int farmers = 1; farmers <= MaxFarmersPerHex; ++farmers)
			{
				foreach (FoodSupplyHex h in hexes)
				{
					if (food >= requiredFood)
						return labour;
					food += farmers == 1 ? h.RawFoodProduction1 : h.rawFoodProduction2 - h.RawFoodProduction1;
					labour++;
				}
			}
			return labour;
		}

		/// <summary>
		/// How many of the hexes, taken in order, it takes to hold the flocks; all of them when
		/// they cannot.
		/// </summary>
		public static int CalcGrazingHexesNeeded(List<FoodSupplyHex> hexes, int flocks)
		{
			int needed = 0;
			foreach (FoodSupplyHex h in hexes)
			{
				if (flocks <= 0)
					break;
				flocks -= h.grazing;
				needed++;
			}
			return needed;
		}

		/// <summary>
		/// Puts the flocks on as many hexes as the grazing labour can tend, filling each hex in
		/// turn; flocks that find no room graze nowhere.
		/// </summary>
		public static void AllocateFlocks(List<FoodSupplyHex> hexes, int labour, int flocks)
		{
			int tended = (int)(labour / SettlementRules.LaborNeededPerGrazedHex);
			foreach (FoodSupplyHex h in hexes)
			{
				int placed = 0;
				if (tended > 0 && flocks > 0)
				{
					placed = System.Math.Min(h.grazing, flocks);
					flocks -= placed;
					tended--;
				}
				h.FlocksAllocated = placed;
			}
		}

		public static float GetTotalGrazingProduction(List<FoodSupplyHex> hexes)
		{
			int flocks = 0;
			foreach (FoodSupplyHex h in hexes)
				flocks += h.FlocksAllocated;
			return flocks * SettlementRules.FoodPerFlock;
		}
	}
}
