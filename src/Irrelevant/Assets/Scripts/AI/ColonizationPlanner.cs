/*
 * Picks sites for new settlements and steers settler units to them for an AI player.
 * PrepareForResourceAllocation runs each round: it counts the player's settlers, drops plans whose
 * target can no longer be settled, and creates one FoundSettlementPlan per settler. To do this it
 * scores map patches by farming and grazing potential, refines each chosen patch to its best
 * square, and weighs in nearby resources and settlements. During allocation, each stack holding a
 * settler goes to the plan with the highest demand. OrderUnits then lets each plan walk its
 * settler to the target and found there, or wander and found at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// Top-level planner for settlers that owns a list of nested FoundSettlementPlan objects and
    /// forwards demand, allocation, ordering and deserialization calls to them.
    /// </summary>
    public class ColonizationPlanner : StackPlannerBase
    {

        /// <summary>
        /// Count of individual units with the FoundSettlement capability, refreshed by
        /// CountCurrentSettlers; a stack holding two settlers adds two.
        /// </summary>
        public int NumSettlers;
        /// <summary>
        /// Active plans; invalid ones, including completed ones, are removed in
        /// PrepareForResourceAllocation before new plans are made to match NumSettlers.
        /// </summary>
        List<FoundSettlementPlan> currentPlans = new List<FoundSettlementPlan>();

        // Farming
        static float[] farmingValuesPerTerrainType;

        /// <summary>
        /// Seeds targetAreas from the faction's hints right away.
        /// </summary>
        public ColonizationPlanner(AIPlayer ap)
            : base(ap)
        {
            InitTargetAreas();
        }

        /// <summary>
        /// Leaves targetAreas null; PrepareForResourceAllocation fills it lazily on its first call.
        /// </summary>
        protected ColonizationPlanner()
        {
            
        }

        /// <summary>
        /// Plans move or found with their own allocated stacks; the mustMove flag is not passed on.
        /// </summary>
        public override void OrderUnits(bool mustMove = false)
        {
            foreach (var plan in currentPlans)
            {
                plan.OrderUnits();
            }
        }



        /// <summary>
        /// Demand is zero for stacks without a settler and for an empty plan list; otherwise it is
        /// the best demand any single plan reports, matching how AllocateSet picks a plan.
        /// </summary>
        public override float CalcDemandForStack(AIUnitList unitList)
        {
            if (!unitList.Units.Exists(x => x.UnitType.Capabilities.Has(CapabilityType.FoundSettlement))) return 0f;

            float maxValue = 0f;

            foreach (var plan in currentPlans)
            {
                float value = plan.CalcDemandForStack(unitList);
                if (value > maxValue) maxValue = value;
            }

            return maxValue;
        }

        public override bool InterestedInExistingStacks()
        {
            return true;
        }

        /// <summary>
        /// The base call records the set here; the set is also handed to the one plan with the
        /// highest strictly positive demand, and if every plan reports zero no plan receives it.
        /// </summary>
        public override void AllocateSet(AIUnitList set)
        {
            base.AllocateSet(set);

            FoundSettlementPlan bestPlan = null;
            float bestValue = 0f;
            foreach (var plan in currentPlans)
            {
                float value = plan.CalcDemandForStack(set);
                if (value > bestValue)
                {
                    bestValue = value;
                    bestPlan = plan;
                }
            }

            if(bestPlan != null)
            {
                bestPlan.AllocateSet(set);
            }
        }


        /// <summary>
        /// Candidate founding locations, stored as squares but compared and deduplicated by the
        /// top-left square of their map patch.
        /// </summary>
        List<SPos> targetAreas;
        void InitTargetAreas()
        {
            // Get faction targets
            List<SPos> theList = aiPlayer.Player.Faction.AIHints?.FoundingLocations;
            // The faction list is copied so later Add and RemoveAll calls leave the faction's
            // hints unchanged.
            if(theList != null)
                targetAreas = new List<SPos>(theList);
            else
                targetAreas = new List<SPos>(); 

        }

        public override void PrepareForResourceAllocation()
        {
            base.PrepareForResourceAllocation();

            // Covers instances built with the protected constructor, which never called
            // InitTargetAreas.
            if(targetAreas == null)
            {
                InitTargetAreas();
            }

            CountCurrentSettlers();

            // Plans revalidate first so the loop below sees their updated Invalid flags.
            foreach(var plan in currentPlans)
            {
                plan.PrepareForResourceAllocation();
            }

            foreach (var plan in currentPlans)
            {
                // A targeted plan that failed before completion gives its target back to
                // targetAreas so it can be chosen again later; completed and random plans do not.
                if (plan.Invalid && !plan.Completed && !plan.Random)
                {
                    SPos targetPatch = MapPatch.SquareToPatchTopLeft(plan.TargetPos);
                    // At most one area per patch is kept, so a target is not re-added if an area
                    // in the same patch already exists.
                    if (!targetAreas.Exists(x => MapPatch.SquareToPatchTopLeft(x) == targetPatch))
                    {
                        targetAreas.Add(plan.TargetPos);
                    }
                }
            }

            currentPlans.RemoveAll(x => x.Invalid);

            // One plan per settler; on the first failure to find a scored site, a single random
            // plan is added and the loop stops, so a round creates at most one random plan.
            while(NumSettlers > currentPlans.Count)
            {
                bool success = MakeNewPlan();
                if (!success)
                {
                    MakeRandomPlan();
                    break;
                }
            }
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set)
        {
            // Returns the first settler unit in the stack so it can be split off alone, or null
            // when the stack has none.
            if (!set.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement))) return null;

            var toRet = new List<GameUnit>(1);
            GameUnit settler = set.Units.Find(x => x.UnitType.Has(CapabilityType.FoundSettlement));
            toRet.Add(settler);
            return toRet;
        }

        internal void RequestRecruitment()
        {
            // No settlers are requested while the global director is in Survival mode.
            if (aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival) return;

            // Example: authority 3 and culture 10 give 3 + 10/4 = 5 (integer division), plus 2 is
            // 7, and before turn 20 another 2 makes 9.
            int maxSettlements = player.GetAuthority() + player.GetCulture() / 4;
            maxSettlements += 2;
            if (GameController.CurrentTurn < 20) maxSettlements += 2;

            int settlementCount = player.Stats.GetValue(StatsRecorder.Stat.Settlements);
            // Settlers already in the field count against the cap as if they were settlements.
            if (settlementCount + NumSettlers >= maxSettlements) return;

            if (NumSettlers >= 2) return;

            // Falls back to square (0,0) as the recruitment origin when the player has no capital.
            SPos origin = new SPos(0, 0);
            if (player.Capital != null)
            {
                origin = player.Capital.Square;
            }

            SettlerRecruiter recruiter = new SettlerRecruiter(origin, aiPlayer, 500f);
            recruiter.PlanRecruitment();
        }

        internal override void OnDeserialized(AIPlayer ap)
        {
            base.OnDeserialized(ap);

            foreach (var plan in currentPlans)
            {
                plan.OnDeserialized(ap);
            }
        }

        
        /// <summary>
        /// Makes six random tries within a window of roughly ±HexesPerTurn hexes around the stack.
        /// Tries are discarded if they are the current hex, off the map, not a valid end hex, or
        /// unreachable. The stack then moves along the path to the last accepted try, or stays put
        /// if none was accepted.
        /// </summary>
        static void MoveSettlerStackRandomly(AIPlayer aiPlayer, AIUnitList st)
        {
            var player = aiPlayer.Player;

            SPos target = new SPos(0, 0);
            HexMovePath movePath = null;
            HexMovePath.MovementRestriction restrictions = HexMovePath.MovementRestriction.None;

            HexMoveCaps moveCaps = new HexMoveCaps(st.Units);
            int range = moveCaps.HexesPerTurn;

            int bestDistanceFromSettlements = 0;
            bool bestCanFoundSettlement = false;

            for (int i = 0; i < 6; i++)
            {
                // The Range draw is shifted down by range so offsets fall on both sides of the
                // stack's hex.
                int daX = st.Hex.X + aiPlayer.Random.Range(range * 2 + 1) - range;
                int daY = st.Hex.Y + aiPlayer.Random.Range(range * 2 + 1) - range;
                var tryPos = new SPos(daX, daY);

                if (tryPos == st.Hex) continue;
                if (!SMap.Current.OnMap(tryPos)) continue;

                if (!moveCaps.CanEndIn(tryPos)) continue;

                var path = HexMovePath.GetPath(st.Hex, tryPos, player, moveCaps, restrictions);
                if (path == null) continue;

                bool canFoundHere = SettlementHelper.CanFoundSettlement(aiPlayer.Player, tryPos);
                // Once a square where a settlement can be founded has been accepted, squares that
                // cannot be founded on are rejected outright.
                if (bestCanFoundSettlement && !canFoundHere) continue;

                int minDistance = int.MaxValue;
                foreach (var settlement in Settlement.OfPlayer(player))
                {
                    int dist = tryPos.Distance(settlement.Square);
                    if(dist < minDistance)
                    {
                        minDistance = dist;
                    }
                    // Exits early as soon as one settlement proves this try is closer than the
                    // current pick of the same foundability, since the check below will reject it
                    // anyway.
                    if(dist < bestDistanceFromSettlements && canFoundHere == bestCanFoundSettlement)
                    {
                        break;
                    }
                }
                // A try replaces the current pick unless it has the same foundability and lies
                // closer to the player's nearest settlement; a foundable try always replaces a
                // non-foundable pick.
                if (minDistance < bestDistanceFromSettlements && canFoundHere == bestCanFoundSettlement) continue;

                bestCanFoundSettlement = canFoundHere;
                bestDistanceFromSettlements = minDistance;

                movePath = path;
                target = tryPos;
            }

            if (movePath == null) return;

            st.OrderMove(player, movePath, movePath.FinalStepFacing());
        }


        /// <summary>
        /// Scans every unit of every stack the player owns, so it counts settlers regardless of
        /// whether any plan holds them.
        /// </summary>
        private void CountCurrentSettlers()
        {
            NumSettlers = 0;
            foreach (var stack in UnitStack.OfPlayer(player))
            {
                foreach (var unit in stack.Units)
                {
                    if (unit.UnitType.Has(CapabilityType.FoundSettlement))
                        NumSettlers++;
                }
            }
        }





        bool MakeNewPlan()
        {
            // Refreshes the shared static farming table for this player before
            // GetFoodProductionPriorities reads it during the search below.
            SetValuesPerTerrainType(player);

            // Search for target in order of priority, unless it is not valid
            List<SPos> writtenOff = new List<SPos>();
            // Positions of current settler stacks act as reference points, so new targets are
            // favoured away from them; with no settlers, the player's own settlements are used
            // instead.
            foreach (var stack in UnitStack.OfPlayer(player))
            {
                if (stack.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement)))
                    writtenOff.Add(stack.LastMapPos);
            }
            if (writtenOff.Count == 0)
            {
                foreach (var settlement in Settlement.OfPlayer(player))
                {
                    writtenOff.Add(settlement.Square);
                }
            }

            List<SPos> bestPotentialSpots;
            List<float> bestSpotPriorities;
            // Up to 20 candidate squares, sorted by refined priority from high to low.
            GetBestSettlementPositions(20, out bestPotentialSpots, out bestSpotPriorities);


            if (bestPotentialSpots.Count == 0)
            {
                return false;
            }

            SPos target = new SPos(0, 0);
            float bestPriority = float.MinValue;
            float basePriority = float.MinValue;

            for (int i = 0; i < bestPotentialSpots.Count; i++)
            {
                var thisTarget = bestPotentialSpots[i];
                float thisPriority = bestSpotPriorities[i];

                // If writtenOff is empty (no settlers and no settlements), closestSettler stays
                // int.MaxValue, and every priority divides down to almost zero.
                int closestSettler = int.MaxValue;
                foreach (var settlerSpot in writtenOff)
                {
                    int dist = thisTarget.Distance(settlerSpot);
                    if (dist < closestSettler)
                    {
                        closestSettler = dist;
                    }
                }

                float ogPriority = thisPriority;
                // Distances under 8 are clamped so a spot right next to a settler is divided by 8,
                // not by a tiny number or zero.
                if (closestSettler < 8) closestSettler = 8;
                // Example: priority 50 with the nearest settler 20 away gives 2.5; at distance 3
                // it is clamped to 8 and gives 6.25.
                thisPriority = thisPriority / closestSettler;

                // Factor in randomness
                float roll = aiPlayer.Random.NextFloat() + 0.5f;
                thisPriority = thisPriority * roll;

                if (thisPriority > bestPriority)
                {
                    bestPriority = thisPriority;
                    basePriority = ogPriority;
                    target = thisTarget;
                }
            }


            // Nothing is planned unless the winner's scaled priority is positive. Squares that got
            // -1 because no spot in their patch could be founded are dropped here, and so are
            // squares scored at zero.
            if (bestPriority > 0)
            {
                // The plan's priority is the winner's refined priority before the distance and
                // random scaling, times 10; for example, 50 becomes 500.
                FoundSettlementPlan plan = new FoundSettlementPlan(aiPlayer, target, basePriority * 10f);
                currentPlans.Add(plan);

                SPos targetPatch = MapPatch.SquareToPatchTopLeft(target);
                // Every target area in the chosen patch is consumed, so later calls do not plan a
                // second site there.
                targetAreas.RemoveAll(x => MapPatch.SquareToPatchTopLeft(x) == targetPatch);

                return true;
            }

            return false;
        }



        /// <summary>
        /// Keeps a top-N list of patches, sorted high to low by base potential, first from the
        /// faction target areas and then from a scan over every patch origin. It then refines each
        /// kept patch to its best square and returns those squares re-sorted by refined priority.
        /// </summary>
        void GetBestSettlementPositions(int numberToGenerate, out List<SPos> bestPotentialSpots, out List<float> bestSpotPriorities)
        {
            List<float> bestPatchPriorities = new List<float>(numberToGenerate);
            List<SPos> bestPatchTargets = new List<SPos>(numberToGenerate);

            foreach (var tp in this.targetAreas)
            {
                // Did we recently plan a city near that spot?
                if (this.currentPlans.Exists(x => !x.Random && x.TargetArea.Distance(tp) < 8)) continue;

                SPos tpPatch = MapPatch.SquareToPatchTopLeft(tp);
                if (!CanFoundSettlementInPatch(tpPatch)) continue;

                float basePriority = GetBasePotentialForPatch(tpPatch);
                // While the list is not full every patch is inserted; after that, a patch must
                // beat the current last entry, which is removed to keep the count at
                // numberToGenerate.
                if (bestPatchPriorities.Count < numberToGenerate)
                {
                    InsertIntoList(tpPatch, basePriority, bestPatchTargets, bestPatchPriorities);
                }
                else if (basePriority > bestPatchPriorities[numberToGenerate - 1])
                {
                    bestPatchTargets.RemoveAt(numberToGenerate - 1);
                    bestPatchPriorities.RemoveAt(numberToGenerate - 1);
                    InsertIntoList(tpPatch, basePriority, bestPatchTargets, bestPatchPriorities);
                }
            }

            // Now explore the rest of the map for good candidates to check
            var map = AICommonAnalysis.StaticMapData;
            // Steps by MapPatch.Dimensions, so each x,y is the top-left square of a patch.
            for (int y = 0; y < SMap.CurHeight; y += MapPatch.Dimensions)
            {
                for (int x = 0; x < SMap.CurWidth; x += MapPatch.Dimensions)
                {
                    SPos patchPos = new SPos(x, y);

                    // Patches the player has never seen are not considered.
                    if (player.Knowledge.MapPatchCompletelyUnexplored(x, y)) continue;

                    if (!CanFoundSettlementInPatch(patchPos)) continue;

                    // Do I already want to settle here?
                    if (this.currentPlans.Exists(cp => !cp.Random && cp.TargetArea.Distance(patchPos) < 8)) continue;

                    float patchPriority = GetBasePotentialForPatch(patchPos);
                    if (bestPatchPriorities.Count < numberToGenerate)
                    {
                        InsertIntoList(patchPos, patchPriority, bestPatchTargets, bestPatchPriorities);
                    }
                    else if (patchPriority > bestPatchPriorities[numberToGenerate - 1])
                    {
                        bestPatchTargets.RemoveAt(numberToGenerate - 1);
                        bestPatchPriorities.RemoveAt(numberToGenerate - 1);
                        InsertIntoList(patchPos, patchPriority, bestPatchTargets, bestPatchPriorities);
                    }
                }
            }

            bestPotentialSpots = new List<SPos>(bestPatchTargets.Count);
            bestSpotPriorities = new List<float>(bestPatchTargets.Count);

            for (int i = 0; i < bestPatchTargets.Count; i++)
            {
                var patch = bestPatchTargets[i];

                SPos target;
                float thisPriority;
                GetBestPositionAndPriorityForPatch(patch, out target, out thisPriority);

                InsertIntoList(target, thisPriority, bestPotentialSpots, bestSpotPriorities);
            }
        }

        /// <summary>
        /// Sums food potential, then applies the settlement and resource adjustments, for each
        /// square in the patch. It returns the highest-scoring square where founding is allowed; if
        /// no square qualifies, the result is (-1,-1) with priority -1.
        /// </summary>
        private void GetBestPositionAndPriorityForPatch(SPos tp, out SPos bestPos, out float posPriority)
        {
            // One slot per square of the patch, indexed x + y * MapPatch.Dimensions by all three
            // scoring helpers.
            var priorities = new float[16];
            GetFoodProductionPriorities(tp, priorities);

            AdjustForNearbySettlements(tp, priorities);

            AdjustForResources(tp, priorities);
            

            posPriority = -1f;
            bestPos = new SPos(-1, -1);

            // Now find the best actual spot
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    int index = x + y * MapPatch.Dimensions;
                    // Strictly greater wins, so on ties the first square in row order is kept.
                    if (priorities[index] > posPriority)
                    {
                        var target = new SPos(tp.X + x, tp.Y + y);

                        // We can only settle on certain types of terrain
                        if (!SettlementHelper.CanFoundSettlement(player, target))
                            continue;

                        bestPos = target;
                        posPriority = priorities[index];
                    }
                }
            }
        }

        private void AdjustForResources(SPos tp, float[] priorities)
        {
            // Resources within 14 of the patch's top-left square are gathered once and then scored
            // against each square of the patch.
            var resourcesNearby = MapResourceInstance.Map.GetAllInRange(tp, 14);

            resourcesNearby.RemoveAll(x => x.OwningSettlement != null);// we can't settle on those...
            resourcesNearby.RemoveAll(x => Settlement.ExternalBuildingMap[x.Hex]); // and we can't settle on those.

            // Now give bonuses for resources
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    var target = new SPos(tp.X + x, tp.Y + y);
                    foreach (var resourceInstance in resourcesNearby)
                    {
                        int dist = target.Distance(resourceInstance.Hex);
                        int index = x + y * MapPatch.Dimensions;

                        // Food resources are the most important
                        if (resourceInstance.Resource.UseType == MapResource.Use.Food)
                        {
                            // Example: a food resource with Value 5 inside
                            // NewSettlementTerriotirySize + 1 adds 20, and one exactly one ring
                            // further out adds 10; anything farther adds nothing.
                            if (dist <= SettlementRules.NewSettlementTerriotirySize + 1)
                            {
                                priorities[index] += resourceInstance.Resource.Value * 4;
                            }
                            else if (dist == SettlementRules.NewSettlementTerriotirySize + 2)
                            {
                                priorities[index] += resourceInstance.Resource.Value * 2;
                            }
                        }
                        else if (resourceInstance.Resource.UseType == MapResource.Use.Money || resourceInstance.Resource.UseType == MapResource.Use.Network)
                        {
                            if (dist <= SettlementRules.NewSettlementTerriotirySize + 1)
                            {
                                priorities[index] += resourceInstance.Resource.Value / 2;
                            }
                            else if (dist == SettlementRules.NewSettlementTerriotirySize + 2)
                            {
                                priorities[index] += resourceInstance.Resource.Value / 4;
                            }
                        }
                        else if (resourceInstance.Resource.UseType == MapResource.Use.ProductionBoost)
                        {
                            // Production boosts add a flat 10 regardless of Value.
                            if (dist <= SettlementRules.NewSettlementTerriotirySize + 2)
                            {
                                priorities[index] += 10;
                            }
                        }
                        else // Luxury / cultural
                        {
                            // Every other use type adds a flat 20 when within 10, a wider reach
                            // than the other types.
                            if (dist <= 10)
                            {
                                priorities[index] += 20;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scales each square's priority by the settlements within 16 of the patch. A square counts
        /// as too close if one of the player's own settlements is under 7 away or another player's
        /// is under 6 away. It also flags own settlements at 7 to 12 away, and contested squares
        /// near settlements of enemies or of players whose peace is ending.
        /// </summary>
        private void AdjustForNearbySettlements(SPos tp, float[] priorities)
        {
            var nearbySettlements = Settlement.Map.GetAllInRange(tp, 16);

            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    var target = new SPos(tp.X + x, tp.Y + y);

                    bool tooClose = false;
                    bool probablyTooClose = false;
                    bool isContested = false;
                    
                    foreach (var settlement in nearbySettlements)
                    {
                        int dist = target.Distance(settlement.Square);
                        if (settlement.Owner == player)
                        {
                            if (dist < 7)
                            {
                                tooClose = true;
                            }
                            else if(dist <= 12)
                            {
                                probablyTooClose = true;
                            }
                        }
                        else
                        {
                            if (dist < 6)
                            {
                                tooClose = true;
                            }
                            // Another owner counts as contesting a square if at war with the
                            // player and within 10, or if peace has fewer than 10 turns left, the
                            // owner is within 8, and the game is past turn 30.
                            if(player.Relations.AtWar(settlement.Owner))
                            {
                                if (dist < 10)
                                {
                                    isContested = true;
                                }
                            }
                            else if(player.Relations.TurnsToKeepPeace(settlement.Owner) < 10)
                            {
                                if (dist < 8 && GameController.CurrentTurn > 30)
                                {
                                    isContested = true;
                                }
                            }
                        }
                    }
                    int index = x + y * MapPatch.Dimensions;

                    // A contested square keeps a quarter of its value before the distance scaling
                    // below.
                    if (isContested)
                    {
                        priorities[index] *= 0.25f;
                    }
                    if (tooClose)
                    {
                        priorities[index] *= 0.75f;
                    }
                    else if (!probablyTooClose)
                    {
                        priorities[index] *= 0.75f;
                    }
                }
            }
        }

        /// <summary>
        /// For each unowned square near the patch, its farm value (or grazing value) is added to
        /// every candidate square within NewSettlementTerriotirySize + 1. Farm and grazing are
        /// totalled separately, and each candidate keeps the larger of the two totals.
        /// </summary>
        private void GetFoodProductionPriorities(SPos tp, float[] priorities)
        {
            var farmPriorities = new float[16];
            var pasturePriorities = new float[16];

            // The scan window covers the patch widened by the territory radius on every side,
            // clamped to the map bounds.
            int firstSquareX = tp.X - SettlementRules.NewSettlementTerriotirySize - 1;
            if (firstSquareX < 0) firstSquareX = 0;

            int lastSquareX = tp.X + MapPatch.Dimensions + SettlementRules.NewSettlementTerriotirySize + 1;
            if (lastSquareX > SMap.CurWidth - 1) lastSquareX = SMap.CurWidth - 1;

            int firstSquareY = tp.Y - SettlementRules.NewSettlementTerriotirySize - 1;
            if (firstSquareY < 0) firstSquareY = 0;

            int lastSquareY = tp.Y + MapPatch.Dimensions + SettlementRules.NewSettlementTerriotirySize + 1;
            if (lastSquareY > SMap.CurHeight - 1) lastSquareY = SMap.CurHeight - 1;

            // Use the best improvement available on each terrain type for this player
            int maxX = MapPatch.Dimensions;
            // Near the right or bottom edge, candidate columns and rows past the map are dropped,
            // so their slots stay zero.
            if (tp.X + maxX >= SMap.CurWidth) { maxX = SMap.CurWidth - tp.X; }
            int maxY = MapPatch.Dimensions;
            if (tp.Y + maxY >= SMap.CurHeight) { maxY = SMap.CurHeight - tp.Y; }
            if (player.Capabilities.Has(CapabilityType.Agriculture))
            {
                int terRadius = SettlementRules.NewSettlementTerriotirySize + 1;
                for (int y = firstSquareY; y <= lastSquareY; y++)
                {
                    for (int x = firstSquareX; x <= lastSquareX; x++)
                    {
                        SPos thisSquare = new SPos(x, y);
                        TerrainType thisType = SMap.Current.GetTerrain(x, y);

                        // Uses the table from SetValuesPerTerrainType; terrain with no farm
                        // improvement available to the player scores zero and is skipped. Example:
                        // a best farm yield of 2 adds 20.
                        float thisFarmValue = farmingValuesPerTerrainType[thisType.Index] * 10;
                        if (thisFarmValue == 0f) continue;

                        // Squares already inside any player's territory add nothing.
                        if (ControlMap.OwnerIndex(thisSquare) != -1) continue; // Another civ owns this already

                        for (int yInner = 0; yInner < maxY; yInner++)
                        {
                            for(int xInner = 0; xInner < maxX; xInner++)
                            {
                                SPos target = new SPos(tp.X + xInner, tp.Y + yInner);

                                // The candidate's own square is not counted as land it would work.
                                if (target == thisSquare) continue;

                                if (thisSquare.Distance(target) <= terRadius)
                                {
                                    farmPriorities[xInner + yInner * MapPatch.Dimensions] += thisFarmValue;
                                }
                            }
                        }
                    }
                }
            }

            // Repeat for Animal Husbandry
            if (player.Capabilities.Has(CapabilityType.Pastoralism))
            {
                int terRadius = SettlementRules.NewSettlementTerriotirySize + 1;
                for (int y = firstSquareY; y <= lastSquareY; y++)
                {
                    for (int x = firstSquareX; x <= lastSquareX; x++)
                    {
                        SPos thisSquare = new SPos(x, y);
                        TerrainType thisType = SMap.Current.GetTerrain(x, y);

                        // Grazing needs no improvement and is weighted 5 per point, half the farm
                        // weight.
                        int thisGrazingValue = thisType.Grazing * 5;
                        if (thisGrazingValue == 0) continue;

                        if (ControlMap.OwnerIndex(thisSquare) != -1) continue; // Another civ owns this already

                        for (int yInner = 0; yInner < maxY; yInner++)
                        {
                            for (int xInner = 0; xInner < maxX; xInner++)
                            {
                                SPos target = new SPos(tp.X + xInner, tp.Y + yInner);

                                if (target == thisSquare) continue;

                                if (thisSquare.Distance(target) <= terRadius)
                                {
                                    pasturePriorities[xInner + yInner * MapPatch.Dimensions] += thisGrazingValue;
                                }
                            }
                        }
                    }
                }
            }

            // Combine the priorities, finding the terrain that matches better
            for (int x = 0; x < priorities.Length; x++)
            {
                if (farmPriorities[x] > pasturePriorities[x])
                    priorities[x] += farmPriorities[x];
                else
                    priorities[x] += pasturePriorities[x];
            }
        }

        /// <summary>
        /// The table is static and shared by every planner instance, so it holds the values for
        /// whichever player called last; MakeNewPlan refreshes it each time before searching.
        /// </summary>
        private static void SetValuesPerTerrainType(Player player)
        {
            // Only set up once
            if (farmingValuesPerTerrainType == null)
            {
                farmingValuesPerTerrainType = new float[TerrainType.AllTypes.Count];
            }

            // Now figure out the average potential terrain improvement we will have
            for (int i = 0; i < TerrainType.AllTypes.Count; i++)
            {
                var type = TerrainType.AllTypes[i];

                float maxPotentialFood = 0f;
                // Only Farm improvements whose requirements this player meets count; the entry is
                // the best FoodProduction2 of the resulting terrain, or 0 if there is none.
                foreach (var improvement in type.AllowedImprovements)
                {
                    if (improvement.ImprovementType != TerrainImprovement.Type.Farm)
                        continue;

                    if (!improvement.Requirements.Met(player))
                        continue;

                    TerrainType newType = improvement.GetNewType(type);
                    if (newType.FoodProduction2 > maxPotentialFood)
                    {
                        maxPotentialFood = newType.FoodProduction2;
                    }
                }
                farmingValuesPerTerrainType[i] = maxPotentialFood;

            }
        }


        // This only counts the base potential of each patch. The priority of each patch may change due to resources nearby
        // This isn't perfectly accurate either
        float GetBasePotentialForPatch(SPos patchPos)
        {
            // Reads precomputed per-patch totals. Farming is weighted by 10, with terracing added
            // only once the player has that technology, and grazing by 5; the larger of the two is
            // returned. Example: farming 3, terracing 1 and grazing 5 with terracing known give
            // max(40, 25) = 40.
            float farmPriority = 0f;
            float pasturePriority = 0f;
            
            int patchIndex = AICommonAnalysis.StaticMapData.GetPatchIndex(patchPos);
            Technology terracingTech = AICommonAnalysis.StaticMapDataHolder.TerracingTech;

            if (player.Capabilities.Has(CapabilityType.Agriculture))
            {
                farmPriority = AICommonAnalysis.StaticMapData.FarmingsPerPatch[patchIndex] * 10;

                // Do we have terracing? We can factor that into the value of this spot
                if (terracingTech != null && player.TechManager.HasTechnology(terracingTech))
                {
                    farmPriority += AICommonAnalysis.StaticMapData.TerracingPerPatch[patchIndex] * 10; 
                }
            }

            if (player.Capabilities.Has(CapabilityType.Pastoralism))
            {
                pasturePriority = AICommonAnalysis.StaticMapData.GrazingPerPatch[patchIndex] * 5;
            }

            float toRet = UnityEngine.Mathf.Max(farmPriority, pasturePriority);
            return toRet;
        }
        
        bool CanFoundSettlementInPatch(SPos patchPos)
        {
            // Technically this is flawed, since bitmasks don't make use of allied land. E.g, we'll say that we can't found in allied land when we actually can.
            // But this shouldn't be too bad

            // Can we even found a settlement in this patch?
            int patchIndex = AICommonAnalysis.StaticMapData.GetPatchIndex(patchPos);
            // The precomputed mask is checked first because it is the cheapest test and rules out
            // most patches.
            if (!AICommonAnalysis.StaticMapData.PatchesThatCanBeSettled[patchIndex]) return false;

            // Is there already a settlement in this patch?
            if (Settlement.Map.AnyInPatch(patchPos)) return false;

            // We don't have 100% direct knowledge of if a patch can be settled or not, so iterate to see if there is any possible place to put a settlement
            for (int y = 0; y < MapPatch.Dimensions; y++)
            {
                for (int x = 0; x < MapPatch.Dimensions; x++)
                {
                    // Returns on the first square where founding is allowed; a patch with none is
                    // rejected.
                    if (SettlementHelper.CanFoundSettlement(player, new SPos(patchPos.X + x, patchPos.Y + y)))
                    {
                        return true;
                    }
                }
            }

            // If we got this far, then it appears we aren't able to found any settlement in this patch
            return false;
        }

        // Priority in high to low order
        void InsertIntoList(SPos item, float priority, List<SPos> itemList, List<float> priorityList)
        {
            // Finds the first entry with a strictly lower priority, so equal priorities keep
            // insertion order. Example: inserting 5 into [9, 5, 2] places it at index 2, giving
            // [9, 5, 5, 2].
            int index;
            for (index = 0; index < priorityList.Count; index++)
            {
                if (priority > priorityList[index]) break;
            }

            // Both lists are always changed together at the same index, which keeps item and
            // priority aligned.
            if (index >= priorityList.Count)
            {
                priorityList.Add(priority);
                itemList.Add(item);
            }
            else
            {
                priorityList.Insert(index, priority);
                itemList.Insert(index, item);
            }
        }


        void MakeRandomPlan()
        {
            // A random plan has no target and a flat priority of 1000, which a stack's distance
            // never reduces.
            FoundSettlementPlan plan = new FoundSettlementPlan(aiPlayer, 1000f);
            currentPlans.Add(plan);
        }

        /// <summary>
        /// One settler assignment: either a fixed target square or a random wander. Invalid tells
        /// the outer planner to drop the plan, and Completed marks that a settlement was actually
        /// founded.
        /// </summary>
        class FoundSettlementPlan : StackPlannerBase
        {
            public SPos TargetPos;
            public SPos TargetArea;
            public float Priority;
            public bool Invalid;
            public bool Completed;

            public bool Random;

            /// <summary>
            /// Reset every round in PrepareForResourceAllocation and set again when a stack with a
            /// settler is allocated, so a plan accepts at most one settler per round.
            /// </summary>
            bool settlerAllocated;

            public FoundSettlementPlan(AIPlayer aiPlayer, SPos target, float priority)
                : base(aiPlayer)
            {
                TargetPos = target;
                TargetArea = target;
                Priority = priority;
            }

            public FoundSettlementPlan(AIPlayer aiPlayer, float priority)
                : base(aiPlayer)
            {
                Priority = priority;
                Random = true;
            }
            protected FoundSettlementPlan()
            {

            }

            /// <summary>
            /// Returns 0 once a settler is held or if the stack has none. A targeted plan divides
            /// its priority by the clamped distance plus 4: with priority 500, a stack 10 away
            /// scores 500 / 14, about 35.7. Any stack within 4 scores 500 / 8 = 62.5.
            /// </summary>
            public override float CalcDemandForStack(AIUnitList unitList)
            {
                if (settlerAllocated) return 0f; // Only need one

                if (!settlerAllocated)
                {
                    if (!unitList.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement)))
                        return 0f;
                }

                if (settlerAllocated) return 0f;

                float score = Priority;

                if (!Random)
                {
                    int distance = TargetPos.Distance(unitList.Hex);

                    if (distance < 4) distance = 4;

                    score = score / (distance + 4);
                }

                return score;
            }
            public override void AllocateSet(AIUnitList unitList)
            {
                base.AllocateSet(unitList);

                if(!settlerAllocated)
                {
                    settlerAllocated = unitList.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement));
                }
            }

            /// <summary>
            /// The base reset runs first, then the plan checks again whether its target can still
            /// be founded, so the outer planner can drop or recycle it this same round.
            /// </summary>
            public override void PrepareForResourceAllocation()
            {
                base.PrepareForResourceAllocation();

                settlerAllocated = false;

                // Is it still valid, terrain wise?
                if (!Random)
                {
                    if (!SettlementHelper.CanFoundSettlement(player, TargetPos))
                    {
                        Invalid = true;
                    }
                }
            }

            /// <summary>
            /// Each allocated stack moves toward the target, or founds once it stands on the target
            /// and founding is allowed there. Setting Completed and Invalid together removes the
            /// plan next round without returning its target to targetAreas.
            /// </summary>
            public override void OrderUnits(bool mustMove = false)
            {
                if (Random)
                {
                    OrderUnitsRandomly();
                    return;
                }

                // Are we close?
                foreach (var set in allocatedUnitSets)
                {
                    // Keep moving toward goal
                    if (set.Hex != TargetPos)
                    {
                        float moveCost;
                        var available = set.GetMovementPath(player, TargetPos, out moveCost, true);
                        if (available != null)
                        {
                            set.OrderMove(player, available, moveCost);
                        }
                        else
                        {
                            // A stack with no path to the target is recorded in unusedSetIDs
                            // instead of being moved.
                            unusedSetIDs.Add(set.StackID);
                        }
                    }
                    else
                    {
                        // We are there, should we found settlement now?
                        if (SettlementHelper.CanFoundSettlement(player, set.Hex))
                        {
                            Orders.FoundSettlement(player, set.Hex);
                            Completed = Invalid = true;
                        }
                    }
                }
            }

            /// <summary>
            /// Each allocated stack standing where founding is allowed founds with a chance set by
            /// NextFloat being below 0.67; otherwise the stack moves randomly.
            /// </summary>
            private void OrderUnitsRandomly()
            {
                if (allocatedUnitSets.Count == 0)
                    return;

                foreach (var stack in allocatedUnitSets)
                {
                    bool randomlyFound = false;
                    if (SettlementHelper.CanFoundSettlement(player, stack.Hex) && aiPlayer.Random.NextFloat() < 0.67f)
                    {
                        randomlyFound = true;
                    }

                    if (randomlyFound)
                    {
                        Orders.FoundSettlement(player, stack.Hex);
                        Completed = Invalid = true;
                    }
                    else
                    {
                        MoveSettlerStackRandomly(aiPlayer, stack);
                    }
                }
            }

            /// <summary>
            /// A plan counts as resourced only while a settler is allocated to it this round.
            /// </summary>
            public override bool HasSufficientResources()
            {
                return settlerAllocated;
            }

        }
    }
}
