/*
 * Takes any stack offered, since its demand is a constant 1, then disbands the units the AI can
 * spare and sends the rest somewhere useful. OrderUnits first splits disbandable units off each
 * allocated stack and issues disband orders. It then updates a per-unit count of consecutive
 * unused calls. Finally it moves each remaining stack: naval stacks go toward far explored water,
 * leader stacks toward unvisited map encounters, and others into a friendly settlement. numLeft
 * holds a running tally of the army's unit classes, so each disbanding decision sees the ones made
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.CoreTypes;
using Cydato;

namespace Irrelevant.Assets.Scripts.AI
{
    public class GatherUnusedUnitsPlanner : StackPlannerBase
    {       	
        // Not serialized: serialized at the army MD level
        [NonSerialized]
        UnitClassification numLeft;

        /// <summary>
        /// Each pair holds a unit's UniqueID in first and, in second, the number of consecutive
        /// OrderUnits calls in which that unit was passed to UpdateUnusedTurnCounts.
        /// </summary>
        private List<Pair<int, int>> unusedTurnCount = new List<Pair<int, int>>();

        public GatherUnusedUnitsPlanner(AIPlayer ap) : base(ap)
        {
		}

		protected GatherUnusedUnitsPlanner() {
		}

        /// <summary>
        /// Order matters here. Disbanding runs first, so numLeft and the idle counts reflect this
        /// call. A stack whose units are all disbanded is skipped, while a partly disbanded or
        /// untouched one goes into usedSets and on to the movement rules.
        /// </summary>
        public override void OrderUnits(bool mustMove = false)
        {
            List<AIUnitList> usedSets = new List<AIUnitList>();
            List<AIUnitList> newSets = new List<AIUnitList>();
            numLeft = new UnitClassification(this.aiPlayer.ArmyAnalyzer.existingUnits);
            foreach (AIUnitList set in allocatedUnitSets)
            {
                AIUnitList newSet = GetSetToDisband(set);
                if (newSet != null)
                {
                    newSets.Add(newSet);
                }
                // GetSetToDisband returns the same list only when every unit is disbandable, so
                // nothing is left to move.
                if (newSet == set)
                {
                    continue;
                }
                usedSets.Add(set);
            }
            foreach (AIUnitList set in newSets)
            {
                Orders.AddDisbandUnitsOrder(player, set.Hex, set.Units);
            }

            UpdateUnusedTurnCounts(usedSets);
            
            foreach (AIUnitList set in usedSets)
            {
                if (set.IsNaval)
                {
                    FindNavalMove(set);
                    continue;
                }

                // A stack holding a travelling horde that stands on a settlement hex is left where
                // it is.
                if (Settlement.Map[set.Hex] && set.Units.Exists(x => x.UnitType.Has(CapabilityType.TravellingHorde)))
                {
                    continue;
                }

                // Leader stacks try an encounter first; if none is reachable they fall through to
                // the remaining rules.
                if (set.Units.Exists(x => x.HasLeader) && GoForEncounter(set))
                {
                    continue;
                }

                if (Settlement.Map[set.Hex])
                {
                    continue; // Siege maintenance is done by _DefendSettlements
                }

                float timeUntilArrived;

                // If this unit is otherwise unoccupied, check if there's a friendly settlement
                // that can absorb it.
                {
                    // The settlement controlling this hex, if the player owns it, absorbs the
                    // stack only when its garrison can take the units and none of them are cavalry
                    // or chariots. If either check fails, the stack gets no new orders this call
                    // and is not tried against other settlements.
                    Settlement settlement = ControlMap.ControllingSettlement(set.Hex);
                    if (settlement != null && settlement.Owner == player)
                    {
                        if (!settlement.GarrisonStack.CanAddUnits(set.Units))
                        {
                            continue;
                        } 
                        if (set.Units.Exists(x => x.UnitType.Category == UnitType.UnitCategory.Cavalry || x.UnitType.Category == UnitType.UnitCategory.Chariot))
                        {
                            // No cavalry in sieges please!
                            continue;
                        }
                        HexMovePath path = set.GetMovementPath(player, settlement.Square, out timeUntilArrived);
                        if (path != null)
                        {
                            set.OrderMove(player, path, timeUntilArrived);
                            continue;
                        }
                    }
                }

                // Otherwise send it to the nearest friendly settlement
                {
                    // Straight hex distance picks the closest owned settlement. Reaching it still
                    // needs a path; failing that, the stack's orders are cancelled below.
                    Settlement nearestSettlement = null;
                    int nearestSettlementDist = Int32.MaxValue;
                    foreach (Settlement settlement in Settlement.OfPlayer(player))
                    {
                        int dist = settlement.Square.Distance(set.Hex);
                        if (dist < nearestSettlementDist)
                        {
                            nearestSettlementDist = dist;
                            nearestSettlement = settlement;
                        }
                    }
                    if (nearestSettlement != null)
                    {
                        HexMovePath path = set.GetMovementPath(player, nearestSettlement.Square, out timeUntilArrived);
                        if (path != null)
                        {
                            set.OrderMove(player, path, timeUntilArrived);
                            continue;
                        }
                    }
                }
                set.CancelOrders();
            }
        }

        /// <summary>
        /// Picks the explored hex of the same water area that lies farthest from the stack, and
        /// moves there if a path exists. bestDist starts at 0, so the current hex never wins. The
        /// (-1, -1) marker means no farther explored hex was found.
        /// </summary>
        private void FindNavalMove(AIUnitList st)
        {
            // If this is already following a path, leave it alone
            if (st.Units != null && st.Units.Count > 0)
            {
                UnitStack s = st.Units[0].Stack;
                if (s.HexPath != null)
                {
                    return;
                }
            }
            // Otherwise, move them to the farthest explored point in the water area.
            ConnectedArea wArea = TerrainAnalysis.GetWaterArea(st.Hex);
            List<SPos> area = wArea.GetHexes(SMap.Current, TerrainAnalysis.WaterAreaMap);
            PlayerKnowledge pk = aiPlayer.Player.Knowledge;
            SPos bestPos = new SPos(-1, -1);
            int bestDist = 0;
            foreach (SPos pos in area)
            {
                if (pk.Explored(pos))
                {
                    int dist = pos.Distance(st.Hex);
                    if (dist > bestDist)
                    {
                        bestDist = dist;
                        bestPos = pos;
                    }
                }
            }
            if (bestPos.X != -1)
            {
                float timeUntilArrived;
                HexMovePath path = st.GetMovementPath(player, bestPos, out timeUntilArrived);
                if (path != null)
                {
                    st.OrderMove(player, path, timeUntilArrived);
                }
            }
        }

        /// <summary>
        /// Looks within 12 hexes for the nearest encounter never visited (TurnFirstVisited of -1)
        /// whose hex is explored and not held by another player's stack. Returns true only after
        /// ordering a move along a path of at most 16 steps; otherwise the caller goes on with its
        /// other rules.
        /// </summary>
        private bool GoForEncounter(AIUnitList st)
        {
            if (!MapEncounterInstance.Map.InRange(st.Hex, 12))
            {
                return false;
            }
            List<MapEncounterInstance> allEncs = MapEncounterInstance.Map.GetAllInRange(st.Hex, 12);
            MapEncounterInstance nearestEnc = null;
            int nearestDist = Int32.MaxValue;
            foreach (MapEncounterInstance mei in allEncs)
            {
                if (mei.TurnFirstVisited != -1)
                {
                    continue;
                }
                int dist = st.Hex.Distance(mei.Hex);
                if (dist < nearestDist)
                {
                    if (UnitStack.Map[mei.Hex])
                    {
                        UnitStack s = UnitStack.GetStackAt(mei.Hex);
                        if (s.Player != player)
                        {
                            continue;
                        }
                    }
                    if (player.Knowledge.Explored(mei.Hex))
                    {
						nearestDist = dist;
						nearestEnc = mei;
                    }
                }
            }
            
            if (nearestEnc == null)
            {
                return false;
            }
            float timeUntilArrived;
            HexMovePath path = st.GetMovementPath(player, nearestEnc.Hex, out timeUntilArrived);
            if (path == null) {
				return false;
            }
            // Don't try anything too far
            if (path.Steps.Count > 16)
            {
                return false;
            }
            st.OrderMove(player, path, timeUntilArrived);
            return true;
        }

        public override float CalcDemandForStack(AIUnitList unitList)
        {
            // Every stack gets the same constant demand of 1.
            return 1;
        }

        public override bool InterestedInExistingStacks()
        {
            return true;
        }


        public override void AllocateSet(AIUnitList set)
        {
            base.AllocateSet(set);
        }

        internal override void OnDeserialized(AIPlayer ap)
        {
            base.OnDeserialized(ap);
            // If deserialization left the list null, it is recreated empty so later lookups and
            // updates have a list to work on.
            if (unusedTurnCount == null)
            {
                unusedTurnCount = new List<Pair<int, int>>();
            }
        }

        /// <summary>
        /// Returns null when nothing should be disbanded, the list itself when every unit
        /// qualifies, or a split-off list of the qualifying units. Bandit and peasant rebel
        /// factions never disband. Outside an owned settlement, a stack keeps everything if a
        /// leader is present, including one embarked on a unit.
        /// </summary>
        private AIUnitList GetSetToDisband(AIUnitList baseList)
        {
            // Don't disband if you're a bandit or peasant rebel
            if (player.Faction.IsBandit || player.Faction.IsPeasantRebel)
            {
                return null;
            }
            // Don't disband if leaders are present
            Settlement sety = ControlMap.ControllingSettlement(baseList.Hex);
            bool inOwnedSettlement = sety != null && sety.Owner == player;
            if (!inOwnedSettlement)
            {
                if (baseList.Units.Exists(x => x.HasLeader))
                {
                    return null;
                }
            }
            if (!inOwnedSettlement)
            {
                if (baseList.Units.Exists(x => x.EmbarkedUnits != null && x.EmbarkedUnits.Exists(y => y.HasLeader)))
                {
                    return null;
                }
            }

            // GlobalDirector sets this flag when last turn's army upkeep, as a share of income,
            // fell below the strategy's minimum.
            bool aboveMinForces = !aiPlayer.GlobalDirector.ArmyBelowMinimumStrength;

            List<GameUnit> disbandable = new List<GameUnit>();
            // The rules are tried in order, and the first one that applies decides the unit; a
            // unit that matches none is kept.
            foreach (GameUnit gu in baseList.Units)
            {
                if (gu.HasLeader)
                {
                    continue;
                }
                // Never disband free units
                if (gu.UnitType.UpkeepCost == 0)
                {
                    continue;
                }
                // Never disband hordes
                if (gu.UnitType.Has(CapabilityType.TravellingHorde))
                {
                    continue;
                }
                // Always disband if in "deep saving mode"
                if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep || aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Extreme)
                {
                    disbandable.Add(gu);
                    continue;
                }
                // Disband weakened, inexperienced units outside own territory
                if (!inOwnedSettlement && gu.ExperienceLevel < 2 && gu.NumLiveElements / (float)gu.NumElementsFullStrength < 0.5f)
                {
                    // A unit qualifies here when, for example, 4 of 10 elements are alive (0.4 <
                    // 0.5) and its experience level is 0 or 1.
                    disbandable.Add(gu);
                    continue;
                }
                // Otherwise disband only if the army is above its minimum strength
                // and enough units of this class remain.
                if (aboveMinForces && MinimumForcesAllowDiabanding(gu))
                {
					// Allow core troops to disband back first
					if (inOwnedSettlement && gu.UnitType.RecruitmentPool.DisbandedUnitsReturn)
					{
						disbandable.Add(gu);
						continue;
					}
                    int numUnitsUnused = 0;
                    // Counts come from earlier OrderUnits calls, because UpdateUnusedTurnCounts
                    // runs after disbanding; a unit with no entry counts as 0.
                    Pair<int, int> unusedTurnCnt = unusedTurnCount.Find(x => x.first == gu.UniqueID);
                    if (unusedTurnCnt != null)
                    {
                        numUnitsUnused = unusedTurnCnt.second;
                    }
                    // Disband if is in moderate savings mode and it's already unused
                    if (numUnitsUnused > 0 && aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Moderate)
                    {
                        disbandable.Add(gu);
                        continue;
                    }
                    // Disband units after they sit around for a while
                    if (numUnitsUnused > 5)
                    {
                        // A unit first recorded gets 0 and gains 1 per later consecutive call, so
                        // it only passes 5 after six further calls of being unused.
                        disbandable.Add(gu);
                        continue;
                    }
                }
            }
            if (disbandable.Count == 0)
            {
                return null;
            }
            // Marking each chosen unit in numLeft before returning means stacks handled later see
            // the reduced class counts.
            foreach (GameUnit gu in disbandable)
            {
                NoteDisbandingType(gu);
            }
            // When the whole stack qualifies, the list itself is returned, and OrderUnits uses
            // that to skip moving it.
            if (disbandable.Count == baseList.Units.Count)
            {
                return baseList;
            }
            return baseList.SplitOff(disbandable);
        }

        private bool MinimumForcesAllowDiabanding(GameUnit gu)
        {
            UnitClassification.UClass uclass = UnitClassification.GetClass(gu.UnitType);
            // The comparison is strictly greater. With 3 units of a class left and a requirement
            // of 3, none may go. With 4, one may go, after which NoteDisbandingType lowers the
            // count to 3.
            return numLeft.Get(uclass) > aiPlayer.ArmyAnalyzer.standingForceReqiorements.Get(uclass);
        }

        private void NoteDisbandingType(GameUnit gu)
        {
            UnitClassification.UClass uclass = UnitClassification.GetClass(gu.UnitType);
            numLeft.Remove(uclass, 1);
        }

        /// <summary>
        /// Units absent from this call's lists lose their entries, so a unit that was used or is
        /// gone starts again at 0 when next seen. Surviving entries gain 1, and new units enter at
        /// 0. Bandit and peasant rebel factions keep no counts.
        /// </summary>
        private void UpdateUnusedTurnCounts(List<AIUnitList> unusedUnitSets)
        {
            if (player.Faction.IsBandit || player.Faction.IsPeasantRebel)
            {
                return;
            }
            List<GameUnit> unusedUnits = new List<GameUnit>();
            foreach (AIUnitList set in unusedUnitSets)
            {
                unusedUnits.AddRange(set.Units);
            }
            // Remove IDs of units that no longer exist
            unusedTurnCount.RemoveAll(x => !unusedUnits.Exists(y => y.UniqueID == x.first));
            // Update each unit's count
            for (int i = 0; i < unusedTurnCount.Count; ++i)
            {
                Pair<int, int> ptr = unusedTurnCount[i];
                ptr.second = ptr.second + 1;
            }
            // And any new additions (moves to first turn)
            foreach (GameUnit gu in unusedUnits)
            {
                if (!unusedTurnCount.Exists(x => x.first == gu.UniqueID))
                {
                    unusedTurnCount.Add(new Pair<int, int>(gu.UniqueID, 0));
                }
            }
        }
    }
}
