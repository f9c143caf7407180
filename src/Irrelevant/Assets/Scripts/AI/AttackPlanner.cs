/*
 * Maintains the AI player's list of attack plans against settlements and farms, and routes unit
 * stacks, recruitment and orders to those plans. Each resource-allocation pass unblocks expired
 * targets, drops stale plans, then creates plans for obligations, for every enemy and for raids.
 * The other overrides hand work to the plans through the base class helpers. Targets whose plans
 * stall are kept in a timed blocklist so they are skipped for a few turns.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.AI {
	public class AttackPlanner : StackPlannerBase {
		private List<SpecificAttackPlan> currentPlans = new List<SpecificAttackPlan>();

		/// <summary>
		/// Parallel lists: the blocked position at an index expires on the turn stored at the same
		/// index in blockedTargetTimes, so both lists must always be added to and removed from
		/// together.
		/// </summary>
		private List<SPos> blockedTargets = new List<SPos>();
		private List<int> blockedTargetTimes = new List<int>();

		public AttackPlanner(AIPlayer ap) : base(ap) {
		}

		protected AttackPlanner() {
		}

		//Ask every plan that still lacks resources to plan recruitment.
		public void RequestRecruitment(float priority) {
			foreach (var srcPlan in currentPlans) {
				if (!srcPlan.HasAllNeededResources()) {
					srcPlan.PlanRecruitment(priority);
				}
			}
		}

		//Plans against places we are obligated to attack become flexible after 2 turns.
		public override void OrderUnits(bool mustMove = false) {
			var obligatedTo = player.Relations.GetPlacesObligatedToAttack();

			foreach (var srcPlan in currentPlans) {
				// For example, a plan started on turn 10 first becomes flexible on turn 13,
				// because 13 - 10 = 3 > 2.
				bool flexibleAttack = obligatedTo.Contains(srcPlan.TargetSettlement) && GameController.CurrentTurn - srcPlan.StartTurn > 2;
				srcPlan.OrderUnits(flexibleAttack);
			}
		}

		public override float CalcDemandForStack(AIUnitList unitSet) {
			return CalcDemandForSetHelper(currentPlans, unitSet);
		}

		public override bool InterestedInExistingStacks() {
			// True whenever at least one plan exists, whatever state the plans are in.
			if (currentPlans.Count == 0) {
				return false;
			} else {
				return true;
			}
		}

		public override void AllocateSet(AIUnitList set) {
			base.AllocateSet(set);
			AllocateSetHelper(currentPlans, set);
		}

		internal override void OnDeserialized(AIPlayer ap) {
			base.OnDeserialized(ap);
			foreach (var srcPlan in currentPlans) {
				srcPlan.OnDeserialized(ap);
			}
		}

		//-------------------------------------------------------------------

		public override void PrepareForResourceAllocation() {
			base.PrepareForResourceAllocation();
			// In survival mode every plan is dropped and no new ones are made this pass.
			if (aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival) {
				currentPlans.Clear();
				return;
			}

			// Order matters: expired blocks are lifted first so those targets can be picked again,
			// and stale plans are removed before new plans are made, so their targets can get
			// fresh plans.
			UpdateBlockedTargets();
			RemoveUneededPlans();
			EnsurePlanForeachEnemy();

			foreach (var p in currentPlans) {
				p.PrepareForResourceAllocation();
			}
		}

		public override List<GameUnit> WantToSplitSet(AIUnitList set) {
			return SplitSetHelper(currentPlans, set);
		}

		//-------------------------------------------------------------------

		private void EnsurePlanForeachEnemy() {
			var enemyList = new List<Player>(player.Relations.GetActiveEnemyList());
			enemyList.AddNonExistingItems(aiPlayer.AIRelations.PrepareToAttack);
			enemyList.AddNonExistingItems(aiPlayer.AIRelations.AttackThisTurn);
			MakePlansToFulfillObligations();

			foreach (var tp in enemyList) {
				// Bandit factions make no opportunist or main plans, only raid plans and
				// obligation plans.
				if (!player.Faction.IsBandit) {
					MakeOpportunistPlansAgainst(tp);
					if (!currentPlans.Exists(x => x.TargetPlayerIndex == tp.Index)) {
						MakePlanAgainst(tp);
					}
				}
				MakeRaidPlansAgainst(tp);
			}
		}

		private void MakePlansToFulfillObligations() {
			var required = player.Relations.GetPlacesObligatedToAttack();
			foreach (var set in required) {
				var preExistPlan = currentPlans.Find(x => x.TargetSettlement == set);
				if (preExistPlan != null) {
					//upgrade plan
					if (preExistPlan.targetModifer < 5f) {
						preExistPlan.targetModifer = 5f;
					}
				} else {
					var newPlan = new SpecificAttackPlan(aiPlayer, set); 
						newPlan.targetModifer = 5f;
					currentPlans.Add(newPlan);
				}
			}
		}

		private void MakePlanAgainst(Player tp) {
			Settlement targetSet = null;
			float bestScore = 0;

			//Pick target pierotal settlements
			foreach (Settlement set in Settlement.OfPlayer(tp)) {
				// Settlements still blocked after a stalled plan are skipped.
				if (blockedTargets.Contains(set.Square)) {
					continue;
				}

				int minDistance = int.MaxValue;
				foreach (var ourSet in Settlement.OfPlayer(player)) {
					int distance = set.Square.Distance(ourSet.Square);
					if (distance < minDistance) {
						minDistance = distance;
					}
				}

				// Distances below 6 count as 6, so very close settlements do not win on nearness
				// alone. Example: population 100 at distance 3 scores sqrt(100)/6 ≈ 1.67, and
				// population 400 at distance 20 scores 20/20 = 1.
				if (minDistance < 6) minDistance = 6;

				float score = Mathf.Sqrt(set.PopManager.TotalPopulation);
				score /= minDistance;

				// Because bestScore starts at 0, a settlement scoring 0, such as one with no
				// population, is never chosen. If every candidate is blocked, no plan is made.
				if (score > bestScore) {
					bestScore = score;
					targetSet = set;
				}
			}

			if (targetSet != null) {
				var plan = new SpecificAttackPlan(aiPlayer, targetSet);
				currentPlans.Add(plan);
			}
		}

		


		private void MakeOpportunistPlansAgainst(Player tp) {
			var targets = tp.AIPlayer.IntellManager.SettlementsUnderModerateThreatFrom(player);
			// Settlements whose squares are blocked are removed from the candidates.
			targets.RemoveAll(x => blockedTargets.Contains(x.Square));

			//Find Opportunits
			foreach (var oppTarget in targets) {
				if (!currentPlans.Exists(x => x.TargetSettlement == oppTarget)) {
					var plan = new SpecificAttackPlan(aiPlayer, oppTarget);
					currentPlans.Add(plan);
				}
			}
		}

		private void MakeRaidPlansAgainst(Player tp) {
			// Uses the same threatened-settlement query as the opportunist plans. Here the
			// blocklist is checked against the chosen farm position, not the settlement square.
			var targets = tp.AIPlayer.IntellManager.SettlementsUnderModerateThreatFrom(player);

			//Find farms to raid
			foreach (var oppTarget in targets) {
				if (!currentPlans.Exists(x => x.TargetSettlement == oppTarget)) {
					if (oppTarget.FarmImprovements.Count > 0) {
						// Picks one farm at random per settlement, so the raid target can change
						// from pass to pass.
						int targetIndex = aiPlayer.Random.Range(oppTarget.FarmImprovements.Count);
						var target = oppTarget.FarmImprovements[targetIndex];

						if (!blockedTargets.Contains(target)) {
							var plan = new SpecificAttackPlan(aiPlayer, oppTarget.Owner, target) { 
								IsRaid = true
							};
							currentPlans.Add(plan);
						}
					}
				}
			}
		}

		//-------------------------------------------------------------------

		private void RemoveUneededPlans() {
			var toDelete = new List<SpecificAttackPlan>();
			foreach (var plan in currentPlans) {
				// A plan is dropped when its target is gone, when its settlement has changed
				// owner, or when its target player is neither at war with us nor marked for
				// attack.
				if (!plan.TargetStillExists()) {
					toDelete.Add(plan);
				} else if ((plan.TargetSettlement != null) && (plan.TargetSettlement.Owner.Index != plan.TargetPlayerIndex)) {
					toDelete.Add(plan);
				} else {
					var tp = Player.Players[plan.TargetPlayerIndex];
					if (!player.Relations.AtWar(tp) &&
						!aiPlayer.AIRelations.PrepareToAttack.Contains(tp) &&
						!aiPlayer.AIRelations.AttackThisTurn.Contains(tp)) {
						toDelete.Add(plan);
					}
				
					// Example: a plan started on turn 10 and still Waiting on turn 16 is dropped.
					// Its settlement target stays blocked until UpdateBlockedTargets runs on turn
					// 21 or later.
					if (plan.CurrentState == SpecificAttackPlan.State.Waiting && GameController.CurrentTurn - plan.StartTurn > 5) {
						//Planning for 5 turns without executing, its a sign of trouble.
						toDelete.Add(plan);
						blockedTargets.Add(plan.TargetPos);
						if (plan.TargetSettlement != null) {
							//attacking settlements is more spirited
							blockedTargetTimes.Add(GameController.CurrentTurn + 5);
						} else {
							//farms shouldn't be that hard
							blockedTargetTimes.Add(GameController.CurrentTurn + 2);
						}
					}
				}
			}

			// Removal happens after the loop because changing currentPlans inside the foreach
			// would make the enumeration throw.
			foreach (var p in toDelete) {
				currentPlans.Remove(p);
			}
		}

		private void UpdateBlockedTargets() {
			for (int i = 0; i < blockedTargets.Count; i++) {
				if (blockedTargetTimes[i] <= GameController.CurrentTurn) {
					blockedTargets.RemoveAt(i);
					blockedTargetTimes.RemoveAt(i);
					// Steps back one index so the entry that slides into position i is checked
					// too.
					i--;
				}
			}
		}
	}
}
