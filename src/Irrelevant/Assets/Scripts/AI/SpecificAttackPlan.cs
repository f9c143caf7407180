using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.AI {
    /// <summary>
    /// This plan represents an assault against a specific target - usually a settlement, but can
    /// also be against an enemy stack.
    /// </summary>
    class SpecificAttackPlan : StackPlannerBase {
        public enum State {
            Waiting,
            Moving,
            Fighting
        }

        public int TargetPlayerIndex;

        public SPos TargetPos;		// coords to attack in the area of

        bool _isRaid;               // is this a raid (rather than an all-out attack with occupation intention)?
        
        public float strengthAllocated;
        public float maxUsefulStrengthNeeded;
        public float minStrengthNeeded;

        public int StartTurn;       // what turn did we start in?

        /// <summary>
        /// Value to distort the target value by.
        /// Used when weighting the importance of capturing settlements based on the relative importance of
        /// individual settlements.
        /// Values greater than one increase the value of the target.
        /// Values less than one decrease the value of the target.
        /// </summary>
        public float targetModifer = 1.0f;

        public State CurrentState = State.Waiting;

        int targetSettlementIndex = -1;

        [NonSerialized]
        Settlement _targetSettlement;         // target settlement

        int wallBreachingUnitsAllocated;        // number of units allocated to assault that can breach walls
        int gateBurningUnitsAllocated;          // number of units allocated to gates
        int assaultUnitsAllocated;              // number of units allocated to assault

        int wallBreachUnitsRequired;            // number of wall breaching units needed
        int gateBurningUnitsRequired;           // number of gate burning units needed
        int assaultUnitsRequired;               // number of assault units needed

        int missileUnitsAllocated;
        int numUnitsAllocated;

        public SpecificAttackPlan(AIPlayer aiPlayer, Settlement target)
            : base(aiPlayer)
        {
            TargetSettlement = target;
            TargetPlayerIndex = target.Owner.Index;
            TargetPos = target.Square;
            CurrentState = State.Waiting;
            StartTurn = GameController.CurrentTurn;
        }

        public SpecificAttackPlan(AIPlayer aiPlayer, Player targetPlayer, SPos targetPos)
            : base(aiPlayer)
        {
            TargetPlayerIndex = targetPlayer.Index;
            TargetSettlement = null;
            // Fallback target when no settlement is given: only the player and position are
            // stored, so TargetSettlement stays null and every siege-specific branch below is
            // skipped.
            TargetPos = targetPos;
            CurrentState = State.Waiting;
            StartTurn = GameController.CurrentTurn;
        }

        protected SpecificAttackPlan()
        {
        }

        public Settlement TargetSettlement {
            get {
                // The settlement is re-resolved lazily from its unique ID because the reference is
                // not serialized; -1 means "no settlement target", so a null assignment must also
                // reset the index.
                if(_targetSettlement == null && targetSettlementIndex != - 1) {
                    _targetSettlement = Settlement.FindFromID(targetSettlementIndex);
                }
                return _targetSettlement;
            }
            set {
                targetSettlementIndex = value == null ? -1 : value.UniqueID;
                _targetSettlement = value;
            }
        }

        public bool IsRaid {
            get {
                return _isRaid;
            }
            set {
                _isRaid = value; 
            }
        }

        public override float CalcDemandForStack(AIUnitList unitList) {
			// wasteful to put more on if we already have enough
			if(strengthAllocated >= maxUsefulStrengthNeeded
                && wallBreachingUnitsAllocated >= wallBreachUnitsRequired
                && gateBurningUnitsAllocated >= gateBurningUnitsRequired
                && assaultUnitsAllocated >= assaultUnitsRequired)
				return 0.0f;

			if(unitList.IsNaval)
				return 0.0f;

            float lessBalanced = 1.0f; // extra factor multiplied into balanced unit types to represent lack of need
			
			// as we get closer to the minimum strength, place a value on balanced and assault units less and less
			if(strengthAllocated >= minStrengthNeeded) {
                // Linear ramp from 0 at minStrengthNeeded to 1 at maxUsefulStrengthNeeded, then
                // inverted. Example: min 1000, max 2000, allocated 1500 gives 0.5, so balanced
                // units count at half value. If max equals min, the need counts as fully met.
                lessBalanced = maxUsefulStrengthNeeded > minStrengthNeeded
                    ? (strengthAllocated - minStrengthNeeded) / (maxUsefulStrengthNeeded - minStrengthNeeded)
                    : 1.0f;
                lessBalanced = 1.0f - lessBalanced;
                // always want at least 20% of value in non missile units, in case that they get blocked
                if(lessBalanced < 0.2f)
                    lessBalanced = 0.2f;
			}

            // Computed once per call, since the threshold depends only on the turn count and the
            // army analyzer, not on the unit.
            int minAssaultValue = GetMinAssaultValue();

			float ret = 0.0f;

            // work out how many useful units are here now
            foreach(GameUnit unit in unitList.Units) {
                if(unit.UnitType.NonCombat)
                    continue;

                UnitType unitType = unit.UnitType;

                // Against a settlement a mounted unit is valued as its dismounted type, because
                // that is what will fight at the walls.
                if (TargetSettlement != null && unit.UnitType.DismountedUnitType != null) {
                    // disount mounted troops, since they will lose mounts
                    unitType = unit.UnitType.DismountedUnitType;
                }

                int unitAttackValue = 0;
				if (unitType.HasMissiles) {
					unitAttackValue = AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.Missile);

					// if we have too many missile units
					if (missileUnitsAllocated * 3 >= numUnitsAllocated)
						unitAttackValue /= 2;
				}
				else {
					unitAttackValue = AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.Balanced);

					// scale down value of balanced units - we want to balance assault and non-assault
					unitAttackValue = (int) (unitAttackValue * lessBalanced);
				}

                // if target is a settlement then possibly adjust priorities to fulfil non-assault needs
                if (TargetSettlement != null) {
					// These branches overwrite the value computed above, so a siege-capable unit
					// is scored by its siege role and not by the lessBalanced or missile-ratio
					// scaling. Wall breaching is tested before gate burning, so a unit able to do
					// both counts only as a wall breacher.
					if (unitType.HasMissiles &&
                        wallBreachUnitsRequired > 0 &&
                        SettlementHelper.CanBreachWalls(TargetSettlement, unitType, player, false))
					{	// boost this unit type to get to required numbers for this
						unitAttackValue = AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.Missile);
						if(wallBreachingUnitsAllocated == 0) {
							unitAttackValue *= 2;
        				}
						// The strict > means a unit that would exactly meet the requirement is not
						// penalised, while any surplus beyond it is halved.
						if (wallBreachingUnitsAllocated > wallBreachUnitsRequired)
							unitAttackValue /= 2;
					}
                    else if(unitType.HasMissiles &&
                        gateBurningUnitsRequired > 0 &&
                        SettlementHelper.CanBreachWalls(TargetSettlement, unitType, player, true)) {
                        // boost this unit type to get to required numbers for this
						unitAttackValue = AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.Missile);
						if(gateBurningUnitsAllocated == 0) {
							unitAttackValue *= 2;
        				}
						if (gateBurningUnitsAllocated > gateBurningUnitsRequired)
							unitAttackValue /= 2;
                    }
                    else if(!unitType.HasMissiles &&
                        AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.SiegeAssault) >= minAssaultValue) {
                        // if unit is an assault unit
                        unitAttackValue = AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.SiegeAssault);
                        // favour if low as this gets the job done first
                        if (assaultUnitsAllocated == 0)
							unitAttackValue *= 2;
                        else if (assaultUnitsAllocated >= assaultUnitsRequired)
							unitAttackValue /= 2;
                    }
                }

                ret += unitAttackValue;
            }

            // targetModifer scales the whole plan's demand, which raises or lowers this target
            // against other plans that compete for the same stacks.
            ret *= targetModifer;

            // if raid then lower value as less worthwhile
            if(IsRaid)
                ret *= 0.5f;

            int dist = TargetPos.Distance(unitList.Hex);

            // The arguments 4 and 0.5 are passed to AdjustValueForDistance; their exact meaning is
            // defined in the base class.
            ret = AdjustValueForDistance(ret, dist, 4, 0.5f);

            // if already fighting, don't worry about that cost of travel, as we are there already
            if (CurrentState == State.Fighting && dist <= 3) {
                // The doubling applies only to stacks within 3 hexes, so distant reinforcements
                // for a fight already under way get no boost.
                ret *= 2.0f;
            }

            return ret;
        }

        public override void AllocateSet(AIUnitList unitList) {
            base.AllocateSet(unitList);

            // Strength is summed per stack as it is allocated, and PrepareForResourceAllocation
            // resets it to zero. The allocation counters therefore only make sense within one
            // allocation round.
            strengthAllocated += AIValuer.GetUsefulness(unitList, AIValuer.UnitUsefulness.Balanced);

            if (TargetSettlement != null) {
                // count wall breaching units
                int unitsAdded = unitList.CountUnitsCanBreachWalls(TargetSettlement, player, false);
                wallBreachingUnitsAllocated += unitsAdded;
                int gateUnitsAdded = unitList.CountUnitsCanBreachWalls(TargetSettlement, player, true);
                // possible that a unit can breach either, so subtract if so
                gateUnitsAdded -= unitsAdded;
                if (gateUnitsAdded > 0)
                    gateBurningUnitsAllocated += gateUnitsAdded;

                // This reuses unitsAdded to hold the wall-breacher surplus over the requirement,
                // and that surplus is credited to gate burning. Only the part of the surplus that
                // comes from this stack is added, so each surplus unit is credited once per round.
                unitsAdded = Math.Min(unitsAdded, wallBreachingUnitsAllocated - wallBreachUnitsRequired);
                // make wall breaching units useful as gate burners afterwards; so a unit will stop breaching walls ASAP if
                // not needed
                if(unitsAdded > 0)
                    gateBurningUnitsAllocated += unitsAdded;

                if (unitList.Units != null) {
                    int minAssaultValue = GetMinAssaultValue();
                    // count assault units
                    foreach (GameUnit unit in unitList.Units) {
                        if(AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.SiegeAssault) >= minAssaultValue) {
                            assaultUnitsAllocated++;
                        }
                    }
                }
            }
            // Missile and total counts cover every allocated unit, including non-settlement
            // targets, because CalcDemandForStack uses their ratio for any target.
            if(unitList.Units != null) {
                foreach (GameUnit unit in unitList.Units) {
                    if (unit.UnitType.HasMissiles)
                        missileUnitsAllocated++;
                    numUnitsAllocated++;
                }
            }
        }

        public override bool InterestedInExistingStacks() {
            return true; // want surrounding direction units
        }

        /// <summary>
        /// Requirements are recomputed and all allocation counters are cleared each round. Plan
        /// state therefore never carries over between rounds except StartTurn and CurrentState.
        /// </summary>
        public override void PrepareForResourceAllocation() {
            base.PrepareForResourceAllocation();

            strengthAllocated = 0.0f;

            if (TargetSettlement != null) {
                // evaluate how much military strength we will need to attack this settlement
                GetStrengthNeededToAttackCity();
            }
            else {
                minStrengthNeeded = 0.0f;
                // work out how much to attack the enemy stack
                // basically considers how much is at the enemy stack now, and tries to find enough to defeat it
                Player targetPlayer = Player.Players[TargetPlayerIndex];
                // Enemy strength is the Balanced usefulness of every stack within 4 hexes owned by
                // the target player or by anyone who can fight alongside it.
                List<UnitStack> enemiesNearby = UnitStack.Map.GetAllInRange(TargetPos, 4);
                foreach (UnitStack unitStack in enemiesNearby) {
                    // if the target player or an ally, then count it
                    // note: maybe count stacks of other players that may become allies in intervening turns?
                    if (unitStack.Player == targetPlayer ||
                        DipHelper.CanFightTogether(targetPlayer, unitStack.Player)) {
                        minStrengthNeeded += AIValuer.GetUsefulness(unitStack, AIValuer.UnitUsefulness.Balanced);
                    }
                }

                // Normal attacks accept up to twice the enemy strength. A raid narrows this to
                // 0.8x–1.2x, so it takes fewer units.
                maxUsefulStrengthNeeded = minStrengthNeeded * 2.0f;

                if (IsRaid) {
                    maxUsefulStrengthNeeded = minStrengthNeeded * 1.2f;
                    minStrengthNeeded *= 0.8f;
                }

                // no settlement, so no siege units are required
                wallBreachUnitsRequired = gateBurningUnitsRequired = assaultUnitsRequired = 0;
            }

            // Counters are reset after requirements are set; AllocateSet then rebuilds them from
            // scratch for this round.
            wallBreachingUnitsAllocated = gateBurningUnitsAllocated = assaultUnitsAllocated = 0;
   			numUnitsAllocated = missileUnitsAllocated = 0;
        }

        public override void OrderUnits(bool needToMove) {
            // Any allocated stack within 2 hexes of the target switches the plan to Fighting. Once
            // there it never drops back, because StopMoving only runs in the Moving state.
            if (allocatedUnitSets.Exists(x => x.Hex.Distance(TargetPos) <= 2))
                CurrentState = State.Fighting;
			
            // The order of these checks is the priority: a forced move, then enough resources,
            // then continuing an ongoing fight. Only after those does the plan halt a Moving plan
            // or regroup a Waiting one.
            if (needToMove) {
                MoveToAttack();
            }
            else if (HasSufficientResources()) {
                MoveToAttack();
            }
            else if(CurrentState == State.Fighting) {
				MoveToAttack();
            }
            else if(CurrentState == State.Moving) {
                StopMoving();				
            }
            else {
                MoveToConsolidate();
            }
        }

        void MoveToAttack() {
            // The surrounding approach needs a settlement with walls and a garrison, and more than
            // one stack. Every other case takes the direct route.
            if(allocatedUnitSets.Count == 1) {
                // simple approach if only one directional stack,
                OrderSimpleApproach();
            }
            else if(TargetSettlement == null) {
                // simple approach if raiding
                OrderSimpleApproach();
            }
			else if(TargetSettlement.WallLevel == 0) {
                // simple approach if target has no walls
                OrderSimpleApproach();
			}
			else if(TargetSettlement.GarrisonStack.NumUnits == 0) {
                // simple approach if nobody in the city
                OrderSimpleApproach();
			}
			else {
                OrderSurroundingApproach();
			}
			
            // A plan that has begun moving stays Moving (or Fighting) until StopMoving resets it
            // to Waiting.
            if (CurrentState == State.Waiting)
                CurrentState = State.Moving;
        }

        void OrderSimpleApproach() {
            foreach (AIUnitList st in allocatedUnitSets) {
                MoveDirectToHex(st, TargetPos, true);
            }
        }

        // move the stack to a hex, possibly attacking enemies on the way
        void MoveDirectToHex(AIUnitList st, SPos dest, bool faceTarget = true) {
            // if already there, then empty move list to cancel any waiting orders
            if (st.Hex != dest) {
                float stackArrivalFacing;
                HexMovePath mPath = st.GetMovementPath(player, dest, out stackArrivalFacing);
                // When the destination is not the target itself, the arrival facing from the path
                // is replaced by the facing toward the target. This makes stacks parked beside the
                // city face it.
                if (faceTarget && dest != TargetPos) {
                    // not adjacent, so face the target
                    Vector2 vecFacing = new Vector2(TargetPos.X - dest.X, TargetPos.Y - dest.Y);
                    stackArrivalFacing = GameUtils.Vec2ToFacing(vecFacing);
                }
                if (mPath != null)
                    st.OrderMove(player, mPath, stackArrivalFacing);
                else {
                    // A stack with no path is reported as unused, so the planner can give it to
                    // another plan.
                    unusedSetIDs.Add(st.StackID);
                }
            }
            else {
                // Cancelling orders clears any leftover queued move, so a stack already on its
                // destination holds position.
                st.CancelOrders();
            }
        }
        // move to a hex via another hex, meant to be a tactical ideal
        void MoveVia(AIUnitList st, SPos wayPoint, SPos dest, bool faceTarget = true) {
            if (st.Hex == dest)
                st.CancelOrders();
            else if (st.Hex == wayPoint) {
                MoveDirectToHex(st, dest, faceTarget);
            }
            else {
                // path through touching the way point and then to the dest
                float unused;
                HexMovePath pathToWp = st.GetMovementPath(aiPlayer.Player, wayPoint, out unused);

                // If either leg through the waypoint cannot be pathed, the stack falls back to a
                // direct move and does not stay idle.
                if(pathToWp == null) {
                    // can't get there, so just go direct
                    MoveDirectToHex(st, dest, faceTarget);
                    return;
                }
                // path from way point to dest
                HexMovePath pathFromWp = st.GetMovementPath(aiPlayer.Player, wayPoint, dest, out unused, false);

                if(pathFromWp == null) {
                    // can't get there, so just go direct
                    MoveDirectToHex(st, dest, faceTarget);
                    return;
                }
                
                // The two legs are joined into one order, so the stack goes through the waypoint
                // on its way to dest.
                HexMovePath mPath = HexMovePath.Combine(pathToWp, pathFromWp);

                // not adjacent, so face the target
                if (faceTarget && dest != TargetPos) {
                    // since we move via an intermediate hex, then stack will arrive at wayPoint and then do the rest of the move. 
                    // This means we can discard "unused" and just use the facing towards our destination - since we'll be next to the target.
                    Vector2 vecFacing = new Vector2(TargetPos.X - dest.X, TargetPos.Y - dest.Y);
                    unused = GameUtils.Vec2ToFacing(vecFacing);
                }
                st.OrderMove(player, mPath, unused);
            }
        }

        void OrderSurroundingApproach() {
            List<SPos> gatePositions = new List<SPos>();
			List<SettlementDescription.Gate> gates = TargetSettlement.SettlementDescription.Gates;
            for(int n=0;n<gates.Count;n++) {
                gatePositions.Add(gates[n].GetOutsidePosition(TargetSettlement.Square));
            }

			// This list holds the gate hexes and their passable neighbours that still need
			// covering. It shrinks as stacks are placed near each gate, which steers later stacks
			// to uncovered gates.
			List<SPos> gateAdjacentHexes = GetGateAdjacentHexes(gatePositions);

            // if these hexes are free, perfer these
            List<SPos> freeAdjacentHexes = GetPassiblePositionsAtRange(1);
                         
            // if these hexes are free, perfer these
            List<SPos> freeAdjacentHexes2 = GetPassiblePositionsAtRange(2);
                         
            List<AIUnitList> stackOrder = new List<AIUnitList>(allocatedUnitSets);
            // Stacks that need the inner ring come first, then larger stacks, so they claim the
            // ring-1 hexes before the others.
            stackOrder.Sort(SortForSurrounding);

            // The first stack may take the inner ring even if it would not normally need it, so at
            // least one stack is always right against the walls.
            bool firstUnit = true; // the first stack always tries for the inner ring
            List<SPos> usedHexes = new List<SPos>();
            List<int> usedHexCounts = new List<int>(); // number of units in the stack in the square
            List<SPos> usedHexes2 = new List<SPos>();
            List<int> usedHexCounts2 = new List<int>(); // number of units in the stack in the square
            foreach (AIUnitList st in stackOrder) {
				// after the first stack, only stacks that need the inner ring go there
				bool canGoInner = firstUnit || NeedsInnerAttackHex(st);
                // work out where we actually want to go
                SPos foundPos = new SPos(-1,-1);
                if(canGoInner) {
                    // prefer to go in the inner ring to break walls, so find hexes there

                    // see if can move next to an existing stack
                    bool foundPath = FindExistingStackToJoin(st, out foundPos, usedHexes, usedHexCounts);

                    if (foundPath == false)
                        foundPath = FindBestHex(st, out foundPos, freeAdjacentHexes, gateAdjacentHexes);
                        
                    if (foundPath == false) {
                        // If the inner ring is full or unreachable, the stack moves on to the
                        // outer-ring search below.
                        canGoInner = false;
                    }
                }
                if(!canGoInner) {
                    // cannot go in the inner ring, so queue for outer ring attack, choosing outer ring positions

                    // see if can move next to an existing stack
                    bool foundPath = FindExistingStackToJoin(st, out foundPos, usedHexes2, usedHexCounts2);

                    if (foundPath == false)
                        foundPath = FindBestHex(st, out foundPos, freeAdjacentHexes2, gateAdjacentHexes);
                }

                // (-1,-1) is the "not found" marker set by both search helpers; the stack then
                // heads straight for the target.
                if(foundPos.X == -1) {
                    // could not find anywhere to go
                    MoveDirectToHex(st, TargetPos);
                }
                else {
                    if(canGoInner) {
                        if(st.Hex == foundPos) {
                            // don't move, just attack
                            MoveDirectToHex(st, foundPos);
                        }
                        else {
                            // move our stack onto the free hex next to the city ASAP using the best route - allow attacks on the way
                            MoveVia(st, foundPos, TargetPos);
                        }
                        firstUnit = false;

                        // add to list of hexes used
                        int index = usedHexes.IndexOf(foundPos);
                        if(index == -1) {
                            usedHexes.Add(foundPos);
                            usedHexCounts.Add(st.NumUnits);
                            // A claimed hex is removed from the free list so no other new stack
                            // picks it as empty. Further stacks can still join it through
                            // usedHexes up to the unit cap.
                            freeAdjacentHexes.Remove(foundPos);
                        }
                        else {
                            usedHexCounts[index] += st.NumUnits;
                        }
                    }
                    else {
                        // don't move, just attack
                        MoveDirectToHex(st, foundPos);

                        // add to list of hexes used
                        int index = usedHexes2.IndexOf(foundPos);
                        if(index == -1) {
                            usedHexes2.Add(foundPos);
                            usedHexCounts2.Add(st.NumUnits);
                            freeAdjacentHexes2.Remove(foundPos);
                        }
                        else {
                            usedHexCounts2[index] += st.NumUnits;
                        }
                    }

                    // remove any "gates" adjacent to this position as we now don't need to cover them
                    foreach(SPos gatePos in gatePositions) {
                        if(gatePos.IsAdjacent(foundPos)) {
                            // Once a stack stands next to a gate, that gate and all hexes touching
                            // it stop being preferred, so later stacks spread to other gates.
                            gateAdjacentHexes.RemoveAll(x => x.IsAdjacent(gatePos) || x == gatePos);
                        }
                    }
                }
            }
        }

        bool FindBestHex(AIUnitList ul, out SPos stackDest, List<SPos> testHexes, List<SPos> unblockedGateAdjacentHexes) {
            stackDest = new SPos(-1, -1);
            bool foundPath = false;

            // Movement capability comes from the actual units when present, otherwise from the
            // unit types alone.
            HexMoveCaps caps = ul.Units != null ? new HexMoveCaps(ul.Units) : new HexMoveCaps(ul.UnitTypes, null);
            
            int shortest = int.MaxValue;
            for(int n = 0; n < testHexes.Count; n++) {
                if(!caps.CanEndIn(testHexes[n])) {
                    continue;
                }
                int cost = testHexes[n].Distance(ul.Hex);
                if(!unblockedGateAdjacentHexes.Contains(testHexes[n])) {
                    // discourage going there since it isn't covering a needed "gate" adjacent hex
                    cost += 1000;
                }

                if (cost < shortest) {
                    stackDest = testHexes[n];
                    shortest = cost;

                    foundPath = true;
                }
            }
            return foundPath;
        }

        bool FindExistingStackToJoin(AIUnitList ul, out SPos stackDest, List<SPos> hexesAllocated, List<int> hexAllocatedCounts) {
            stackDest = new SPos(-1, -1);
            bool foundPath = false;

            HexMoveCaps caps = ul.Units != null ? new HexMoveCaps(ul.Units) : new HexMoveCaps(ul.UnitTypes, null);
            
            int shortest = int.MaxValue;
            for(int n = 0; n < hexesAllocated.Count; n++) {
                // Adding the stack to a hex is skipped if the total would go over 8, the maximum
                // stack size.
                if(hexAllocatedCounts[n] + ul.NumUnits > 8) {
                    continue;// i.e. we shouldn't add >8 units to a stack
                }
                if(!caps.CanEndIn(hexesAllocated[n])) {
                    continue;
                }
                int cost = hexesAllocated[n].Distance(ul.Hex);

                if (cost < shortest) {
                    stackDest = hexesAllocated[n];
                    shortest = cost;

                    foundPath = true;
                }
            }
            return foundPath;
        }
                         
        int SortForSurrounding(AIUnitList x, AIUnitList y) {
            bool xNeedsInner = NeedsInnerAttackHex(x);
            bool yNeedsInner = NeedsInnerAttackHex(y);
            if(xNeedsInner && !yNeedsInner)
                return -1;
            if(yNeedsInner && !xNeedsInner)
                return 1;

            if(x.NumUnits > y.NumUnits)
                return -1;
            if(x.NumUnits < y.NumUnits)
                return 1;
            return 0;
        }

        // artillery stays back; other missile units want to be next to the walls
        bool NeedsInnerAttackHex(AIUnitList ul) {
            // Without walls every stack may take the inner ring. Otherwise artillery stays back
            // even if other units in the stack have missiles, and only other missile stacks need
            // ring 1.
            if(TargetSettlement.WallLevel == 0)
                return true;

            if(ul.Units != null) {
                if(ul.Units.Exists(x => x.UnitType.Category == UnitType.UnitCategory.Artillery))
                    return false;
                return ul.Units.Exists(x => x.UnitType.HasMissiles);
            }

            if(ul.UnitTypes.Exists(x => x.Category == UnitType.UnitCategory.Artillery))
                return false;
            return ul.UnitTypes.Exists(x => x.HasMissiles);
        }

        // return the land passible hexes at the given range from the target settlement
        List<SPos> GetPassiblePositionsAtRange(int range) {
            List<SPos> ret = new List<SPos>();
            // Only the "BaseLand" movement class is checked, so a hex counts as passable only if
            // ordinary land movement can end there. Impassable (MaxValue) and crossing-only
            // terrain are excluded.
            MovementClass mf = MoveClasses.Find(x => x.Name == "BaseLand");

            List<SPos> hexes = SettlementHelper.GetHexesAtRange(TargetSettlement, range);
            foreach(SPos pos in hexes) {
                int terrainIndex = SMap.Current.GetTerrain(pos).MoveClassIndex;

                if (mf.TerrainCosts[terrainIndex] != Int32.MaxValue && mf.CrossingOnly[terrainIndex] == false) {
                    ret.Add(pos);
                }
            }

            return ret;
        }
				
		// given a list of gate positions, eliminate any not adjacent to land passible terrain and return
		// the hexes adjacent to the gates that are passible
		List<SPos> GetGateAdjacentHexes(List<SPos> gatePositions) {
			List<SPos> ret =  new List<SPos>();
			MovementClass mf = MoveClasses.Find(x => x.Name == "BaseLand");
			
			// grab all the hexes
			foreach(SPos gPos in gatePositions)  {
				int terrainIndex = SMap.Current.GetTerrain(gPos).MoveClassIndex;
				
				if (mf.TerrainCosts[terrainIndex] != Int32.MaxValue && mf.CrossingOnly[terrainIndex] == false) {
					ret.Add(gPos);
				}
				
				// find all hexes that are passible land and adjacent
				List<SPos> hexes = gPos.GetHexesAtRange(1, SMap.CurWidth, SMap.CurHeight);
				foreach(SPos pos in hexes) {
					// Hexes occupied by a settlement are skipped, while the gate hex itself is
					// tested above without this check.
					if(Settlement.Map[pos] == true)
						continue; // don't consider
					
					terrainIndex = SMap.Current.GetTerrain(pos).MoveClassIndex;

					if (mf.TerrainCosts[terrainIndex] != Int32.MaxValue && mf.CrossingOnly[terrainIndex] == false) {
						ret.Add(pos);
					}
				}
			}

			return ret;
		}

        void StopMoving() {
            // cancel any move orders on all stacks

            foreach (AIUnitList st in allocatedUnitSets) {
                st.CancelOrders();
            }

            CurrentState = State.Waiting;
        }

        void MoveToConsolidate() {
            // Stacks chosen as gathering points are recorded so that they stay put and are not
            // sent elsewhere later in the loop.
            List<AIUnitList> alreadyMoved = new List<AIUnitList>();

            foreach (AIUnitList st in allocatedUnitSets) {
                // skip if already moved
                if (alreadyMoved.Contains(st))
                    continue;

                int distToTarget = st.Hex.Distance(TargetPos);

                // see if we can find something close to it
                AIUnitList bestJoinStack = null;
                int shortestDist = Int32.MaxValue;
                foreach (AIUnitList testSt in allocatedUnitSets) {
                    // don't do anything with stacks already in a settlement
                    if (Settlement.Map[testSt.Hex])
                        continue;

                    if (testSt == st)
                        continue;
                    // too many units
                    if (testSt.NumUnits + st.NumUnits > 8)
                        continue;
                    // don't move towards target
                    int tstDistToTarget = testSt.Hex.Distance(TargetPos);
                    // A gathering stack must be no farther from the target than the moving stack,
                    // so regrouping never pulls stacks away from the target. The trip must also be
                    // no longer than the moving stack's own distance to the target.
                    if (tstDistToTarget > distToTarget)
                        continue;
                    // too far away
                    int travelDist = st.Hex.Distance(testSt.Hex);
                    if (travelDist > distToTarget)
                        continue;
                    
                    // found a stack, but find nearest one
                    if (travelDist < shortestDist) {
                        shortestDist = travelDist;
                        bestJoinStack = testSt;
                    }
                }

                // found a stack to join
                if (bestJoinStack != null) {
                    // move this stack to destination or next to that stack
                    MoveDirectToHex(st, bestJoinStack.Hex, false);

                    // joining stack should remain stationary
                    alreadyMoved.Add(bestJoinStack);

                    // The gathering stack is told to stay put so the joining stack can reach it.
                    bestJoinStack.CancelOrders();
                }
            }
        }

        public override bool HasSufficientResources() {
            // never finish if we haven't used the opportunity to attack the walls
            if(wallBreachUnitsRequired > 0
                && TargetSettlement.GetNumWallsDamaged() == 0
                && wallBreachingUnitsAllocated + gateBurningUnitsAllocated
                    < (wallBreachUnitsRequired + gateBurningUnitsRequired) / 2) {
                return false;
            }
            // have we actually got any units to storm the walls?
            if(assaultUnitsAllocated < assaultUnitsRequired / 2) {
                return false;
            }
            return strengthAllocated >= minStrengthNeeded;
        }

        /// <summary>
        /// This is a stricter version of HasSufficientResources: every siege requirement must be
        /// fully met, not half.
        /// </summary>
        public bool HasAllNeededResources() {
            // have we actually got any units to storm the walls?
            if(assaultUnitsAllocated < assaultUnitsRequired) {
                return false;
            }
            if(wallBreachingUnitsAllocated < wallBreachUnitsRequired) {
                return false;
            }
            if(gateBurningUnitsAllocated < gateBurningUnitsRequired) {
                return false;
            }
            return strengthAllocated >= minStrengthNeeded;
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set) {
            List<GameUnit> agents = null;

            // special handling for sieges - return wall breakers and cannons for use elsewhere if city still defensible
            if(TargetSettlement != null && TargetSettlement.WallLevel > 0 && TargetSettlement.GetNumWallsDamaged() < 3) {
                // can we get rid of any agents?
                foreach(GameUnit unit in set.Units) {
                    if(SettlementHelper.CanBreachWalls(TargetSettlement, unit)) {
                        if(agents == null) {
                            agents = new List<GameUnit>();
                        }
                        agents.Add(unit);
                    }
                }
                // can't use agents, so perfer to use gate burners
                if(agents == null) {
                    foreach(GameUnit unit in set.Units) {
                        if(SettlementHelper.CanBreachWalls(TargetSettlement, unit, true)) {
                            if(agents == null) {
                                agents = new List<GameUnit>();
                            }
                            if(agents.Contains(unit) == false) {
                                agents.Add(unit);
                            }
                        }
                    }
                }
            }

            // don't generate one man stacks of the best assault units
            int bestAssaultUnitUse = (aiPlayer.ArmyAnalyzer.bestCurrentValue[(int) AIValuer.UnitUsefulness.SiegeAssault]) * 8/10;
            foreach(GameUnit unit in set.Units) {
                if(unit.HasLeader
					|| AIValuer.GetUsefulness(unit, AIValuer.UnitUsefulness.SiegeAssault) > bestAssaultUnitUse) {
                    if(agents == null) {
                        agents = new List<GameUnit>();
                    }
                    if(agents.Contains(unit) == false) {
                        agents.Add(unit);
                    }
                }
            }

            // If every unit would be split off, nothing is split and the set is kept whole.
            if(agents != null && agents.Count == set.Units.Count) {
                return null;
            }

            return agents;
        }

        public bool TargetStillExists() {
            if (targetSettlementIndex != -1) {
                // A settlement target lasts as long as the settlement exists, even if its owner
                // has changed.
                return Settlement.FindFromID(targetSettlementIndex, true) != null;
            }
            else {
                if (IsRaid == false) {
                    // make sure there's still an enemy stack there
                    UnitStack stack = UnitStack.Map.GetFirst(TargetPos);
                    // A stack attack ends once the top stack at the position is gone or belongs to
                    // another player.
                    if (stack == null || stack.Player.Index != TargetPlayerIndex)
                        return false;
                }
                else {
                    TerrainType tt = SMap.Current.GetTerrain(TargetPos);
                    // A raid target ends when the terrain there produces no food.
                    if (tt.FoodProduction1 == 0.0f)
                        return false;
                }
            }
            return true;
        }

		// work out if we should prefer siege engines, or use volunteers. Recruiting more volunteers reduces cost, but may
		// require more recruiting rounds.
		internal void PlanRecruitment(float priority) {
            if (TargetSettlement != null) {
				// create the recruitment object (value some way between what we need and what we have - i.e. the demand)
				float requestValue = (maxUsefulStrengthNeeded + minStrengthNeeded) / 2.0f;

			    AttackRecruiter rec = new AttackRecruiter(aiPlayer, TargetSettlement, priority, requestValue);
                rec.SetAssaultNeeds(wallBreachUnitsRequired, gateBurningUnitsRequired, assaultUnitsRequired);

                List<UnitStack> eUnits = UnitStack.Map.GetAllInRange(TargetPos, 1);

                // Only stacks of the target player next to the target are used to shape the
                // recruitment.
                eUnits.RemoveAll(x => x.Player.Index != TargetPlayerIndex);
			
			    foreach(UnitStack us in eUnits) {
			    	rec.AddTargetCharacteristics(us);
			    }

                foreach(AIUnitList usl in allocatedUnitSets) {
                    if(usl.Units != null)
                        rec.AddExistingUnits(usl.Units);
                }
            
			    rec.PlanRecruitment();
            }
			else {
				// only raiding
				if (!IsRaid) {	// raids are not supposed to recruit with this plan type
					float requestValue = (maxUsefulStrengthNeeded + minStrengthNeeded) / 2.0f;
					AttackRecruiter rec = new AttackRecruiter(aiPlayer, TargetPos, priority, requestValue);

                    List<UnitStack> eUnits = UnitStack.Map.GetAllInRange(TargetPos, 1);

                    eUnits.RemoveAll(x => x.Player.Index != TargetPlayerIndex);
			
			        foreach(UnitStack us in eUnits) {
						rec.AddTargetCharacteristics(us);
					}

                    foreach(AIUnitList usl in allocatedUnitSets) {
                        if(usl.Units != null)
                            rec.AddExistingUnits(usl.Units);
                    }
            
					rec.PlanRecruitment();
                    // PlanRecruitment is called a second time on the same recruiter.
                    rec.PlanRecruitment();
                }
            }
		}

        void GetStrengthNeededToAttackCity() {
            minStrengthNeeded = 0.0f;

			AICommonAnalysis.ThreatData threat = AICommonAnalysis.GetThreatToSettlement(TargetSettlement);

            if(threat != null) {
                // base this on experience and how far away the forces are
                foreach(UnitStack uStack in threat.CloseSupport) {
                    minStrengthNeeded += AIValuer.GetUsefulness(uStack, AIValuer.UnitUsefulness.Balanced);
                }
                foreach(UnitStack uStack in threat.DistantSupport) {
                    // Distant support counts for a third of its strength, since it may not arrive
                    // in time.
                    minStrengthNeeded += AIValuer.GetUsefulness(uStack, AIValuer.UnitUsefulness.Balanced) / 3;
                }
            }

			// ensure at least some troops are sent
			int tSetLevel = TargetSettlement.SettlementDescription.Level;
			// Floors for low-level settlements. If the threat is below 10000 (level 1) or 20000
			// (level 2), the need is raised to at least 1000 or 2000. A threat of, say, 5000 is kept
			// as it is.
			if(tSetLevel == 1 && minStrengthNeeded < 10000.0f) {
				minStrengthNeeded = Math.Max(minStrengthNeeded, 1000.0f);
			}
			if(tSetLevel == 2 && minStrengthNeeded < 20000.0f) {
				minStrengthNeeded = Math.Max(minStrengthNeeded, 2000.0f);
			}

            maxUsefulStrengthNeeded = minStrengthNeeded * 2.0f;

            // now work out how many units we need based on the number in the garrison - grab experience & use strongest units
            // ASSUMPTION: it will usually take one siege unit for each garrison unit, and remainder are combat units
            // as we cannot really tell how much reinforcements the target will get
            int expectedPower = TargetSettlement.GarrisonStack.NumUnits;
            // The garrison is expected to grow by every non-empty land recruitment pool, but only
            // if the owner has money and can recruit into it.
            if(TargetSettlement.Owner.Money > 0 &&
                SettlementHelper.CanRecruitIntoGarrison(TargetSettlement)) {
                int[] pools = TargetSettlement.PopManager.GetAvailableInRecruitmentPools();
                for(int n = 0; n < pools.Length; n++) {
                    if(pools[n] == 0)
                        continue;
                    if(SettlementRules.RecruitmentPools[n].IsNaval)
                        continue;
                    expectedPower += pools[n];
                }
            }
            // Capped at 8 to match the maximum stack size.
            if(expectedPower > UnitStack.MaxPossibleUnitsPerStack)
                expectedPower = UnitStack.MaxPossibleUnitsPerStack; // since stacks can't go bigger

            int numGates = TargetSettlement.SettlementDescription.Gates.Count;
            // no walls, so only assault units are needed
            if(TargetSettlement.WallLevel == 0) {
                wallBreachUnitsRequired = 0;
                gateBurningUnitsRequired = 0;
                assaultUnitsRequired = expectedPower + 1;
            }
            else {
                int wallsInNeedOfBreaching = TargetSettlement.GetNumWallsDamaged(WallProxy.WallPieceType.Wall);
                int gatesInNeedOfBreaching = TargetSettlement.GetNumWallsDamaged(WallProxy.WallPieceType.Gate);

                // One more attacker than the expected defenders is wanted, minus the wall and gate
                // sections already damaged. If nothing is left, damaged sections already give
                // entry and only assault units are needed.
                int numWallAttackers = expectedPower + 1 - wallsInNeedOfBreaching - gatesInNeedOfBreaching;
                // can't be more than number needed to completely breach walls or more than 4 for diminishing returns
                if(numWallAttackers <= 0) {
                    wallBreachUnitsRequired = 0;
                    gateBurningUnitsRequired = 0;
                    assaultUnitsRequired = expectedPower + 1;
                }
                else {

                    // Assault units beyond what the gates and damaged walls can let in, capped at
                    // 4.
                    int numAssaultUnitsRequired = expectedPower + 1 - numGates - wallsInNeedOfBreaching;
                    if(numAssaultUnitsRequired > 4)
                        numAssaultUnitsRequired = 4;

                    // This gate-attacker count is worked out but never used below.
                    int numGateAttackers = expectedPower + 1;
                    // no more than the number of intact gates
                    if(numGateAttackers > numGates - gatesInNeedOfBreaching) {
                        numGateAttackers = numGates - gatesInNeedOfBreaching;
                    }

                    wallBreachUnitsRequired = gateBurningUnitsRequired = 0;
                    // need at least two gate burners if we can gain access to any of the rest
                    if(numGates > 1) {
                        gateBurningUnitsRequired = numGates + 1;
                    }

                    // If walls need breaching, one breacher is needed per extra assault unit, plus
                    // one, plus another when WallLevel > 1. Example: 3 assault units at wall level
                    // 2 gives 5.
                    if(numAssaultUnitsRequired > 0) {
                        wallBreachUnitsRequired = numAssaultUnitsRequired + 1;
                        if(TargetSettlement.WallLevel > 1) // an extra one for intact bastions
                            wallBreachUnitsRequired++;
                    }

                    // we need at least one assault unit to storm the city, and that one assault unit counts as a wall breacher
                    assaultUnitsRequired = expectedPower + 1;
                }
            }
        }

        int GetMinAssaultValue() {
            int minAssaultValue = aiPlayer.ArmyAnalyzer.bestCurrentValue[(int) AIValuer.UnitUsefulness.SiegeAssault];

			// lower the threshhold if we've been attacking for a while
			if(GameController.CurrentTurn - StartTurn < 2) {
				minAssaultValue = minAssaultValue * 7 / 10;
			}
			else {
                minAssaultValue = 4 * aiPlayer.ArmyAnalyzer.averageCurrentValue[(int) AIValuer.UnitUsefulness.SiegeAssault] / 5;
            }
            return minAssaultValue;
        }
    }
}
