/*
 * Base for AI planners that take command of unit stacks, tracking the stacks allocated this cycle
 * and the IDs from the previous one. Each cycle, PrepareForResourceAllocation moves the current
 * IDs to the previous list and clears the allocations. AllocateExistingUnitsToPlanners then wraps
 * the player's non-empty stacks, lets interested planners split them, and hands the stacks out by
 * demand through AllocateSet. Derived planners override the demand, splitting and ordering hooks,
 * whose defaults do nothing or report no interest.
 */
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
	public class StackPlannerBase : PlannerBase
	{
		// planners who are allocated a stack are placed on these lists in the order of their current focus
		// index 0: top priority, index 1: second, etc.
		// note that the instance in each is a clone of the player's actual main stack
		[System.NonSerialized]
		protected List<AIUnitList> allocatedUnitSets = new List<AIUnitList>();
		/// <summary>
		/// Unlike allocatedUnitSets, this list is serialized, so stack IDs remain after loading.
		/// </summary>
		protected List<int> allocatedUnitSetIDs = new List<int>();
		// this stores the unit ID of whatever stack they are currently allocated, from the previous cycle
		protected List<int> previouslyAllocatedUnitSetIDs = new List<int>();
		// use this to indicate that a planner's luck has run out and it can no longer expect the unit it's had before
		// only used by decoys
		protected List<int> unusedSetIDs = new List<int>();

		public StackPlannerBase(AIPlayer aiPlayer) : base(aiPlayer)
		{
		}
		protected StackPlannerBase()
		{
		}
		#region public
		public virtual void PrepareForResourceAllocation()
		{
			// IDs flagged unused are dropped first, so they never reach
			// previouslyAllocatedUnitSetIDs.
			foreach (int i in unusedSetIDs)
			{
				allocatedUnitSetIDs.Remove(i);
			}
			previouslyAllocatedUnitSetIDs.Clear();
			previouslyAllocatedUnitSetIDs.AddRange(allocatedUnitSetIDs);
			allocatedUnitSets.Clear();
			allocatedUnitSetIDs.Clear();
			unusedSetIDs.Clear();
		}
		public virtual void OrderUnits(bool mustMove = false)
		{
		}
		public virtual float CalcDemandForStack(AIUnitList unitList)
		{
			return 0f;
		}
		public virtual void AllocateSet(AIUnitList set)
		{
			allocatedUnitSets.Add(set);
			allocatedUnitSetIDs.Add(set.StackID);
		}
		public virtual bool InterestedInExistingStacks()
		{
			return false;
		}
		public virtual List<GameUnit> WantToSplitSet(AIUnitList set)
		{
			return null;
		}
		public virtual bool HasSufficientResources()
		{
			// By default, a planner counts as resourced once it holds at least one stack.
			return allocatedUnitSets.Count > 0;
		}
		public static void AllocateExistingUnitsToPlanners(AIPlayer aiPlayer, List<StackPlannerBase> planners)
		{
			List<AIUnitList> unitSets = new List<AIUnitList>();
			List<StackPlannerBase> interestedInExisting = new List<StackPlannerBase>();
			foreach (StackPlannerBase p in planners)
			{
				if (p.InterestedInExistingStacks())
				{
					interestedInExisting.Add(p);
				}
			}
			foreach (UnitStack uStack in UnitStack.OfPlayer(aiPlayer.Player))
			{
				if (uStack.NumUnits > 0)
				{
					unitSets.Add(new AIUnitList(uStack));
				}
			}
			for (int i = 0; i < unitSets.Count; ++i)
			{
				AIUnitList thisSet = unitSets[i];
				// Only stacks of two or more units are offered for splitting; a planner asking for
				// every unit leaves the stack whole.
				if (thisSet.Units.Count > 1)
				{
					for (int j = 0; j < interestedInExisting.Count; ++j)
					{
						StackPlannerBase iiePlanner = interestedInExisting[j];
						List<GameUnit> wantToSplit = iiePlanner.WantToSplitSet(thisSet);
						if (wantToSplit != null && wantToSplit.Count != thisSet.Units.Count)
						{
							AIUnitList newStack = thisSet.SplitOff(wantToSplit);
							// The split-off part goes right after its source, so the outer loop
							// visits it next and may split it further.
							if (i >= unitSets.Count - 1)
							{
								unitSets.Add(newStack);
							}
							else
							{
								unitSets.Insert(i + 1, newStack);
							}
							// Once a single unit is left, no further planners are asked about this
							// stack.
							if (thisSet.Units.Count < 2)
							{
							    break;
							}
						}
					}
				}
			}
			// demand[p][s] is planner p's demand for stack s; all rows shrink together as stacks
			// are handed out.
			List<float>[] demand = new List<float>[interestedInExisting.Count];
			for (int i = 0; i < interestedInExisting.Count; ++i)
			{
				List<float> d = new List<float>(unitSets.Count);
				demand[i] = d;
				for (int j = 0; j < unitSets.Count; ++j)
				{
					float val = interestedInExisting[i].CalcDemandForStack(unitSets[j]);
					d.Add(val);
				}
			}
			//iterate till all are allocated
			while (true)
			{
				int rank;
				// Gives a planner index and, through rank, a stack index; -1 ends allocation.
				int bestPlannerIndex = AIUtils.GetMostObviousAllocation(demand, out rank);
				if (bestPlannerIndex == -1)
				{
					break;
				}
				StackPlannerBase bestPlanner = interestedInExisting[bestPlannerIndex];
				bestPlanner.AllocateSet(unitSets[rank]);
				unitSets.RemoveAt(rank);
				if (unitSets.Count == 0)
				{
					break;
				}
				//remove from all demand row
				for (int i = 0; i < demand.Length; ++i)
				{
					// Dropping the allocated column keeps every row's indexes aligned with
					// unitSets.
					demand[i].RemoveAt(rank);
				}
				//update best planner's demand row for obvious reasons
				List<float> row = demand[bestPlannerIndex];
				// Only the receiving planner is queried again, since its demand can change once it
				// holds the stack.
				row.Clear();
				for (int j = 0; j < unitSets.Count; ++j)
				{
					float val = bestPlanner.CalcDemandForStack(unitSets[j]);
					row.Add(val);
				}
			}
		}	
		public static List<GameUnit> SplitSetHelper<T>(List<T> planners, AIUnitList set) where T :StackPlannerBase
		{
			List<GameUnit> result = null;
			// Each planner sees tempSet with units claimed by earlier planners removed. If the
			// union of all claims is as large as the set, no split is made and null is returned.
			UnitStack uStack = UnitStack.GetStackAt(set.Hex);
			AIUnitList tempSet = new AIUnitList(uStack, set.Units);
			foreach (T p in planners)
			{
				List<GameUnit> wantToSplit = p.WantToSplitSet(tempSet);
				if (wantToSplit != null)
				{
					foreach (GameUnit gu in wantToSplit)
					{
						if (result == null)
						{
							result = new List<GameUnit>();
						}
						if (!result.Contains(gu))
						{
							result.Add(gu);
						}
						tempSet.Units.Remove(gu);
					}
					if (tempSet.Units.Count <= 1)
					{
						break;
					}
				}
			}
			if (result != null && result.Count == set.Units.Count)
			{
				return null;
			}
			return result;
		}
		public static void AllocateSetHelper<T>(List<T> planners, AIUnitList set) where T:StackPlannerBase
		{
			// Starting at zero means a planner with no positive demand never receives the set, and
			// ties keep the earlier planner.
			float optimalInterest = 0;
			T optimalPlanner = null;
			//find the planner that most wants it
			foreach (T p in planners)
			{
				float interest = p.CalcDemandForStack(set);
				if (interest > optimalInterest)
				{
					optimalInterest = interest;
					optimalPlanner = p;
				}
			}
			if (optimalPlanner != null)
			{
				optimalPlanner.AllocateSet(set);
			}
		}
		public static float CalcDemandForSetHelper<T>(List<T> planners, AIUnitList unitSet) where T : StackPlannerBase
		{
			// Returns the highest demand among the planners, or 0 when none is positive.
			float optimalInterest = 0f;
			foreach (T p in planners)
			{
				float interest = p.CalcDemandForStack(unitSet);
				if (interest > optimalInterest)
				{
					optimalInterest = interest;
				}
			}
			return optimalInterest;
		}
		#endregion
		#region protected
		/// this should only be used by the AI, when it discards stacks which have no orders
		/// or wants to move a stack from a recently conquered hex
		protected void MoveStackRandomly(AIUnitList st, int numAttempts)
		{
			// Tries up to numAttempts random hexes in a square around the stack, sized by its
			// per-turn movement, and orders a move along the first reachable one; if none
			// qualifies, no order is given.
			HexMovePath hmp = null;
			var pathRestriction = HexMovePath.MovementRestriction.None;
			HexMoveCaps hmCaps = new HexMoveCaps(st.Units);
			int radius = hmCaps.HexesPerTurn;
			for (int i = 0; i < numAttempts; ++i)
			{
				// With radius 3, this is Range(7) minus 3 on each axis.
				int cx = st.Hex.X + aiPlayer.Random.Range((radius * 2 + 1)) - radius;
				int cy = st.Hex.Y + aiPlayer.Random.Range((radius * 2 + 1)) - radius;
				SPos h = new SPos(cx, cy);
				if (h == st.Hex)
				{
					continue;
				}
				if (!SMap.Current.OnMap(h))
				{
					continue;
				}
				if (!hmCaps.CanEndIn(h))
				{
					continue;
				}
				HexMovePath hmpN;
				hmpN = HexMovePath.GetPath(st.Hex, h, this.player, hmCaps, pathRestriction);
				if (hmpN == null)
				{
					continue;
				}
				hmp = hmpN;
				break;
			}
			if (hmp== null)
			{
				return;
			}
			st.OrderMove(player, hmp, hmp.FinalStepFacing());
			
		}
		protected static float AdjustValueForDistance(float val, int dist, int minDist, float proportion)
		{
			// Blends val with val divided by distance, where distance is raised to minDist; e.g.
			// val 10, dist 5, minDist 2, proportion 0.5 gives 2*0.5 + 10*0.5 = 6.
			if (dist < minDist)
			{
				dist = minDist;
			}
			float a = val / dist;
			float ret = a * proportion + val * (1f - proportion);
			return ret;
		}
		#endregion
	}
}
