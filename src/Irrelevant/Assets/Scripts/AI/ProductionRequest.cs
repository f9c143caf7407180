/*
 * Describes one item the AI wants made, either a building or a list of units, with its cost,
 * upkeep and priority, for the production manager to approve or trim. BeginProduction turns an
 * approved request into game orders, then invokes the optional callback.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
	public class ProductionRequest
	{
		public int Cost;
		public int Upkeep;
		public float Priority;
		public BuildingType Building;
		public List<UnitType> UnitList;
		public bool CanBuildPartial;
		public Settlement Settlement;
		public SPos Hex;
		public string RequesterName;
		private ProductionGranted callback;

		public delegate void ProductionGranted(ProductionRequest rq);

		/// <summary>
		/// Cost comes from the construction cost at the settlement and upkeep from the building
		/// type; Hex keeps its default value.
		/// </summary>
		public ProductionRequest(Settlement set, BuildingType bt, float priority, ProductionGranted cb)
		{
			Settlement = set;
			callback = cb;
			Priority = priority;
			Building = bt;
			Cost = ConstructionHelper.GetConstructionCostAt(bt, set);
			Upkeep = bt.Upkeep;
		}

		public ProductionRequest(Settlement set, BuildingType bt, float priority, SPos position, ProductionGranted cb)
		{
			Settlement = set;
			callback = cb;
			Priority = priority;
			Hex = position;
			Building = bt;
			Cost = ConstructionHelper.GetConstructionCostAt(bt, set);
			Upkeep = bt.Upkeep;
		}

		/// <summary>
		/// Cost sums recruitment costs modified for the settlement owner, but upkeep sums base
		/// upkeep without corruption; ReduceUnitList later recomputes both including corruption.
		/// Partial recruitment is enabled.
		/// </summary>
		public ProductionRequest(List<UnitType> units, Settlement set, SPos hex, 
			float priority, ProductionGranted cb)
		{
			Settlement = set;
			callback = cb;
			Priority = priority;
			UnitList = units;
			Hex = hex;
			foreach (UnitType ut in units)
			{
				Cost += OfficeEffectsManager.GetModifiedRecruitmentCost(ut.RecruitmentCost, Settlement.Owner);
				Upkeep += ut.UpkeepCost;
			}
			CanBuildPartial = true;
		}

		private ProductionRequest()
		{ }

		public void BeginProduction()
		{
			// Buildings placed inside the settlement are queued there; others are queued at Hex.
			if (Building != null)
			{
				if (Building.InSettlement)
				{
					Orders.QueueBuilding(Settlement.Owner, Settlement, Building);
				}
				else
				{
					Orders.QueueExternalBuilding(Settlement.Owner, Settlement, Building, Hex);
				}
			}
			else if (UnitList != null)
			{
				Player p = Settlement.Owner;
				foreach (UnitType ut in UnitList)
				{
					// Each unit is recruited separately at Hex, from its own recruitment pool.
					int poolIndex = ut.RecruitmentPool.Index;
					Orders.Recruit(p, Settlement, ut, Hex, poolIndex);
				}
			}
			if (callback != null)
			{
				callback(this);
			}
		}

		/// <summary>
		/// Keeps Cost and Upkeep in step with the list, using the same rules as the unit
		/// constructor.
		/// </summary>
		public void AddUnit(UnitType ut)
		{
			UnitList.Add(ut);
			Cost += OfficeEffectsManager.GetModifiedRecruitmentCost(ut.RecruitmentCost, Settlement.Owner);
			Upkeep += ut.UpkeepCost;
		}
	}
}
