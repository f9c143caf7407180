/*
 * Plans the garrisoning of one friendly settlement by scoring nearby land stacks, tracking how
 * many units and missile units have been taken, and ordering the chosen stacks onto the settlement
 * hex. PrepareForResourceAllocation zeroes the counters. CalcDemandForStack and AllocateSet then
 * alternate during allocation, so demand falls to zero once numUnitsNeeded is met. OrderUnits
 * moves the allocated stacks, and RequestRecruitment asks for recruits to cover any shortfall.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Cydato;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Logging;

namespace Irrelevant.Assets.Scripts.AI
{
    public class GarrisonPlan : StackPlannerBase
    {
        public Settlement targetSettlement;
        public SPos targetPos;
        public int numUnitsNeeded;
        /// <summary>
        /// Both counters are rebuilt every allocation round: PrepareForResourceAllocation resets
        /// them and AllocateSet raises them.
        /// </summary>
        protected int numUnitsAllocated;
        protected int numMissileUnitsAllocated;

        // Desirability is gradually lowered based on distance.
        // targetModifier lets me adjust the OVERALL desirability of this location.
        protected float targetModifer = 1;

        /// <summary>
        /// Targets the settlement's own square, so OrderUnits compares each stack hex against that
        /// single position.
        /// </summary>
        public GarrisonPlan(AIPlayer aiPlayer, Settlement set, int numUnits) : base(aiPlayer)
        {
            targetSettlement = set;
            targetPos = set.Square;
            numUnitsNeeded = numUnits;
        }

        protected GarrisonPlan()
        {
        }

        /// <summary>
        /// Demand is zero once enough units are allocated, for naval stacks, and beyond 4 hexes.
        /// Otherwise it sums the breach-defence usefulness of each unit, skipping non-combat and
        /// battle-static units. The sum is scaled by targetModifer and lowered for distance through
        /// AdjustValueForDistance with range 4 and factor 0.8.
        /// </summary>
        public override float CalcDemandForStack(AIUnitList unitList)
        {
            if (numUnitsAllocated >= numUnitsNeeded)
            {
                return 0;
            }

            if (unitList.IsNaval)
            {
                return 0;
            }

            int distanceToTarget = targetPos.Distance(unitList.Hex);
            if (distanceToTarget > 4)
            {
                return 0;
            }

            float usefulness = 0;
            foreach (GameUnit gu in unitList.Units)
            {
                if (gu.UnitType.NonCombat || gu.UnitType.IsStaticInBattle)
                {
                    continue;
                }

                int s = AIValuer.GetUsefulness(gu, AIValuer.UnitUsefulness.BreachDefense);
                // Prefer to include some missile units
                if (numMissileUnitsAllocated < numUnitsAllocated/3)
                {
                    UnitType ut = gu.UnitType;
                    // Mounted units are judged for missiles by their dismounted type, but the
                    // artillery exclusion checks the unit's own category.
                    if (gu.UnitType.DismountedUnitType != null)
                    {
                        ut = gu.UnitType.DismountedUnitType;
                    }
                    if (ut.HasMissiles && gu.UnitType.Category != UnitType.UnitCategory.Artillery)
                    {
                        s += AIValuer.GetUsefulness(gu, AIValuer.UnitUsefulness.Missile);
                    }
                    else
                    {
                        s /= 2;
                    }
                }
                usefulness += s;
            }

            usefulness *= targetModifer;

            float totalModifier = StackPlannerBase.AdjustValueForDistance(usefulness, distanceToTarget, 4, 0.8f);
            
            return totalModifier;
        }

        public override void AllocateSet(AIUnitList unitList)
        {
            base.AllocateSet(unitList);

            // Every unit counts toward numUnitsAllocated. A unit counts as a missile unit if its
            // dismounted type has missiles, or its own type does when it has no dismounted type;
            // there is no artillery exception here.
            numUnitsAllocated += unitList.Units.Count;

            if (unitList.Units != null)
            {
                foreach (GameUnit gu in unitList.Units)
                {
                    UnitType ut = gu.UnitType;
                    if (gu.UnitType.DismountedUnitType != null)
                    {
                        ut = gu.UnitType.DismountedUnitType;
                    }
                    if (ut.HasMissiles)
                    {
                        ++numMissileUnitsAllocated;
                    }
                }
            }
        }

        public override bool InterestedInExistingStacks()
        {
            return true;
        }

        public override void PrepareForResourceAllocation()
        {
            base.PrepareForResourceAllocation();
            numUnitsAllocated = numMissileUnitsAllocated = 0;
        }

        public override void OrderUnits(bool mustMove = false)
        {
            // A stack off the target hex moves there, unless the garrison cannot take its units
            // and the stack already stands 1 hex from the settlement. In that case, or when the
            // stack is already on the target, its orders are cancelled so it stays put.
            foreach (AIUnitList set in allocatedUnitSets)
            {
                // First check if we can order this stack to move to target_pos
                bool outGarrison = set.Hex != targetPos;

                // If the target site is already full and the stack is next to it, don't move it there
                if (outGarrison && !targetSettlement.GarrisonStack.CanAddUnits(set.Units)
                    && SettlementHelper.DistanceToSettlement(targetSettlement, set.Hex) == 1)
                {
                    outGarrison = false; // handle stack anyway later
                }
                if (outGarrison)
                {
                    float timeUntilArrived;
                    HexMovePath path = set.GetMovementPath(player, targetPos, out timeUntilArrived);
                    if (path != null)
                    {
                        set.OrderMove(player, path, timeUntilArrived);
                    }
                    else
                    {
                        // When no path exists, the stack's ID goes to unusedSetIDs instead of the
                        // stack being given an order.
                        unusedSetIDs.Add(set.StackID);
                    }
                }
                else
                {
                    set.CancelOrders();
                }
            }
        }

        public override bool HasSufficientResources()
        {
            // The plan counts as viable with even one allocated unit, whatever numUnitsNeeded is.
            return numUnitsAllocated > 0;
        }

        public void RequestRecruitment()
        {
            if (numUnitsAllocated < numUnitsNeeded)
            {
                // The wait grows with population: 200 people give 3*200+100 = 700. The recruiter
                // is asked only for the missing count, so 5 needed with 2 allocated requests 3.
                int waitTime = 3 * targetSettlement.PopManager.TotalPopulation + 100;
                EmergencyDefenseRecruiter edr = new EmergencyDefenseRecruiter(targetSettlement, aiPlayer, waitTime, numUnitsNeeded - numUnitsAllocated);
                edr.PlanRecruitment();
            }
        }
    }
}
