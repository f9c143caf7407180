/*
 * Plans how an AI player uses troops to hold down unrest in its own settlements. On each
 * allocation round the planner drops its old plans and builds one plan for every settlement whose
 * unsuppressed noble or peasant unrest is over 50. Each plan then works out how much suppression
 * it needs. Existing stacks are scored, split and allocated to the plans through the base helpers,
 * and each plan moves its stacks to the settlement. RequestRecruitment asks a recruiter to buy
 * units for any plan that is still short. PrepareForResourceAllocation has to run first, since
 * every other step reads the plans and needs it builds.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
	public class UnrestSuppressionPlanner : StackPlannerBase
	{
		/// <summary>
		/// Chooses units to recruit for one settlement and keeps a running total of the suppression
		/// they bring, stopping once that total reaches the amount it was given.
		/// </summary>
		private class UnrestRecruiter : RecruitmentPlannerBase
		{
			private Settlement targetSettlement;

			private SPos targetPos;

			private int suppressionNeeded;

			private int suppressionAdded;

			private bool suppressPeasants;

			private bool suppressNobles;

			public UnrestRecruiter(AIPlayer player, Settlement target, float priority, int supToAdd, bool peasants, bool nobles)
				: base(player, priority)
			{
				targetSettlement = target;
				targetPos = targetSettlement.Square;
				suppressionNeeded = supToAdd;
				suppressNobles = nobles;
				suppressPeasants = peasants;
				RequesterName = "Unrest Suppression " + target.Name;
			}

			protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
			{
				return GetClosestAvailableLocationIndex(src, unitTypeIndex, targetPos);
			}

			protected override bool InterestedInLocation(RecruitmentSource rs)
			{
				// Only recruitment sites fewer than 10 hexes from the settlement are used.
				return rs.Settlement.Square.Distance(targetPos) < 10;
			}

			protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
			{
				if (ut.NonCombat)
				{
					return 0f;
				}
				if (ut.IsNaval)
				{
					return 0f;
				}
				// Once the reserved units cover the need, every unit type scores zero, which halts
				// further picks.
				if (suppressionAdded >= suppressionNeeded)
				{
					return 0f;
				}
				if (ut.Category == UnitType.UnitCategory.Artillery || ut.Category == UnitType.UnitCategory.Naval)
				{
					return 0f;
				}
				if (ut.RecruitmentPool == null)
				{
					return 0f;
				}
				if (ut.Has(CapabilityType.FoundSettlement))
				{
					return 0f;
				}
				// Types whose pool would join the kind of rebels being suppressed are rejected,
				// because they would feed the unrest.
				if (suppressPeasants && ut.RecruitmentPool.WillJoinPeasentRebels)
				{
					return 0f;
				}
				if (suppressNobles && ut.RecruitmentPool.WillJoinNobleRebels)
				{
					return 0f;
				}
				int nobleValue = 0;
				int peasantValue = 0;
				if (suppressNobles)
				{
					nobleValue = SettlementRules.GetNobleSuppressionValue(ut);
				}
				if (suppressPeasants)
				{
					peasantValue = SettlementRules.GetPeasantSuppressionValue(ut);
				}
				// Takes the larger of the noble and peasant values; on a tie the peasant value is
				// used, which is the same number.
				int interest = ((nobleValue <= peasantValue) ? peasantValue : nobleValue);
				interest *= 10;
				if (ut.UpkeepCost > 0)
				{
					// Integer scaling by upkeep favours cheap units: a value of 3 gives 30, and an
					// upkeep of 40 turns that into 30 * 20 / 40 = 15. An upkeep of zero or less
					// leaves the score unscaled.
					interest = interest * 20 / ut.UpkeepCost;
				}
				return interest;
			}

			protected override bool IsDone()
			{
				return suppressionAdded >= suppressionNeeded;
			}

			protected override bool OkToProceed()
			{
				return true;
			}

			protected override void UnitReserved(RecruitmentSource src, UnitType ut)
			{
				// Adds the same larger-of-two value used when scoring, so IsDone tracks what
				// GetInterestForUnit was chasing.
				int nobleValue = (suppressNobles ? SettlementRules.GetNobleSuppressionValue(ut) : 0);
				int peasantValue = (suppressPeasants ? SettlementRules.GetPeasantSuppressionValue(ut) : 0);
				if (nobleValue > peasantValue)
				{
					suppressionAdded += nobleValue;
				}
				else
				{
					suppressionAdded += peasantValue;
				}
			}
		}

		/// <summary>
		/// Holds the suppression needed and allocated for one settlement, and scores, splits and
		/// moves existing stacks towards it.
		/// </summary>
		private class UnrestSuppressionPlan : StackPlannerBase
		{
			public bool suppressNobles;

			public bool suppressPeasants;

			public Settlement targetSettlement;

			public SPos targetPos;

			public float suppressionAllocated;

			public float suppressionNeeded;

			/// <summary>
			/// Multiplies every demand score from CalcDemandForStack.
			/// </summary>
			private int targetModifer = 1;

			public UnrestSuppressionPlan(AIPlayer aiPlayer, Settlement set, int numUnits, bool nobleTrouble, bool peasantTrouble)
				: base(aiPlayer)
			{
				suppressNobles = nobleTrouble;
				suppressPeasants = peasantTrouble;
				targetSettlement = set;
				targetPos = targetSettlement.Square;
			}

			protected UnrestSuppressionPlan()
			{
			}

			public override List<GameUnit> WantToSplitSet(AIUnitList unitSet)
			{
				// Leader units count as wanted, so a stack with a leader and no unwanted units is
				// still split, with its leader units returned.
				bool hasUnwanted = unitSet.Units.Exists((GameUnit x) => !WantUnit(x));
				bool hasLeader = unitSet.Units.Exists((GameUnit x) => x.HasLeader);
				if (!hasUnwanted && !hasLeader)
				{
					return null;
				}
				if (!hasUnwanted && hasLeader)
				{
					return unitSet.Units.FindAll((GameUnit x) => x.HasLeader);
				}
				// Any unwanted unit means only the wanted units, leaders among them, are kept.
				List<GameUnit> wanted = new List<GameUnit>();
				foreach (GameUnit unit in unitSet.Units)
				{
					if (WantUnit(unit))
					{
						wanted.Add(unit);
					}
				}
				return wanted;
			}

			public override float CalcDemandForStack(AIUnitList unitList)
			{
				// A plan that is already covered, or a naval stack, gets zero demand.
				if (suppressionAllocated >= suppressionNeeded)
				{
					return 0f;
				}
				if (unitList.IsNaval)
				{
					return 0f;
				}
				float demand = 0f;
				foreach (GameUnit unit in unitList.Units)
				{
					if (!WantUnit(unit))
					{
						continue;
					}
					demand += SuppressionValue(unit);
					if (unit.HasLeader)
					{
						Leader leader = Leader.GetLeader(unit);
						if (leader != null)
						{
							demand += SuppressionValue(leader);
						}
					}
				}
				int distance = targetPos.Distance(unitList.Hex);
				// The summed value is reduced by distance from the settlement using a range of 8
				// and a factor of 0.5.
				demand = StackPlannerBase.AdjustValueForDistance(demand, distance, 8, 0.5f);
				return demand *= targetModifer;
			}

			public override void AllocateSet(AIUnitList unitList)
			{
				base.AllocateSet(unitList);
				foreach (GameUnit unit in unitList.Units)
				{
					// Every unit in the allocated set adds its value here, together with any
					// leader it carries.
					suppressionAllocated += SuppressionValue(unit);
					if (unit.HasLeader)
					{
						Leader leader = Leader.GetLeader(unit);
						if (leader != null)
						{
							suppressionAllocated += SuppressionValue(leader);
						}
					}
				}
			}

			public override void PrepareForResourceAllocation()
			{
				base.PrepareForResourceAllocation();
				// Both totals are reset each round, so allocation starts again from zero.
				suppressionAllocated = (suppressionNeeded = 0f);
				if (suppressNobles)
				{
					// Only unrest above 40 needs covering, and the larger of the noble and peasant
					// needs wins: noble 70 and peasant 55 give a need of 30.
					suppressionNeeded = targetSettlement.Unrest.UnsuppressedNobleUnrest() - 40f;
				}
				if (suppressPeasants)
				{
					float peasantNeed = targetSettlement.Unrest.UnsuppressedPeasantUnrest() - 40f;
					if (peasantNeed > suppressionNeeded)
					{
						suppressionNeeded = peasantNeed;
					}
				}
			}

			public override void OrderUnits(bool mustMove = false)
			{
				foreach (AIUnitList allocatedUnitSet in allocatedUnitSets)
				{
					bool arrived = allocatedUnitSet.Hex == targetPos;
					// If the garrison cannot take the stack and it is one hex from the settlement,
					// it counts as arrived and waits there.
					if (!arrived && !targetSettlement.GarrisonStack.CanAddUnits(allocatedUnitSet.Units) && SettlementHelper.DistanceToSettlement(targetSettlement, allocatedUnitSet.Hex) == 1)
					{
						arrived = true;
					}
					if (!arrived)
					{
						float cost;
						HexMovePath movementPath = allocatedUnitSet.GetMovementPath(player, targetPos, out cost);
						if (movementPath != null)
						{
							allocatedUnitSet.OrderMove(player, movementPath, cost);
						}
						else
						{
							// Stacks with no path to the settlement are marked unused.
							unusedSetIDs.Add(allocatedUnitSet.StackID);
						}
					}
					else
					{
						allocatedUnitSet.CancelOrders();
					}
				}
			}

			public override bool HasSufficientResources()
			{
				return suppressionAllocated >= suppressionNeeded;
			}

			public override bool InterestedInExistingStacks()
			{
				return true;
			}

			private bool WantUnit(GameUnit gu)
			{
				// Leaders are always wanted, whatever rebels their unit's pool would join.
				if (gu.HasLeader)
				{
					return true;
				}
				if (gu.UnitType.RecruitmentPool != null)
				{
					if (suppressNobles && gu.UnitType.RecruitmentPool.WillJoinNobleRebels)
					{
						return false;
					}
					if (suppressPeasants && gu.UnitType.RecruitmentPool.WillJoinPeasentRebels)
					{
						return false;
					}
				}
				if (gu.UnitType.Has(CapabilityType.FoundSettlement))
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Leader values are not scaled, unlike unit values, which are multiplied by 60.
			/// </summary>
			private float SuppressionValue(Leader ldr)
			{
				float peasantValue = 0f;
				float nobleValue = 0f;
				if (suppressNobles)
				{
					nobleValue = SettlementRules.GetNobleSuppressionValue(ldr);
				}
				if (suppressPeasants)
				{
					peasantValue = SettlementRules.GetPeasantSuppressionValue(ldr);
				}
				if (nobleValue > peasantValue)
				{
					return nobleValue;
				}
				return peasantValue;
			}

			private float SuppressionValue(GameUnit gu)
			{
				float peasantValue = 0f;
				float nobleValue = 0f;
				if (suppressNobles)
				{
					nobleValue = SettlementRules.GetNobleSuppressionValue(gu);
				}
				if (suppressPeasants)
				{
					peasantValue = SettlementRules.GetPeasantSuppressionValue(gu);
				}
				if (nobleValue > peasantValue)
				{
					// Unit values are scaled by 60 before they are counted against the need.
					return nobleValue * 60f;
				}
				return peasantValue * 60f;
			}
		}

		private List<UnrestSuppressionPlan> currentPlans = new List<UnrestSuppressionPlan>();

		public UnrestSuppressionPlanner(AIPlayer ap)
			: base(ap)
		{
		}

		protected UnrestSuppressionPlanner()
		{
		}

		/// <summary>
		/// For each plan that is short, the priority is the settlement's AI value. The gap between
		/// need and allocation is truncated to an int before it goes to the recruiter.
		/// </summary>
		public void RequestRecruitment()
		{
			foreach (UnrestSuppressionPlan currentPlan in currentPlans)
			{
				if (!currentPlan.HasSufficientResources())
				{
					float priority = AIValuer.ValueOfSettlement(currentPlan.targetSettlement);
					float shortfall = currentPlan.suppressionNeeded - currentPlan.suppressionAllocated;
					new UnrestRecruiter(aiPlayer, currentPlan.targetSettlement, priority, (int)shortfall, currentPlan.suppressPeasants, currentPlan.suppressNobles).PlanRecruitment();
				}
			}
		}

		public override void OrderUnits(bool mustMove = false)
		{
			foreach (UnrestSuppressionPlan currentPlan in currentPlans)
			{
				currentPlan.OrderUnits();
			}
		}

		public override float CalcDemandForStack(AIUnitList unitSet)
		{
			return CalcDemandForSetHelper(currentPlans, unitSet);
		}

		public override bool InterestedInExistingStacks()
		{
			if (currentPlans.Count == 0)
			{
				return false;
			}
			return true;
		}

		public override void AllocateSet(AIUnitList set)
		{
			base.AllocateSet(set);
			AllocateSetHelper(currentPlans, set);
		}

		internal override void OnDeserialized(AIPlayer ap)
		{
			// The list is rebuilt when missing so the base call and each plan's restore have a
			// list to work on.
			if (currentPlans == null)
			{
				currentPlans = new List<UnrestSuppressionPlan>();
			}
			base.OnDeserialized(ap);
			foreach (UnrestSuppressionPlan currentPlan in currentPlans)
			{
				currentPlan.OnDeserialized(ap);
			}
		}

		public override void PrepareForResourceAllocation()
		{
			base.PrepareForResourceAllocation();
			// Plans are rebuilt from scratch each round, so a settlement whose unrest has dropped
			// to 50 or below loses its plan.
			currentPlans.Clear();
			foreach (Settlement settlement in Settlement.OfPlayer(player))
			{
				bool nobleTrouble = HasNobleUnrest(settlement);
				bool peasantTrouble = HasPeasantUnrest(settlement);
				if (!nobleTrouble && !peasantTrouble)
				{
					continue;
				}
				int numUnits = 2;
				UnrestSuppressionPlan unrestSuppressionPlan = new UnrestSuppressionPlan(aiPlayer, settlement, numUnits, nobleTrouble, peasantTrouble);
				currentPlans.Add(unrestSuppressionPlan);
			}
			// Needs are computed only after every plan exists, so later demand and sufficiency
			// checks read this round's values.
			foreach (UnrestSuppressionPlan currentPlan in currentPlans)
			{
				currentPlan.PrepareForResourceAllocation();
			}
		}

		public override List<GameUnit> WantToSplitSet(AIUnitList set)
		{
			return SplitSetHelper(currentPlans, set);
		}

		private static bool HasNobleUnrest(Settlement set)
		{
			// A threshold of 50 starts a plan, while the plan itself only covers unrest above 40.
			return set.Unrest.UnsuppressedNobleUnrest() > 50f;
		}

		private static bool HasPeasantUnrest(Settlement set)
		{
			return set.Unrest.UnsuppressedPeasantUnrest() > 50f;
		}
	}
}
