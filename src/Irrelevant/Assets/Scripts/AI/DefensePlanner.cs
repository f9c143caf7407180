/*
 * Builds a set of sub-plans each turn to defend this AI player's threatened settlements, and
 * passes the planner's calls on to those sub-plans. PrepareForResourceAllocation clears the list
 * and rebuilds it from the intelligence manager's settlement threats. For each threatened
 * settlement it groups nearby enemy stacks, adds a SpecificAttackPlan against each group's lead
 * stack, and adds a GarrisonPlan sized from the enemy unit count and the wall state. Later calls
 * for demand, allocation, orders, recruitment and deserialization all work through currentPlans,
 * so they only act on plans built by the latest preparation.
 */
namespace Irrelevant.Assets.Scripts.AI
{
	using System.Collections.Generic;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.Players;
	using Irrelevant.Assets.Scripts.CoreGame.Settlements;
	using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
	using Irrelevant.Assets.Scripts.CoreTypes;


	public class DefensePlanner : StackPlannerBase
	{
		/// <summary>
		/// Sub-plans for the current turn; emptied and rebuilt by PrepareForResourceAllocation, and
		/// also restored through OnDeserialized.
		/// </summary>
		List<StackPlannerBase> currentPlans = new List<StackPlannerBase>();

		public DefensePlanner(AIPlayer ap): base (ap)
		{
		}

		protected DefensePlanner()
		{
		}

		/// <summary>
		/// Only attack plans that report insufficient resources get a recruiter. That recruiter is
		/// told the target stacks within range 1 that belong to the target player, and every unit
		/// list already allocated to this planner. Garrison plans decide for themselves.
		/// </summary>
		public void RequestRecruitment(float priority)
		{
			foreach (StackPlannerBase plan in this.currentPlans)
			{
				if (plan is SpecificAttackPlan)
				{
					SpecificAttackPlan sap = plan as SpecificAttackPlan;
					if (!sap.HasSufficientResources())
					{
						float maxusefulstrength = sap.maxUsefulStrengthNeeded;
						AttackRecruiter atr = new AttackRecruiter(this.aiPlayer, sap.TargetPos, priority, maxusefulstrength);
						List<UnitStack> nearbythreats = UnitStack.Map.GetAllInRange(sap.TargetPos, 1);
						// Keeps only the target player's stacks, so a bystander standing next to
						// the target does not shape what gets recruited.
						nearbythreats.RemoveAll(x => x.Player.Index != sap.TargetPlayerIndex);
						foreach (UnitStack us in nearbythreats)
						{
							atr.AddTargetCharacteristics(us);
						}
						foreach (AIUnitList aul in this.allocatedUnitSets)
						{
							if (aul.Units != null) atr.AddExistingUnits(aul.Units);
						}

						atr.PlanRecruitment();
					}
				}
				else if (plan is GarrisonPlan)
				{
					GarrisonPlan gp = plan as GarrisonPlan;
					gp.RequestRecruitment();
				}
			}
		}
		/// <summary>
		/// An attack plan that is short of resources is moved to the square of the settlement that
		/// controls its target position, if there is one, before it gets orders. A plan with enough
		/// resources keeps its target.
		/// </summary>
		public override void OrderUnits(bool mustMove = false)
		{
			foreach (var stackPlanner in this.currentPlans)
			{
				if (stackPlanner is SpecificAttackPlan)
				{
					if (stackPlanner.HasSufficientResources())
					{
						stackPlanner.OrderUnits(false);
						continue;
					}
					SpecificAttackPlan sap = stackPlanner as SpecificAttackPlan;
					Settlement nearbySettlement = ControlMap.ControllingSettlement(sap.TargetPos);
					if (nearbySettlement != null)
						sap.TargetPos = nearbySettlement.Square;
					sap.OrderUnits(false);
					continue;
				}
				stackPlanner.OrderUnits(false);
			}
		}
		/// <summary>
		/// Gives the highest demand of any sub-plan. It gives 0 when there are no sub-plans or when
		/// none reports a positive demand.
		/// </summary>
		public override float CalcDemandForStack(AIUnitList unitList)
		{
			float max = 0f;
			foreach (var stackPlanner in this.currentPlans)
			{
				float demand = stackPlanner.CalcDemandForStack(unitList);
				if (demand > max) max = demand;
			}
			return max;
		}
		public override bool InterestedInExistingStacks()
		{
			return this.currentPlans.Count > 0;
		}
		/// <summary>
		/// The base class records the set first. Then the set goes to the single sub-plan with the
		/// highest strictly positive demand, and on a tie the earlier plan wins. If no sub-plan
		/// demands it, the set stays only with this planner.
		/// </summary>
		public override void AllocateSet(AIUnitList set)
		{
			base.AllocateSet(set);
			StackPlannerBase sp = null;
			float max = 0f;
			foreach (var stackPlanner in this.currentPlans)
			{
				float demand = stackPlanner.CalcDemandForStack(set);
				if (demand > max)
				{
					max = demand;
					sp = stackPlanner;
				}
			}
			if (sp != null) sp.AllocateSet(set);
		}

		public override void PrepareForResourceAllocation()
		{
			base.PrepareForResourceAllocation();
			// Clearing first means the adjacency check in AddPlansToConfrontThreatGroups sees only
			// plans added this turn, across all threatened settlements.
			this.currentPlans.Clear();
			foreach (IntellManager.SettlementThreatSummary sts in this.aiPlayer.IntellManager.ThreatsToSettlements)
			{
				// A settlement is handled only when some threatening force reports a positive
				// close strength.
				bool tSetHasAnyCombatNearby = sts.ThreatenForces.Exists(x => x.CloseStrength > 0);
				if (tSetHasAnyCombatNearby)
				{
					Settlement setUnderThreat = Settlement.FindFromID(sts.SettlementID, false);
					List<ThreatGroup> tgs = this.FindThreatGroups(setUnderThreat);
					bool haveAttackPlan = this.AddPlansToConfrontThreatGroups(tgs);
					int garrisonNeeded = this.DetermineGarrisonNeeded(setUnderThreat, tgs, haveAttackPlan);
					if (garrisonNeeded != 0) this.AddGarrisionPlan(setUnderThreat, garrisonNeeded);
				}
			}
			foreach (StackPlannerBase plan in this.currentPlans)
			{
				// Sub-plans are prepared only after every settlement has added its plans.
				plan.PrepareForResourceAllocation();
			}
		}

		internal override void OnDeserialized(AIPlayer ap)
		{
			base.OnDeserialized(ap);
			foreach (StackPlannerBase plan in this.currentPlans)
			{
				plan.OnDeserialized(ap);
			}
		}

		/// <summary>
		/// A cluster of enemy stacks that is treated as one target. stacks[0] is the stack the
		/// group was started from.
		/// </summary>
		private class ThreatGroup
		{
			public List<UnitStack> stacks = new List<UnitStack>();
			public ThreatGroup(UnitStack primary)
			{
				this.stacks.Add(primary);
			}
			public void AddStack(UnitStack st)
			{
				this.stacks.Add(st);
			}
		}

		/// <summary>
		/// Close threats are always taken, while distant ones count only if the owner is at war
		/// with their player. Each pass takes the largest stack left as the primary. It then adds
		/// every stack within range 4 of it that can fight alongside its player and removes those
		/// stacks from the pool. A stack in range joins the group even if it was never in the
		/// threat list.
		/// </summary>
		private List<ThreatGroup> FindThreatGroups(Settlement set)
		{
			List<ThreatGroup> groups = new List<ThreatGroup>();
			List<UnitStack> threats = new List<UnitStack>();

			AICommonAnalysis.ThreatData threatToSettlementDOR = AICommonAnalysis.GetThreatToSettlement(set.UniqueID); 
			if (threatToSettlementDOR != null)
			{
				threats.AddRange(threatToSettlementDOR.CloseThreats);
				foreach(UnitStack uStack in threatToSettlementDOR.DistantThreats)
				{
					// add only those UnitStacks which belong to players the owner is at war with
					if (set.Owner.Relations.AtWar(uStack.Player))
						threats.Add(uStack);
				}
			}

			threats.Sort(new System.Comparison<UnitStack>(StackThreatSorter));
			while (threats.Count > 0)
			{
				UnitStack unitStack = threats[0];
				threats.Remove(unitStack);
				ThreatGroup threatGroup = new ThreatGroup(unitStack);
				groups.Add(threatGroup);
				foreach (UnitStack nearby in UnitStack.Map.EnumerateAllInRange(unitStack.LastMapPos, 4))
				{
					if (nearby != unitStack)
					{
						if (Assets.Scripts.CoreGame.Diplomacy.DipHelper.CanFightTogether(unitStack.Player, nearby.Player))
						{
							threatGroup.AddStack(nearby);
							threats.Remove(nearby);
						}
					}
				}
			}
			return groups;
		}

		/// <summary>
		/// Orders stacks by unit count, largest first. For example, with 5 and 3 units the result
		/// is -1, so the 5-unit stack sorts first, and equal counts give 0.
		/// </summary>
		private static int StackThreatSorter(UnitStack x, UnitStack y)
		{
			return (x.NumUnits >= y.NumUnits) ? ((x.NumUnits != y.NumUnits) ? -1 : 0) : 1;
		}

		/// <summary>
		/// Adds an attack plan against each group's primary stack if this player can fight it there
		/// and no attack plan already targets a square adjacent to it. Returns true if at least one
		/// plan was added.
		/// </summary>
		private bool AddPlansToConfrontThreatGroups(List<ThreatGroup> threatGroups)
		{
			bool result = false;
			using (List<ThreatGroup>.Enumerator enumerator = threatGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					UnitStack primaryTarget = enumerator.Current.stacks[0];
					if (Assets.Scripts.CoreGame.Diplomacy.DipHelper.CanFight(this.player, primaryTarget.Player, primaryTarget.LastMapPos) && !this.currentPlans.Exists((StackPlannerBase x) => x is SpecificAttackPlan && (x as SpecificAttackPlan).TargetPos.IsAdjacent(primaryTarget.LastMapPos)))
					{
						var plan = new SpecificAttackPlan(this.aiPlayer, primaryTarget.Player, primaryTarget.LastMapPos);
						this.currentPlans.Add(plan);
						result = true;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Counts the combat units in all groups. When an attack plan exists, it skips units with a
		/// movement unit type that are more than 2 from the settlement. Walls count as breached
		/// when the wall level is 0 or some counted missile unit can damage them. A dismounted form
		/// is checked only for stacks within 2.
		/// </summary>
		private int DetermineGarrisonNeeded(Settlement set, List<ThreatGroup> threatGroups, bool haveAttackPlan)
		{
			int enemyCount = 0;
			bool breached = false;
			if (set.WallLevel == 0)
			{
				breached = true;
			}
			using (List<ThreatGroup>.Enumerator enumerator = threatGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					foreach (UnitStack stack in enumerator.Current.stacks)
					{
						bool nearSettlement = SettlementHelper.DistanceToSettlement(set, stack.LastMapPos) <= 2;
						using (List<GameUnit>.Enumerator unitEnumerator = stack.Units.GetEnumerator())
						{
							while (unitEnumerator.MoveNext())
							{
								GameUnit unit = unitEnumerator.Current;
								if (unit.UnitType.NonCombat)
								{
									continue;
								}
								if (haveAttackPlan && unit.UnitType.MovementUnitType != null && SettlementHelper.DistanceToSettlement(set, stack.LastMapPos) > 2)
								{
									continue;
								}
								enemyCount++;
								if (!breached && unit.UnitType.HasMissiles)
								{
									if (this.CanBreachWall(set, unit, unit.UnitType))
									{
										breached = true;
									}
									else if (nearSettlement && unit.UnitType.DismountedUnitType != null && this.CanBreachWall(set, unit, unit.UnitType.DismountedUnitType))
									{
										breached = true;
									}
								}
							}
						}
					}
				}
			}
			if (enemyCount == 0)
			{
				return 0;
			}
			// With intact walls, the garrison depends on damaged sections: 3 damaged sections give
			// 3 + 1 = 4, passed through ClampMax with 8, and no damaged sections give 0.
			if (!breached)
			{
				if (set.DamagedWallSections.Count == 0)
				{
					return 0;
				}
				int needed = set.DamagedWallSections.Count + 1;
				Cydato.Utils.ClampMax(ref needed, 8);
				return needed;
			}
			else
			{
				// With breached walls, the garrison matches the enemy count up to 8: 5 enemies
				// give 5, and 11 give 8.
				if (enemyCount >= 8)
				{
					return 8;
				}
				return enemyCount;
			}
		}

		/// <summary>
		/// Returns true at the first element with a projectile for which ChooseAmmo finds
		/// ammunition against the settlement's wall hit points, with the highest flag set.
		/// </summary>
		private bool CanBreachWall(Settlement set, GameUnit gu, UnitType ut)
		{
			bool highest = true;
			using (List<UnitType.Element>.Enumerator enumerator = ut.Elements.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					UnitType.Element element = enumerator.Current;
					if (element.Projectile != null)
					{
						ProjectileType projectileType = ProjectileManager.ChooseAmmo(gu.OwningPlayer, element.Projectile, set.WallHitPoints, highest);
						if (projectileType != null)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		private void AddGarrisionPlan(Settlement set, int garrisonNeeded)
		{
			GarrisonPlan plan = new GarrisonPlan(this.aiPlayer, set, garrisonNeeded);
			this.currentPlans.Add(plan);
		}
	}
}
