/*
 * Coordinates the AI player's naval units through a list of sub-plans; each sub-plan is itself a
 * stack planner that bids for stacks, receives them and moves them toward its TargetPos. Each
 * resource round, PrepareForResourceAllocation drops plans that are no longer valid, adds attack
 * plans against enemy fleets near this player's water-trade facilities, adds blockade plans
 * against water-trading settlements of players it wants to blockade, and then lets every plan
 * reset its counters. Demand, allocation and split requests accept naval stacks only and are
 * forwarded to the plans through base-class helpers, and OrderUnits lets each plan move its own
 * stacks. RequestRecruitment asks for ships for plans that lack units, or otherwise tops up the
 * standing naval force.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
namespace Irrelevant.Assets.Scripts.AI
{
    public class NavalPlanner : StackPlannerBase
    {
        /// <summary>
        /// Kept across rounds; only invalid plans are removed, and new plans are skipped when a
        /// matching plan already exists.
        /// </summary>
        private List<NavalPlannerBase> currentPlans = new List<NavalPlannerBase>();

        public NavalPlanner(AIPlayer ap)
            : base(ap)
        {
        }

        protected NavalPlanner()
        {
        }

        public void RequestRecruitment(float priority)
        {
            // Once any plan is short of units, recruitment is requested near each short plan's
            // target, and the standing-fleet top-up is skipped for this call.
            bool blocked = false;
            foreach (NavalPlannerBase pb in currentPlans)
            {
                if (!pb.HasSufficientResources())
                {
                    int minEarly = 1;
                    NavalUnitRecruiter nur = new NavalUnitRecruiter(pb.TargetPos, aiPlayer, priority, minEarly);
                    nur.PlanRecruitment();
                    blocked = true;
                }
            }

            if (!blocked)
            {
                RequestRecruitmentForMinumumFleetSize(priority);
            }
        }

        /// <summary>
        /// Sums the trade volume of every water route leaving this player's settlements and rounds
        /// it to the nearest multiple of 750: 1100 gives (1100+375)/750 = 1, 1200 gives 2, and no
        /// water trade gives 0.
        /// </summary>
        public int GetMinumumRequiredNumShips()
        {
            int ret = 0;
            foreach (Settlement set in Settlement.OfPlayer(player))
            {
                foreach (TradeRoute route in set.TradeManager.OutgoingRoutes)
                {
                    if (route.IsWaterRoute)
                    {
                        ret += route.TradeVolume;
                    }
                }
            }

            int max = (ret + 375) / 750;
            return max;
        }

        private void RequestRecruitmentForMinumumFleetSize(float priority)
        {
            // Does nothing when ArmyAnalyzer reports no naval requirement or when existing naval
            // units already meet it.
            int required = aiPlayer.ArmyAnalyzer.standingForceReqiorements.Get(UnitClassification.UClass.Naval);
            if (required == 0)
            {
                return;
            }

            int existing = aiPlayer.ArmyAnalyzer.existingUnits.Get(UnitClassification.UClass.Naval);
            if (existing >= required)
            {
                return;
            }

            List<SPos> poss = new List<SPos>();
            foreach (Settlement set in Settlement.OfPlayer(player))
            {
                // Candidate sites are this player's settlements that have a water-trade facility,
                // and each site's target is the settlement square.
                if (set.Facilities.Exists((x) => x.Type.Has(CapabilityType.WaterTradeDistance)))
                {
                    poss.Add(set.Square);
                }
            }

            if (poss.Count == 0)
            {
                return;
            }

            SPos targetPos;
            if (poss.Count == 1)
            {
                targetPos = poss[0];
            }
            else
            {
                // Rotates through the sites by turn number; with 3 sites on turn 7 it picks index
                // 1.
                targetPos = poss[GameController.CurrentTurn % poss.Count];
            }

            int minEarly = 1;
            NavalUnitRecruiter nur = new NavalUnitRecruiter(targetPos, aiPlayer, priority, minEarly);
            nur.PlanRecruitment();
        }

        /// <summary>
        /// mustMove is not used; each plan orders only the stacks allocated to it.
        /// </summary>
        public override void OrderUnits(bool mustMove = false)
        {
            foreach (NavalPlannerBase plan in currentPlans)
            {
                plan.OrderUnits();
            }
        }

        /// <summary>
        /// Non-naval stacks get zero demand; naval stacks are scored against the plans by the base
        /// helper.
        /// </summary>
        public override float CalcDemandForStack(AIUnitList unitSet)
        {
            if (!unitSet.IsNaval)
            {
                return 0;
            }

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
            // Runs the base bookkeeping first, then hands the set to the plans through the helper.
            base.AllocateSet(set);
            AllocateSetHelper(currentPlans, set);
        }

        /// <summary>
        /// Each sub-plan also reattaches to the loaded AI player.
        /// </summary>
        internal override void OnDeserialized(AIPlayer ap)
        {
            base.OnDeserialized(ap);
            foreach (NavalPlannerBase bp in currentPlans)
            {
                bp.OnDeserialized(ap);
            }
        }

        public override void PrepareForResourceAllocation()
        {
            if (player.Faction.IsBandit)
            {
                return;
            }

            // Survival mode discards every plan and creates none.
            if (aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival)
            {
                currentPlans.Clear();
                return;
            }

            // Order matters: invalid plans are pruned, new ones are created, and then every plan,
            // new ones included, recomputes its needs; blockade plans set their unit counts only
            // in that last step.
            RemoveUneededPlans();
            CreatePlans();
            foreach (NavalPlannerBase nb in currentPlans)
            {
                nb.PrepareForResourceAllocation();
            }
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set)
        {
            if (!set.IsNaval)
            {
                return null;
            }
            return SplitSetHelper(currentPlans, set);
        }

        private void CreatePlans()
        {
            CreateAttackPlans();
            CreatedBlockadePlans();
        }

        private void CreatedBlockadePlans()
        {
            // Collects candidates first and creates the plans afterwards, one per settlement, with
            // trade volume divided by 100 as its priority.
            List<Pair<Settlement, float>> blockings = new List<Pair<Settlement, float>>();
            foreach (Player p in Player.Players)
            {
                if (p == player || p.Eliminated || p.Faction.IsBandit)
                {
                    continue;
                }

                if (!NavalBlockadePlanner.WantToBlockade(aiPlayer, p))
                {
                    continue;
                }

                foreach (Settlement set in Settlement.OfPlayer(p))
                {
                    float volume = 0;
                    // Settlements that already have a blockade plan are skipped.
                    if (currentPlans.Exists((x) => x is NavalBlockadePlanner && ((NavalBlockadePlanner)x).TargetSettlement == set))
                    {
                        continue;
                    }

                    foreach (TradeRoute route in set.TradeManager.OutgoingRoutes)
                    {
                        // Counts only water trade bound for settlements not owned by this player.
                        if (route.IsWaterRoute && route.Destination.Settlement != null && route.Destination.Settlement.Owner != player)
                        {
                            volume += route.TradeVolume;
                        }
                    }

                    // Settlements with less than 100 volume are ignored, so the priority is always
                    // at least 1; a volume of 250 gives priority 2.5.
                    if (volume < 100)
                    {
                        continue;
                    }

                    Facility fac = set.Facilities.Find((x) => x.Type.Has(CapabilityType.WaterTradeDistance));
                    if (fac == null)
                    {
                        continue;
                    }

                    // The facility square becomes the blockade target, so it must already be
                    // explored by this player.
                    if (!player.Knowledge.Explored(fac.ExtBuilding.Square))
                    {
                        continue;
                    }

                    blockings.Add(new Pair<Settlement, float>(set, volume));
                }
            }

            foreach (Pair<Settlement, float> p in blockings)
            {
                NavalBlockadePlanner nbp = new NavalBlockadePlanner(aiPlayer, p.first, p.second / 100);
                currentPlans.Add(nbp);
            }
        }

        private void CreateAttackPlans()
        {
            // Groups hostile naval stacks into clusters; each cluster becomes one attack plan.
            List<List<UnitStack>> splitBad = new List<List<UnitStack>>();
            foreach (Settlement set in Settlement.OfPlayer(player))
            {
                Facility fac = set.Facilities.Find((x) => x.Type.Has(CapabilityType.WaterTradeDistance));
                if (fac == null)
                {
                    continue;
                }

                // Looks 10 hexes around each water-trade facility and keeps only naval stacks of
                // players this player is at war with.
                List<UnitStack> seen = UnitStack.Map.GetAllInRange(fac.ExtBuilding.Square, 10);
                seen.RemoveAll((x) => !x.IsNaval);
                seen.RemoveAll((x) => !player.Relations.AtWar(x.Player));

                if (seen.Count == 0)
                {
                    continue;
                }

                foreach (UnitStack st in seen)
                {
                    // A stack joins the first cluster whose first stack lies within 2 hexes of it;
                    // otherwise it starts a new cluster.
                    List<UnitStack> addTo = splitBad.Find((x) => x[0].LastMapPos.Distance(st.LastMapPos) <= 2);
                    if (addTo != null)
                    {
                        addTo.Add(st);
                    }
                    else
                    {
                        List<UnitStack> stacks = new List<UnitStack>();
                        stacks.Add(st);
                        splitBad.Add(stacks);
                    }
                }
            }

            foreach (List<UnitStack> set in splitBad)
            {
                CreateAttackPlan(set);
            }
        }

        private void CreateAttackPlan(List<UnitStack> targ)
        {
            // The cluster's total unit count serves as the plan priority and as its minimum, and
            // its maximum is double that.
            int size = 0;
            foreach (UnitStack st in targ)
            {
                size += st.NumUnits;
            }

            // Skipped when an attack plan already targets a point within 2 hexes of the cluster's
            // first stack.
            if (currentPlans.Exists((x) => x is NavalAttackPlanner && x.TargetPos.Distance(targ[0].LastMapPos) <= 2))
            {
                return;
            }

            NavalAttackPlanner nap = new NavalAttackPlanner(aiPlayer, targ[0].LastMapPos, size);
            currentPlans.Add(nap);
            nap.MinUnitsNeeded = size;
            nap.MaxUnitsNeeded = size * 2;
        }

        private void RemoveUneededPlans()
        {
            currentPlans.RemoveAll((x) => !x.IsStillValid());
        }

        /// <summary>
        /// Shared base for the sub-plans: a target hex plus a validity check that defaults to true.
        /// </summary>
        private abstract class NavalPlannerBase : StackPlannerBase
        {
            public SPos TargetPos;

            public NavalPlannerBase(AIPlayer aiPlayer, SPos tp)
                : base(aiPlayer)
            {
                TargetPos = tp;
            }

            protected NavalPlannerBase()
            {
            }

            public virtual bool IsStillValid()
            {
                return true;
            }

            public override bool InterestedInExistingStacks()
            {
                return true;
            }
        }

        private class NavalMovePlanner : NavalPlannerBase
        {
            /// <summary>
            /// Unit-count bounds: demand drops to zero at the maximum, and the minimum decides
            /// HasSufficientResources.
            /// </summary>
            public int MaxUnitsNeeded;

            public int MinUnitsNeeded;
            protected int numUnitsAllocated;
            protected float targetModifier = 1;

            public NavalMovePlanner(AIPlayer player, SPos targetPos, float priority)
                : base(player, targetPos)
            {
                targetModifier = priority;
            }

            protected NavalMovePlanner()
            {
            }

            /// <summary>
            /// Demand is combat value times priority divided by distance, with distance raised to
            /// at least 6. Example: value 60 and priority 2 at distance 3 give 120/6 = 20. Past the
            /// minimum the demand is scaled down: with min 2, max 6 and 4 allocated, progress 0.5
            /// gives a factor of 0.7, so 14; the factor never drops below 0.2.
            /// </summary>
            public override float CalcDemandForStack(AIUnitList unitList)
            {
                if (numUnitsAllocated >= MaxUnitsNeeded)
                {
                    return 0;
                }

                if (!unitList.IsNaval)
                {
                    return 0;
                }

                float fw = AIValuer.GetCombatValue(unitList);
                fw *= targetModifier;

                int dist = TargetPos.Distance(unitList.Hex);
                if (dist < 6)
                {
                    dist = 6;
                }

                fw /= dist;

                if (numUnitsAllocated > MinUnitsNeeded && MaxUnitsNeeded > MinUnitsNeeded)
                {
                    float progress = (float)(numUnitsAllocated - MinUnitsNeeded) / (MaxUnitsNeeded - MinUnitsNeeded);
                    progress = 1.2f - progress;
                    if (progress < 0.2f)
                    {
                        progress = 0.2f;
                    }

                    fw *= progress;
                }

                return fw;
            }

            public override void AllocateSet(AIUnitList unitList)
            {
                base.AllocateSet(unitList);
                // Counts units, not stacks, against the bounds.
                numUnitsAllocated += unitList.Units.Count;
            }

            public override void PrepareForResourceAllocation()
            {
                base.PrepareForResourceAllocation();
                // Cleared every round, because allocation starts again from scratch.
                numUnitsAllocated = 0;
            }

            public override void OrderUnits(bool mustMove = false)
            {
                foreach (AIUnitList pul in allocatedUnitSets)
                {
                    // Stacks already at the target get no order; a stack with no path is added to
                    // unusedSetIDs instead of being moved.
                    if (pul.Hex != TargetPos)
                    {
                        float fp;
                        HexMovePath hmp = pul.GetMovementPath(player, TargetPos, out fp);
                        if (hmp != null)
                        {
                            pul.OrderMove(player, hmp, fp);
                        }
                        else
                        {
                            unusedSetIDs.Add(pul.StackID);
                        }
                    }
                }
            }

            /// <summary>
            /// RequestRecruitment checks this to decide where ships are needed.
            /// </summary>
            public override bool HasSufficientResources()
            {
                return numUnitsAllocated >= MinUnitsNeeded;
            }
        }

        private class NavalBlockadePlanner : NavalMovePlanner
        {
            public int TargetPlayerIdx;

            /// <summary>
            /// Unique ID of the target settlement, or -1 when there is none; the property below
            /// keeps it in step with the cached reference.
            /// </summary>
            private int targetSettlementIndex;

            /// <summary>
            /// Cached reference that is not serialized; the getter looks it up again from the ID
            /// after loading.
            /// </summary>
            [System.NonSerialized]
            private Settlement _targetSettlement;

            public NavalBlockadePlanner(AIPlayer player, Settlement set, float priority)
                : base(player, new SPos(0, 0), priority)
            {
                TargetSettlement = set;
                TargetPlayerIdx = set.Owner.Index;

                Facility fac = set.Facilities.Find((x) => x.Type.Has(CapabilityType.WaterTradeDistance));
                if (fac != null)
                {
                    TargetPos = fac.ExtBuilding.Square;
                }
            }

            protected NavalBlockadePlanner()
            {
            }

            public Settlement TargetSettlement
            {
                get
                {
                    if (_targetSettlement == null && targetSettlementIndex != -1)
                    {
                        _targetSettlement = Settlement.FindFromID(targetSettlementIndex, false);
                    }
                    return _targetSettlement;
                }

                set
                {
                    targetSettlementIndex = value == null ? -1 : value.UniqueID;
                    _targetSettlement = value;
                }
            }


            /// <summary>
            /// Stays valid while the target's owner is still a blockade target and the settlement
            /// still has any water route.
            /// </summary>
            public override bool IsStillValid()
            {
                if (!WantToBlockade(aiPlayer, TargetSettlement.Owner))
                {
                    return false;
                }

                if (!TargetSettlement.TradeManager.OutgoingRoutes.Exists((x) => x.IsWaterRoute))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// At war means yes; otherwise, peace locked for more than 2 more turns means no;
            /// otherwise only the Attack, PrepareToAttack and Weaken stances qualify.
            /// </summary>
            public static bool WantToBlockade(AIPlayer blockingPlayer, Player target)
            {
                if (blockingPlayer.Player.Relations.AtWar(target))
                {
                    return true;
                }
                if (blockingPlayer.Player.Relations.TurnsToKeepPeace(target) > 2)
                {
                    return false;
                }

                DiplomaticStance ds = blockingPlayer.AIRelations.GetStance(target);
                if (ds != DiplomaticStance.Attack && ds != DiplomaticStance.PrepareToAttack && ds != DiplomaticStance.Weaken)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Sizes the plan by the target owner's naval units within 4 hexes: 3 enemies give min
            /// 2 and max 6. With no enemies, min is raised to 1 but max stays 0, so
            /// CalcDemandForStack returns 0 for every stack.
            /// </summary>
            public override void PrepareForResourceAllocation()
            {
                base.PrepareForResourceAllocation();
                int enemies = 0;
                List<UnitStack> seen = UnitStack.Map.GetAllInRange(TargetPos, 4);
                foreach (UnitStack st in seen)
                {
                    if (st.IsNaval && st.Player.Index == TargetPlayerIdx)
                    {
                        enemies += st.NumUnits;
                    }
                }

                MinUnitsNeeded = enemies - 1;

                if (MinUnitsNeeded < 1)
                {
                    MinUnitsNeeded = 1;
                }

                MaxUnitsNeeded = enemies * 2;
            }
        }

        private class NavalAttackPlanner : NavalMovePlanner
        {
            public NavalAttackPlanner(AIPlayer player, SPos targetPos, float priority)
                : base(player, targetPos, priority)
            {
            }

            protected NavalAttackPlanner()
            {
            }

            /// <summary>
            /// Valid only while a naval stack of a player at war with this player is within 1 hex
            /// of the target.
            /// </summary>
            public override bool IsStillValid()
            {
                List<UnitStack> seen = UnitStack.Map.GetAllInRange(TargetPos, 1);

                if (seen.Count == 0)
                {
                    return false;
                }

                seen.RemoveAll((x) => !x.IsNaval);
                seen.RemoveAll((x) => !player.Relations.AtWar(x.Player));

                return seen.Count > 0;
            }
        }
    }
}
