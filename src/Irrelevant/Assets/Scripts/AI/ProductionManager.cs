/*
 * Decides which production requests an AI player starts this turn, within a money budget and
 * separate building and military upkeep allowances. Requests are taken in descending priority.
 * Each one is started, trimmed to a unit subset that fits, saved for, or skipped. The budget and
 * upkeep counters passed by reference shrink as requests are handled, and the amounts set aside
 * are handed to the finance manager at the end.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.Collections.Generic;
using System.Text;

namespace Irrelevant.Assets.Scripts.AI
{
	public class ProductionManager
	{
		public ProductionManager() { }

		private static StringBuilder debugSB = new StringBuilder();
		public static void ApproveProduction(AIPlayer aiPlayer, List<ProductionRequest> requests, ref int budget,
			ref int totalUpkeepIncrease, ref int buildingUpkeepIncrease, ref int militaryUpkeepIncrease)
		{
			float initialBudget = budget;
			int militatyTotal = 0;
			int buildingTotal = 0;
			// Sorts in descending priority, e.g. priorities 0.2, 0.9 and 0.5 are handled as 0.9,
			// 0.5, 0.2.
			requests.Sort(delegate(ProductionRequest x, ProductionRequest y)
				{
					return x.Priority < y.Priority ? 1 : x.Priority > y.Priority ? -1 : 0;
				});
			for (int i = 0; i < requests.Count; ++i)
			{
				var r = requests[i];
				bool willProduce = false;
				// Unit requests draw on the military upkeep allowance and buildings on the
				// building one, each capped by the total allowance; e.g. military 8 with total 5
				// gives 5.
				int intUpkeepBudget = r.Building == null ? militaryUpkeepIncrease : buildingUpkeepIncrease;
				if (intUpkeepBudget > totalUpkeepIncrease)
				{
					intUpkeepBudget = totalUpkeepIncrease;
				}
				
				if (r.Cost > budget)
				{
					// Trimming keeps only units that fit the budget and upkeep allowance; if any
					// remain, the request is started at its reduced cost.
					if (r.UnitList !=null && r.CanBuildPartial)
					{
						ReduceUnitList(r, budget, intUpkeepBudget,aiPlayer.Player);
						if (r.UnitList.Count > 0)
						{
							willProduce = true;
						}
					}
					// An item that is too costly, not produced now, but affordable within MaxTurnsToSaveForItem turns
					// of the starting budget has money set aside for it. This uses the cost after
					// any trimming above.
					if (!willProduce && budget > 0 && r.Upkeep <= intUpkeepBudget && r.Cost < initialBudget * aiPlayer.FinanceManager.MaxTurnsToSaveForItem)
					{
						// Only the amount returned by OffsetForFuture is deducted, and it is
						// totalled per category for SaveBudgetForNextTurn.
						int cost = aiPlayer.FinanceManager.OffsetForFuture(r.Cost);
						budget -= cost;
						int upkep = aiPlayer.FinanceManager.OffsetForFuture(r.Upkeep);
						totalUpkeepIncrease -= upkep;
						if (r.Building != null)
						{
							buildingUpkeepIncrease -= upkep;
							buildingTotal += cost;
						}
						else if (r.UnitList != null)
						{
							militaryUpkeepIncrease -= upkep;
							militatyTotal += cost;
						} 
					}
				}
				else if (r.Upkeep > intUpkeepBudget)
				{
					// The request is affordable but exceeds the upkeep allowance, so a unit
					// request may still be trimmed, while a building is skipped.
					if (r.UnitList != null && r.CanBuildPartial)
					{
						ReduceUnitList(r, budget, intUpkeepBudget, aiPlayer.Player);
						if (r.UnitList.Count > 0)
						{
							willProduce = true;
						}
					}
				}
				else
				{
					willProduce = true;
				}
				if (willProduce)
				{
					r.BeginProduction();
					budget -= r.Cost;
					totalUpkeepIncrease -= r.Upkeep;
					if (r.Building != null)
					{
						buildingUpkeepIncrease -= r.Upkeep;
					}
					else if (r.UnitList != null)
					{
						militaryUpkeepIncrease -= r.Upkeep;
					}
				}
				// Clamping means an overspend is not carried as a debt into the budget checks of
				// later requests.
				if (budget < 0 )
				{
					budget = 0;
				}
			}
			aiPlayer.FinanceManager.SaveBudgetForNextTurn(militatyTotal, buildingTotal);
		}

		/// <summary>
		/// try to reduce the unit list 
		/// </summary>
		private static void ReduceUnitList(ProductionRequest pr, int budget, int upkeepBudget, Player player)
		{
			// Greedily takes the most expensive unit that still fits the remaining budget and
			// upkeep, then repeats until nothing fits; e.g. budget 100 with costs 60, 50 and 30
			// takes 60, then 30.
			var resultList = new List<UnitType>(pr.UnitList.Count);
			while (pr.UnitList.Count > 0)
			{
				UnitType val = null;
				int valRC = -1;
				foreach (UnitType u in pr.UnitList)
				{
					int recruitCost = OfficeEffectsManager.GetModifiedRecruitmentCost(u.RecruitmentCost, player);
					int upkeepCost = OfficeEffectsManager.GetUpkeepIncludingCorruption(u, player);
					if (recruitCost <= budget && upkeepCost <= upkeepBudget && recruitCost > valRC)
					{
						valRC = recruitCost;
						val = u;
					}
				}
				if (val == null)
				{
					break;
				}
				resultList.Add(val);
				pr.UnitList.Remove(val);
				budget -= OfficeEffectsManager.GetModifiedRecruitmentCost(val.RecruitmentCost, player);
				upkeepBudget -= OfficeEffectsManager.GetUpkeepIncludingCorruption(val, player);
			}
			// Units that never fit are dropped, and cost and upkeep are recomputed from the kept
			// units with office modifiers and corruption applied.
			pr.UnitList = resultList;
			pr.Cost = 0;
			pr.Upkeep =0;
			foreach (UnitType ut in resultList)
			{
				pr.Cost += OfficeEffectsManager.GetModifiedRecruitmentCost(ut.RecruitmentCost, player);
				pr.Upkeep += OfficeEffectsManager.GetUpkeepIncludingCorruption(ut, player);
			}
		}

	}
}
