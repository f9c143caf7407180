using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Runs the settlements of an AI player, or the managed settlements of a human: farms are laid
	/// out where food runs short, and the building that best fits each settlement's management
	/// setting is asked for as a production request (ProductionManager approves what the budget
	/// allows).
	/// </summary>
	public static class AISettlementManager
	{
		// food production is kept this much above what the people eat
		const float FoodMargin = 1.2f;
		// farms are laid out no further than this from the settlement
		const int FarmRange = 3;

		public static void DoAllSettlements(AIPlayer aiPlayer, int consBudget, int upkeepBudget)
		{
			foreach (Settlement set in Settlement.OfPlayer(aiPlayer.Player)) {
				if (set.TurmoilTurnsLeft > 0) continue;
				BuildFarms(aiPlayer, set);
				DoConstruction(aiPlayer, set, consBudget, upkeepBudget);
			}
		}

		/// <summary>
		/// Starts one farm at a time, on the nearest farmable hex, while the settlement grows less
		/// food than it needs.
		/// </summary>
		public static void BuildFarms(AIPlayer aiPlayer, Settlement set)
		{
			Player p = aiPlayer.Player;
			if (set.FarmImprovementQueue.Items.Count > 0 || !set.CanImproveTerrain(p)) return;
			if (set.PopManager.GetProjectedFoodProduction() >= set.PopManager.FoodNeeded * FoodMargin) return;

			Pair<SPos, TerrainType.ImprovementPotential> best = null;
			foreach (var hex in TerrainImprovement.GetImprovableHexes(TerrainImprovement.Type.Farm, p, set, set.Square, FarmRange, set.FarmImprovements))
				if (best == null || hex.first.Distance(set.Square) < best.first.Distance(set.Square))
					best = hex;
			if (best != null)
				Orders.ImproveHex(p, best.first, best.second, set);
		}

		/// <summary>
		/// Asks for the best building for the settlement while its build queue is empty.
		/// </summary>
		public static void DoConstruction(AIPlayer aiPlayer, Settlement set, int consBudget, int upkeepBudget)
		{
			Player p = aiPlayer.Player;
			if (!set.CanConstruct(p) || set.InternalBuildQueue.Items.Count > 0) return;

			AutoManageSetting focus = set.AutoManagement;
			if (focus == AutoManageSetting.None)
				focus = AutoManageSetting.Growth;
			BuildingType best = null;
			float bestPriority = 0;
			foreach (BuildingType bt in ConstructionHelper.GetTypesBuildable(set, set.InternalBuildQueue)) {
				// what the budget can't pay, even saving up for it, is not asked for
				if (bt.Upkeep > upkeepBudget || ConstructionHelper.GetConstructionCostAt(bt, set) > consBudget * aiPlayer.FinanceManager.MaxTurnsToSaveForItem) continue;
				float priority = GetPriority(bt, focus);
				if (priority > bestPriority) {
					bestPriority = priority;
					best = bt;
				}
			}
			if (best != null)
				aiPlayer.AddProductionRequest(new ProductionRequest(set, best, bestPriority, null));
		}

		/// <summary>
		/// Cheap buildings with little upkeep come first; those serving the settlement's focus
		/// count three times.
		/// </summary>
		static float GetPriority(BuildingType bt, AutoManageSetting focus)
		{
			float priority = 100f / (1f + bt.ConstructionCost / 100f + bt.Upkeep / 5f);
			bool fits;
			switch (focus) {
				case AutoManageSetting.Growth:
					fits = bt.Has(CapabilityType.MaxPopulation) || bt.Has(CapabilityType.StoreFood);
					break;
				case AutoManageSetting.Income:
					fits = bt.Has(CapabilityType.MineIncome);
					break;
				case AutoManageSetting.Defense:
					fits = bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall || bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower;
					break;
				case AutoManageSetting.Military:
					fits = bt.IsMilitary;
					break;
				case AutoManageSetting.Culture:
					fits = bt.IsReligious;
					break;
				default:
					fits = false;
					break;
			}
			return fits ? priority * 3 : priority;
		}
	}
}
