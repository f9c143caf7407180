/*
 * Assigns single-unit land stacks to scout unexplored map patches and moves them there. The
 * allocator scores each candidate stack with CalcDemandForStack, OrderUnits then gives each
 * allocated stack a patch, and AllocateStackToExplore picks the nearest reachable patch and issues
 * one random step towards it through FindMoveHexTowardsPatch. Patches are taken from a shared list
 * as they are claimed, so two explorers in the same pass do not head for the same patch. Stacks
 * that get no patch are put in unusedSetIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;

namespace Irrelevant.Assets.Scripts.AI {
    public class ExplorationPlanner : StackPlannerBase {
        /// <summary>
        /// Caps how many stacks are taken for exploring and scales the demand for each one; with 4,
        /// the fourth explorer still gets a quarter of its raw value.
        /// </summary>
        private int explorersNeeded = 4;

        public ExplorationPlanner(AIPlayer ap) : base(ap) {
        }

        // For serialisation...
        protected ExplorationPlanner() {
        }

        public override void PrepareForResourceAllocation() {
            base.PrepareForResourceAllocation();
        }

        public override void OrderUnits(bool mustMove = false) {
            // With no explorers allocated, the unexplored-patch search is skipped entirely.
            if(allocatedUnitSets.Count == 0)
                return;

            List<SPos> availablePatches = ExplorationHelper.GetTotallyUnexploredPatches(player);

            foreach(AIUnitList st in allocatedUnitSets) {               
                SPos patch = AllocateStackToExplore(st, availablePatches);
                availablePatches.Remove(patch);
                                               
                // An X of -1 means no reachable patch was found, so the stack is handed back as
                // unused.
                if(patch.X == -1) {
                    this.unusedSetIDs.Add(st.StackID);
                }
            }            
        }
        
        public override float CalcDemandForStack(AIUnitList unitSet) {
            if(allocatedUnitSets.Count >= explorersNeeded)
                return 0f;

            // Only lone units explore; larger stacks are offered to WantToSplitSet instead.
            if(unitSet.Units.Count > 1)
                return 0f;

            if(unitSet.IsNaval)
                return 0f;

            //don't dispatch the lord
            bool hasLeader = unitSet.Units.Exists(x => x.HasLeader);
            if(hasLeader) {
                // A leader is only risked as a scout early in the game, under the rule in
                // ScoutWithLeader.
                if(!ScoutWithLeader()) {
                    return 0f;
                }
            }

            //never use tribal horde
            if(unitSet.Units.Exists(x => x.UnitType.Has(CapabilityType.TravellingHorde))) {
                return 0f;
            }

            float unitValue = GetUnitValueForExploring(unitSet.Units[0]);

            //prioritise units that have been previously allocated to this kind of thing
            if(previouslyAllocatedUnitSetIDs.Contains(unitSet.StackID)) {
                // Doubling keeps the same units exploring from turn to turn instead of swapping
                // scouts around.
                unitValue *= 2f;
            }

            //spread early explorers out
            unitValue *= (float)(explorersNeeded - allocatedUnitSets.Count) / explorersNeeded;

            // Example: a raw value of 80000 with 1 of 4 explorers allocated gives 80000 * 3/4 =
            // 60000, or 120000 if the stack explored before.
            return unitValue;
        }

        bool ScoutWithLeader() {
            // Both conditions must hold: the turn is below 25 and the global director allows
            // leader scouting.
            return GameController.CurrentTurn < 25 && aiPlayer.GlobalDirector.ScoutWithLeaders;
        }

        /// <summary>
        /// Used to determine how to treat the second military planner, which has to deal with stacks that already exist and have 
        /// already been given orders.  In particular note that it isn't able to use the 'getstacks' methods in stackplannerbase.
        /// </summary>
        /// <returns></returns>
        public override bool InterestedInExistingStacks() {
            // Bandit and rebel factions never take part in exploring.
            if(player.Faction.IsBandit)
                return false;

            if(player.Faction.IsNobleRebel)
                return false;

            if(player.Faction.IsPeasantRebel)
                return false;

            GlobalDirector.StrategyMode mode = aiPlayer.GlobalDirector.StrategicMode;

            // not at the start of the game
            if(mode == GlobalDirector.StrategyMode.Survival || mode == GlobalDirector.StrategyMode.AllOutWar)
                return false;

            // For the first 10 turns exploring continues whatever the savings mode; after that
            // Deep or Extreme saving stops it, and Moderate saving stops it from turn 31.
            if(GameController.CurrentTurn > 10) {
                if(aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep || aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Extreme) {
                    return false;
                }
                if(aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Moderate && GameController.CurrentTurn > 30) {
                    return false;
                }
            }

            return true;
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set) {
            // Picks the unit with the highest exploring value, so the cheapest fighter or a
            // settler is split off first.
            GameUnit bestUnit = set.Units.FindBestMax(GetUnitValueForExploring);

            if(bestUnit != null) {
                return new List<GameUnit> { bestUnit };
            }

            return null;
        }

        public override void AllocateSet(AIUnitList set) {
            base.AllocateSet(set);
        }

        internal override void OnDeserialized(AIPlayer ap) {
            base.OnDeserialized(ap);
        }

        SPos AllocateStackToExplore(AIUnitList st, List<SPos> toExplore) {
            List<SPos> skipLocations = new List<SPos>();
            SPos stackLocation = st.Hex;

            //test mix up destination
            stackLocation.X += aiPlayer.Random.Range(9) - 4;
            stackLocation.Y += aiPlayer.Random.Range(9) - 4;

            int attempts = 0;

            // Up to three patches are tried, nearest first, each unreachable one being added to
            // skipLocations before the next search.
            while(attempts < 3) {
                attempts++;

                // find nearest unexplored patch
                int dist = int.MaxValue;
                SPos closest = new SPos(-1, -1);

                foreach(SPos sp in toExplore) {
                    if(skipLocations.Contains(sp))
                        continue;

                    //dest is mid patch
                    SPos patchMidPt = new SPos(sp.X + 2, sp.Y + 2);

                    int thisDist = stackLocation.Distance(patchMidPt);
                    if(thisDist < dist) {
                        dist = thisDist;
                        closest = sp;
                    }
                }

                // no patches to explore
                if(closest.X == -1)
                    break;
                
                // find next move towards patch
                float facing;
                // Up to five random targets are tried for this patch.
                HexMovePath path = FindMoveHexTowardsPatch(st, closest, out facing, 5);

                // can't get there
                if(path == null) {
                    skipLocations.Add(closest);
                } else {
                    st.OrderMove(player, path, facing);
                    return closest;
                }
            }

            return new SPos(-1, -1);
        }

        HexMovePath FindMoveHexTowardsPatch(AIUnitList st, SPos targetPatch,out float facing, int numAttempts) {
            facing = 90;
            SPos targetHex = new SPos(0, 0);
            HexMovePath path = null;
            HexMovePath.MovementRestriction restriction = HexMovePath.MovementRestriction.None;

            HexMoveCaps caps = new HexMoveCaps(st.Units);
            int speed = caps.HexesPerTurn;

            // Each axis gets a full turn's step towards the patch, or none when the stack is
            // already level with it on that axis.
            int xdir = targetPatch.X > st.Hex.X ? speed : targetPatch.X < st.Hex.X ? -speed : 0;
            int ydir = targetPatch.Y > st.Hex.Y ? speed : targetPatch.Y < st.Hex.Y ? -speed : 0;

            for(int j=0; j < numAttempts; j++) {
                // pick target in general direction of the dest
                targetHex.X = st.Hex.X + xdir + aiPlayer.Random.Range(speed * 2 + 1) - speed;
                targetHex.Y = st.Hex.Y + ydir + aiPlayer.Random.Range(speed * 2 + 1) - speed;

                // null move
                if(targetHex == st.Hex)
                    continue;

                // off map
                if(!SMap.Current.OnMap(targetHex))
                    continue;

                // invalid destination
                if(!caps.CanEndIn(targetHex))
                    continue;

                // The path has no length limit, so a chosen target is kept as long as any route to
                // it exists.
                path = HexMovePath.GetPath(st.Hex, targetHex, player, caps, restriction, int.MaxValue);
                if(path == null)
                    continue;

                // found one, all-pathable and stay in destination
                break;
            }

            // nothing found
            if(path == null)
                return null;

            // The facing is only set when a path exists; on failure the caller gets null and
            // ignores the default.
            facing = path.FinalStepFacing();
            return path;
        }

        float GetUnitValueForExploring(GameUnit gu) {            
            if(gu.HasLeader) {
                if(!ScoutWithLeader()) {
                    return 0f;
                }
            }

            if(gu.UnitType.Has(CapabilityType.FoundSettlement)) {
                // A settlement founder gets a tiny value, so it is only picked when nothing better
                // is on offer.
                return 1f;
            }

            float value = AIValuer.GetOffensiveCombatValue(gu);

            // adjust it to be from 0->1f but higher is better
            if(value > 99000) {
                value = 99000;
            }
            // The two steps together give 100000 minus the clamped combat value: a combat value of
            // 20000 gives 80000, and anything at or above 99000 gives 1000, so weaker units score
            // higher.
            value = 1f - (value / 100000f);
            value *= 100000f;

            return value;
        }
    }
}
