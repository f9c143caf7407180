/*
 * Tracks which unit stacks claim, wait for, or fight in each map hex, and decides move by move
 * whether a stack may enter its next hex. The static dictionaries keyed by position hash must be
 * rebuilt by Reset before any claim or test, and ReleaseData drops them again. CanEnterHex is the
 * central test: it reads hex claims, marked battle hexes, settlements, diplomacy and the wait
 * lists. It returns an EnterHexTestResult for the mover's caller to act on. Blocked moves are
 * recorded with WaitForHex, and TestAllowMoveToAvoidDeadlock reads those wait lists to let
 * crossing stacks pass each other. CreateMovePathMapForTurn builds per-turn path maps that only
 * the pathfinding queries read.
 */
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Debugging;
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement
{
    static class HexAccessManager
    {

        /// <summary>
        /// Stacks claiming each hex. A stack can claim a hex it does not stand on, which is why
        /// several checks below count only stacks whose LastMapPos equals the hex.
        /// </summary>
        static Dictionary<int, List<UnitStack>> occupiedHexes;

        /// <summary>
        /// One entry in a wait list: the waiting stack and the hex it was in when it began waiting.
        /// </summary>
        class WaitingStack
        {
            public UnitStack Stack;
            public SPos CurrentPos;

            public WaitingStack(UnitStack st, SPos pos)
            {
                Stack = st;
                CurrentPos = pos;
            }
        }

        /// <summary>
        /// Keyed by the hex being waited for; each list holds the stacks blocked from entering it.
        /// </summary>
        static Dictionary<int, List<WaitingStack>> waitingToEnter;

        //Hashset
        static Dictionary<int, int> battleHexes;

        //these are only for pathfinding verifications
        static SparseOccupationMap<UnitStack> movementTrackMap;
        /// <summary>
        /// Holds every hex each stack will occupy this turn plus the hexes next to that path;
        /// movementTrackMap holds only the path hexes.
        /// </summary>
        static SparseOccupationMap<UnitStack> adjacentMoveTrackMap;

        /// <summary>
        /// Must run before any claim or CanEnterHex call. It makes fresh claim, wait and battle
        /// tables and has every stack claim its start hex again. The two path maps are not rebuilt
        /// here; CreateMovePathMapForTurn does that.
        /// </summary>
        public static void Reset()
        {
            occupiedHexes = new Dictionary<int, List<UnitStack>>();
            waitingToEnter = new Dictionary<int, List<WaitingStack>>();
            battleHexes = new Dictionary<int, int>();

            UnitStack.AllStacksClaimStartHex();
        }

        /// <summary>
        /// After this, any method that touches these tables throws a NullReferenceException until
        /// Reset or CreateMovePathMapForTurn recreates the table it needs.
        /// </summary>
        public static void ReleaseData()
        {

            occupiedHexes = null;
            waitingToEnter = null;
            battleHexes = null;
            movementTrackMap = null;
            adjacentMoveTrackMap = null;
        }


        /// <summary>
        /// A stack already listed in the hex is reported and not added twice, so each stack appears
        /// at most once per hex list. A new list starts with room for four stacks.
        /// </summary>
        public static void ClaimHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);

            List<UnitStack> stacks;
            if (occupiedHexes.TryGetValue(hash, out stacks))
            {
                if (stacks.Contains(st))
                {
                    MyDebug.Error("Battle", "Adding duplicate army to occupied hex " + hex);
                    return;
                }
                stacks.Add(st);
            }
            else
            {
                List<UnitStack> newStacks = new List<UnitStack>(4);
                newStacks.Add(st);
                occupiedHexes.Add(hash, newStacks);
            }
        }

        /// <summary>
        /// The hex list is kept in the dictionary even when it becomes empty, which is why
        /// CanEnterHex checks Count &gt; 0 as well as the lookup.
        /// </summary>
        public static void ReleaseHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);
            List<UnitStack> stacks;
            if (occupiedHexes.TryGetValue(hash, out stacks))
            {
                if (!stacks.Contains(st))
                    MyDebug.Error("Battle", "Removing army from hex it is not in " + hex);

                stacks.Remove(st);
            }
            else
                MyDebug.Error("Battle", "Removing army from empty hex");
        }

        /// <summary>
        /// Tells whether the stack has an active claim on this exact hex, not whether it stands
        /// there.
        /// </summary>
        public static bool CheckStackClaimsHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);
            List<UnitStack> stacks;
            if (occupiedHexes.TryGetValue(hash, out stacks))
                return stacks.Contains(st);

            return false;
        }

        /// <summary>
        /// A stack already waiting for targetPos is not added again, so a later call from another
        /// hex keeps the first recorded CurrentPos.
        /// </summary>
        public static void WaitForHex(UnitStack st, SPos currentPos, SPos targetPos)
        {
            int hash = GetPositionHash(targetPos);
            List<WaitingStack> waitlist;
            if (waitingToEnter.TryGetValue(hash, out waitlist))
            {
                if (waitlist.Exists(x => x.Stack == st))
                {
                }
                else
                    waitlist.Add(new WaitingStack(st, currentPos));
            }
            else
            {
                List<WaitingStack> newStacks = new List<WaitingStack>(4);
                newStacks.Add(new WaitingStack(st, currentPos));
                waitingToEnter.Add(hash, newStacks);
            }
        }

        /// <summary>
        /// List.Remove with a null entry returns false, so a missing stack only triggers the assert
        /// and changes nothing.
        /// </summary>
        public static void ClearWaitingForHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);
            List<WaitingStack> waitlist;
            if (waitingToEnter.TryGetValue(hash, out waitlist))
            {
                WaitingStack stack = waitlist.Find(x => x.Stack == st);
                MyDebug.Assert(stack!=null,"Battle", "Removing army from hex it is not waiting for " + hex);
                waitlist.Remove(stack);
            }
            else
                MyDebug.Error("Battle", "Removing army from empty waiting list");
        }

        /// <summary>
        /// Values returned by CanEnterHex and NeedToFightAdjacentStacks; the caller decides how to
        /// move, hold or attack from them.
        /// </summary>
        public enum EnterHexTestResult
        {
            Enter, //enter the hex without issue
            MustPassThrough, //cannot exit hex, but you can pass through to the neighbouring one
            Wait, //wait in the hex
            Stop, //cannot go further, must move back or attack (units are rerouted when attacked, so i don't know if this will ever happen)
            EnteredBattleHex, //just laerted the game that a stack entererd a battle this turn
            Fight, //hold for turn, attack adjancet enemy
        }

        /// <summary>
        /// The checks run in a fixed order, and the first that decides returns at once. A hex is
        /// skipped if it is used as a retreat route, battle hexes come next, then the stacks
        /// claiming the target, then an empty target with its settlement and adjacent enemies.
        /// Within the occupied case the stacks are examined in list order, so the first stack that
        /// triggers a return decides the result.
        /// </summary>
        public static EnterHexTestResult CanEnterHex(UnitStack movingStack, SPos currentPos, SPos targetPos)
        {
            if (IsRetreatPosition(targetPos))
                return EnterHexTestResult.Wait;

            int targetHash = GetPositionHash(targetPos);
            // A hex marked as a battle hex with no battle found is only reported, and the test
            // falls through to the normal occupancy checks.
            if (battleHexes.ContainsKey(targetHash))
            {
                BattleInstance battle = BattleManager.GetBattleContainingHex(targetPos);
                if (battle != null)
                {
                    if (battle.CanJoinBattle(movingStack))
                        return EnterHexTestResult.EnteredBattleHex;
                    else
                        return EnterHexTestResult.Wait;
                }
                else
                {
                    MyDebug.Error("Battles", "Hex marked as battle hex, but no battle contains it " + targetPos);
                }
            }

            List<UnitStack> stacksInTarget;
            if (occupiedHexes.TryGetValue(targetHash, out stacksInTarget) && stacksInTarget.Count>0)
            {
                bool hexIsOpenSettlement = false;

                // A stack that already claims the target counts as inside it.
                if (stacksInTarget.Contains(movingStack))
                    return EnterHexTestResult.Enter;

                // maxStackSize sums the friendly units claiming the target.
                // totalFriendlyMovingIntoDest sums those that end their turn there.
                // maxStackSizeOverlap is the smallest unit limit among the mover and those
                // friendly stacks.
                int maxStackSize=0;
                int totalFriendlyMovingIntoDest=0;
                int maxStackSizeOverlap = movingStack.GetMaxUnitsAllowed();
                foreach (UnitStack targetStack in stacksInTarget)
                {
                    // Any target stack that cannot be attacked blocks entry outright.
                    if (!targetStack.CanBeAttacked())
                    {
                        return EnterHexTestResult.Wait;
                    }

                    // Any stack already in a running battle decides the result: join it if
                    // allowed, otherwise wait.
                    if (targetStack.UnderBattleController && !targetStack.CurrentBattle.Over)
                    {
                        if (targetStack.CurrentBattle.CanJoinBattle(movingStack))
                            return EnterHexTestResult.Fight;
                        else
                            return EnterHexTestResult.Wait;
                    }

                    if (targetStack.Player == movingStack.Player)
                    {
                        maxStackSize += targetStack.NumUnits;
                        if (targetStack.FinalHexThisTurn() == targetPos)
                        {
                            totalFriendlyMovingIntoDest += targetStack.NumUnits;
                        }

                        int maxHere = targetStack.GetMaxUnitsAllowed();
                        if (maxHere < maxStackSizeOverlap)
                            maxStackSizeOverlap = maxHere;

                        continue;
                    }
    
                    // Outside a settlement, an enemy stack with no units is ignored and does not
                    // block the move.
                    if(targetStack.NumUnits==0)
                    {
                        Settlement targetSett = Settlement.Map.Get(targetStack.LastMapPos);
                        //slaves & defenceless stack
                        if (targetSett == null)
                            continue;
                    }


                    // From here every check must pass before an attack is allowed. Each failing
                    // check makes the stack wait, except for a settlement the stack cannot attack,
                    // which makes it stop.
                    if (DipHelper.CanFight(movingStack, targetStack.Player, targetPos))
                    {
                        if (!movingStack.CanInitiateCombat())
                        {
                            return EnterHexTestResult.Wait;
                        }

                        if (!movingStack.AnyHaveOffensiveBattlePlans() && movingStack.TargetStack == null ) //we need to use the ungrouped stack as aggro check
                            return EnterHexTestResult.Wait;

                        if (IsRetreatPosition(targetStack.LastMapPos))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        if (HexOverstacked(targetPos) || HexOverstacked(currentPos))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        if (!CanAttackAllStacksInHex(movingStack, stacksInTarget))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        if (!AllStacksInHexCouldJoinABattle(currentPos))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        Settlement targeset = Settlement.Map.Get(targetPos);
                        if (targeset != null)
                        {
                            if (!CanInitiateAttackOnSettlement(movingStack, targeset))
                            {
                                return EnterHexTestResult.Stop;
                            }

                            //this is how we do raids against flesh and brick settlements
                            if (targetStack.NumUnits == 0 && targeset.WallLevel==0)
                            {
                                continue;
                            }
                        }

                        //if enemy is attackable, AI will always bash heads
                        return EnterHexTestResult.Fight;
                    }
                    else
                    {
                        //non-aggressive open settlement as the target,
                        if (ControlMap.OwnerIndex(targetPos) == targetStack.Player.Index)
                        {
                            return EnterHexTestResult.Wait;
                        }
                        else
                        {
                            if (IsRetreatPosition(targetStack.LastMapPos))
                            {
                                return EnterHexTestResult.Wait;
                            }

                            if (HexOverstacked(targetPos) || HexOverstacked(currentPos))
                            {
                                return EnterHexTestResult.Wait;
                            }

                            if (targetStack.IsNaval && !movingStack.IsNaval)
                                return EnterHexTestResult.Wait;

                            if (Settlement.Map.Get(targetPos) != null)
                                return EnterHexTestResult.Stop;

                            hexIsOpenSettlement = true;
                        }
                    }
                }

                // Reached only when a non-hostile foreign stack stands on uncontrolled ground.
                // Friendly stacks also present make the mover wait. If the mover ends its turn
                // here and starts from currentPos, it first tries to swap places with the foreign
                // stacks. If a stack that has finished moving blocks the hex, it stops; otherwise
                // it waits. A mover that will go further only passes through.
                if (hexIsOpenSettlement)
                {
                    //if a neutral settlement we can still enter unless it contains our own stacks
                    if (maxStackSize > 0)
                        return EnterHexTestResult.Wait;
                    
                    if (movingStack.FinalHexThisTurn() == targetPos && movingStack.LastMapPos==currentPos)
                    {
                        if (CanExchangePositionWithOtherPlayerStack(movingStack, currentPos, targetPos))
                        {
                            BeginExchangePositionWithOtherPlayerStack(movingStack, currentPos, targetPos);
                            return EnterHexTestResult.Enter;
                        }

                        if (AnyNonMovingStacksInHex(targetPos))
                            return EnterHexTestResult.Stop;

                        return EnterHexTestResult.Wait;
                    }

                    return EnterHexTestResult.MustPassThrough;
                }


                // Example: smallest limit 8 and 5 friendly units. A 3-unit mover gives 8, which
                // fits, so it enters. A 4-unit mover gives 9 and goes on to the next checks.
                if (maxStackSize + movingStack.NumUnits <= maxStackSizeOverlap)
                    return EnterHexTestResult.Enter;

                //once we step into the hex, we want to leave it
                if (totalFriendlyMovingIntoDest + movingStack.NumUnits > maxStackSizeOverlap)
                    return EnterHexTestResult.MustPassThrough;


                if (TestAllowMoveToAvoidDeadlock(movingStack, currentPos, targetPos))
                    return EnterHexTestResult.Enter;

                return EnterHexTestResult.Wait;
            }
            else
            {
                //no units in the next hex, but something might be there ...
                if (Settlement.Map[targetPos])
                {
                    Settlement set = Settlement.Map.Get(targetPos);
                    if(set.Owner==movingStack.Player)
                        return EnterHexTestResult.Enter;
                }

                //look for adjacent hexes but ony considering combat stacks in adjacent hexes -> general attacking cannot make raids now

                EnterHexTestResult battle = NeedToFightAdjacentStacks(movingStack, targetPos);
                // An attack on an adjacent enemy also needs every stack in the mover's current hex
                // to be able to join a battle, and that hex must not be overstacked.
                if (battle == EnterHexTestResult.Fight)
                {
                    if (!movingStack.CanInitiateCombat())
                    {
                        return EnterHexTestResult.Wait;
                    }

                    if (!AllStacksInHexCouldJoinABattle(currentPos))
                    {
                        return EnterHexTestResult.Wait;
                    }

                    if (HexOverstacked(currentPos))
                    {
                        return EnterHexTestResult.Wait;
                    }
                }
                else if (battle == EnterHexTestResult.Enter)
                {
                    // Moving into an empty foreign settlement means stopping if its owner cannot
                    // be fought, or if another player has already captured it.
                    if (Settlement.Map[targetPos])
                    {
                        Settlement targetSettlement = Settlement.Map.Get(targetPos);
                        if (!DipHelper.CanFight(movingStack.Player, targetSettlement.Owner, targetPos))
                        {
                            return EnterHexTestResult.Stop;
                        }
                        else
                        {
                            if (targetSettlement.CapturedBy!=null && targetSettlement.CapturedBy!=movingStack.Player)
                            {
                                return EnterHexTestResult.Stop;
                            }
                        }
                    }
                    
                }
                return battle;
            }
        }

        /// <summary>
        /// Counts only units standing on the hex, capped by the smallest GetMaxUnitsAllowed among
        /// the claimants, with 8 as the ceiling. Example: stacks of 5 and 4 units standing there
        /// with limits of 8: 9 &gt; 8, so it returns true. Claims by more than one player also
        /// count as overstacked, whatever the unit count.
        /// </summary>
        public static bool HexOverstacked(SPos pos)
        {
            int hash = GetPositionHash(pos);
            List<UnitStack> stacks;
            if (!occupiedHexes.TryGetValue(hash, out stacks))
                return false;

            int unitsInHex = 0;
            int maxPerHex = 8;
            foreach (UnitStack st in stacks)
            {
                if (st.LastMapPos == pos)
                {
                    unitsInHex += st.NumUnits;
                }
                int max = st.GetMaxUnitsAllowed();
                if (max < maxPerHex)
                    maxPerHex = max;
            }

            if (unitsInHex > maxPerHex)
                return true;

            if (stacks.Count > 1)
            {
                Player firstPlayer = stacks[0].Player;
                if (stacks.Exists(x => x.Player != firstPlayer))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// An unclaimed hex passes. If the hex is visible to a human, every stack in it must have
        /// ForceUseElements set.
        /// </summary>
        private static bool AllStacksInHexCouldJoinABattle(SPos pos)
        {
            bool hexIsFullBattle = HexForcesFullBattle(pos);

            int hash = GetPositionHash(pos);
            List<UnitStack> stacks;
            if (occupiedHexes.TryGetValue(hash, out stacks))
            {
                foreach(UnitStack st in stacks)
                {
                    if (!st.CanBeAttacked())
                        return false;

                    if (!st.ForceUseElements && hexIsFullBattle)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each target stack is checked against its own standing hex for human visibility, not
        /// against the hex being entered.
        /// </summary>
        private static bool CanAttackAllStacksInHex(UnitStack movingStack, List<UnitStack> targetStacks)
        {
            foreach(UnitStack st in targetStacks)
            {
                if (!st.CanBeAttacked())
                    return false;

                if (st.UnderBattleController && !st.CurrentBattle.CanJoinBattle(movingStack))
                    return false;

                if(!st.ForceUseElements)
                {
                    if (HexForcesFullBattle(st.LastMapPos))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True if any claimant is fleeing, or is in a battle while claiming a hex other than the
        /// one it stands on. CanEnterHex treats such hexes as routes to keep free.
        /// </summary>
        public static bool IsRetreatPosition(SPos pos)
        {
            List<UnitStack> stacks;
            int hash = GetPositionHash(pos);
            if (occupiedHexes.TryGetValue(hash, out stacks))
            {
                foreach(UnitStack st in stacks)
                {
                    if (st.Order == UnitStack.StackOrder.Flee)
                        return true;

                    if (st.UnderBattleController && pos!=st.LastMapPos)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True whenever the hex has an entry in the claim table, which is never removed by
        /// ReleaseHex.
        /// </summary>
        public static bool IsClaimedByAny(SPos pos)
        {
            List<UnitStack> stacks;
            int hash = GetPositionHash(pos);
            if (occupiedHexes.TryGetValue(hash, out stacks))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs every wait entry with the hex it waits on; PosFromHash turns the dictionary key
        /// back into a position.
        /// </summary>
        public static void PrintWaitingDebug()
        {
            foreach(KeyValuePair<int,List<WaitingStack> >kvp in waitingToEnter)
            {
                int hash = kvp.Key;
                SPos p = PosFromHash(hash);
                List<WaitingStack> ws = kvp.Value;
                foreach(WaitingStack stk in ws)
                {
                    MyDebug.Info("Waiting", "Stack at " + stk.CurrentPos + " waits on " + p);
                }
            }
        }

        /// <summary>
        /// Returns the live claim list, so changes a caller makes to it change the stored claims.
        /// Returns null if the hex has never been claimed.
        /// </summary>
        public static List<UnitStack> StacksInHex(SPos hex)
        {
            int hash = GetPositionHash(hex);
            List<UnitStack> stacks;
            if (occupiedHexes.TryGetValue(hash, out stacks))
                return stacks;

            return null;
        }

        /// <summary>
        /// Builds a new list from the hex and its neighbours. A stack claiming more than one of
        /// these hexes appears once per claim. Returns null when none of them are claimed.
        /// </summary>
        public static List<UnitStack> StacksInOrAdjacent(SPos hex)
        {
            List<UnitStack> res = null;
            int hash = GetPositionHash(hex);
            List<UnitStack> stacks;
            if (occupiedHexes.TryGetValue(hash, out stacks))
                res = new List<UnitStack>(stacks);

            foreach(SPos neigh in hex.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                hash = GetPositionHash(neigh);
                if(occupiedHexes.TryGetValue(hash, out stacks))
                {
                    if (res == null)
                        res = new List<UnitStack>(stacks);
                    else
                        res.AddRange(stacks);
                }
            }

            return res;
        }

        /// <summary>
        /// True if a claimant has no hexes left to move this turn.
        /// </summary>
        public static bool AnyNonMovingStacksInHex(SPos pos)
        {
            List<UnitStack> stacks = StacksInHex(pos);
            if (stacks == null)
                return false;

            return stacks.Exists(x => !x.HasMoreHexesToMove());
        }

        /// <summary>
        /// battleHexes is used as a set: the key is stored as its own value, and repeated marks or
        /// frees do nothing.
        /// </summary>
        public static void MarkBattleHex(SPos hex)
        {
            int hash = GetPositionHash(hex);
            if (battleHexes.ContainsKey(hash))
                return;

            battleHexes.Add(hash, hash);
        }

        public static void FreeBattleHex(SPos hex)
        {
            int hash = GetPositionHash(hex);
            if (!battleHexes.ContainsKey(hash))
                return;

            battleHexes.Remove(hash);
        }

        public static bool IsBattleHex(SPos p)
        {
            int hash = GetPositionHash(p);
            return battleHexes.ContainsKey(hash);
        }

        /// <summary>
        /// Must run each turn before HexMayBeAdjacentToEnemy or the GetAllMovingThrough queries,
        /// which read these maps. Each stack is recorded on every hex of this turn's path in both
        /// maps, and on the hexes next to that path only in the adjacent map.
        /// </summary>
        public static void CreateMovePathMapForTurn()
        {
            movementTrackMap = new SparseOccupationMap<UnitStack>();
            adjacentMoveTrackMap = new SparseOccupationMap<UnitStack>();
            movementTrackMap.InitForNewMap();
            adjacentMoveTrackMap.InitForNewMap();
            

            foreach (UnitStack st in UnitStack.Stacks)
            {
                List<SPos> path = StackHelper.GetHexesStackWillOccupyThisTurn(st);
                List<SPos> adj = SPos.GetAdjacentHexes(path, SMap.CurWidth, SMap.CurHeight);
                foreach(SPos h in path)
                {
                    movementTrackMap.AddItem(st, h);
                    adjacentMoveTrackMap.AddItem(st, h);
                }
                foreach(SPos h in adj)
                {
                    adjacentMoveTrackMap.AddItem(st, h);
                }
            }
        }

        /// <summary>
        /// True if a stack of another player that this player can fight passes through or next to
        /// the hex this turn.
        /// </summary>
        public static bool HexMayBeAdjacentToEnemy(SPos h, Player player)
        {
            if (!adjacentMoveTrackMap[h])
                return false;

            foreach(UnitStack st in adjacentMoveTrackMap.GetAll(h))
            {
                if (st.Player == player)
                    continue;

                if (DipHelper.CanFight(player,st.Player))
                {
                    return true;
                }
            }

            return false;
        }


        public static IEnumerable<UnitStack> GetAllMovingThrough(SPos h)
        {
            foreach (UnitStack st in movementTrackMap.GetAll(h))
            {
                yield return st;
            }
        }

        public static IEnumerable<UnitStack> GetAllMovingThroughOrAdjacent(SPos h)
        {
            foreach (UnitStack st in adjacentMoveTrackMap.GetAll(h))
            {
                yield return st;
            }
        }

        public static bool EnemyWillMoveThroughHex(Player player, SPos h)
        {
            foreach (UnitStack st in movementTrackMap.GetAll(h))
            {
                if (DipHelper.CanFight(st.Player, player))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Battles on hexes a human can see must use full battle resolution; stacks without
        /// ForceUseElements are kept out of them.
        /// </summary>
        public static bool HexForcesFullBattle(SPos p)
        {
            return VisibilityHelper.IsVisibleToAnyHuman(p);
        }

        public static bool HexOrAdjacentForcesFullBattle(SPos p)
        {
            if (HexForcesFullBattle(p))
                return true;

            foreach (SPos adj in p.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (HexForcesFullBattle(adj))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// All tables are keyed by this int instead of SPos. PosFromHash relies on SPos.FromHash to
        /// map a key back, and only the debug printout uses it.
        /// </summary>
        private static int GetPositionHash(SPos sPos)
        {
            return sPos.GetHashCode();
        }

        private static SPos PosFromHash(int h)
        {
            return SPos.FromHash(h);
        }

        /// <summary>
        /// Called only when neither a direct fit nor pass-through applies, to keep stacks that wait
        /// on each other's hexes from blocking forever. Room that other stacks will free in the
        /// target is added to the per-hex limit before comparing with the mover. Example with a
        /// limit of 8: 2 other units in currentPos give available 6. Stacks of 4 and 3 from
        /// targetPos wait on currentPos: 4 fits and 3 no longer does, so capacity is 4. With 7
        /// units in the target, a 5-unit mover passes because 5 &lt;= 8 + 4 - 7.
        /// </summary>
        private static bool TestAllowMoveToAvoidDeadlock(UnitStack st, SPos currentPos,SPos targetPos)
        {
            //we know there is no exchange possibility here, we test if we can simulateneous cross pass through, otherwise we deadlock
            int hash = GetPositionHash(currentPos);
            List<WaitingStack> waitList;

            // Nobody waits to enter the mover's hex, so no swap can free room.
            if (!waitingToEnter.TryGetValue(hash, out waitList))
                return false;

            //this is the space we have available in the current hex
            int unitsInCurrentHexNotWaitingOnTarget = GetUnitsInHexNotWaitingOnTarget(currentPos, targetPos);
            // Units waiting on the target are left out, because they are expected to leave
            // currentPos.
            int availableInCurrentHex = UnitStack.maxUnitsPerHex - unitsInCurrentHexNotWaitingOnTarget;

            //these are the units already in the target hex
            int unitsInTarget = GetTotalUnitsInHex(targetPos);

            //simultaneous cross passage might let us go through if the sizes are compatible - either both want to go to or leave the hex or just one of them
            //one with smaller or equal size than available will be allowed to pass to keep things removing along
            int totalCapacity = 0;
            List<SPos> otherSourcesList = new List<SPos>(waitList.Count);
            // The same source hex is counted once, however many of its stacks wait here.
            foreach(WaitingStack w in waitList)
            {
                // Stacks in targetPos that want to come here swap with us only if they fit the
                // free room still left. Each fitting stack adds its size to the room we gain in targetPos.
                if (w.CurrentPos == targetPos)
                {
                    if (w.Stack.NumUnits <= availableInCurrentHex - totalCapacity)
                        totalCapacity += w.Stack.NumUnits;
                }
                else if(!otherSourcesList.Contains(w.CurrentPos))
                {
                    otherSourcesList.Add(w.CurrentPos);
                }
            }

            try
            {
                // Other hexes whose stacks wait on currentPos can take stacks leaving the target;
                // whatever fits there also frees room in the target.
                foreach (SPos otherSrc in otherSourcesList)
                {
                    int srcCurrentFree = UnitStack.maxUnitsPerHex - GetUnitsInHexNotWaitingOnTarget(otherSrc, currentPos);

                    int numNotCaring = FindNumUnitsFreedFromTarget(otherSrc, targetPos, srcCurrentFree);

                    totalCapacity += numNotCaring;
                }
            }
            catch (Exception ex)
            {
                MyDebug.Error("Units", "Exception thrown in move deadlock resolution " + ex);
                totalCapacity = 0;
            }

            if (st.NumUnits <= UnitStack.maxUnitsPerHex + totalCapacity - unitsInTarget)
                return true;

            return false;
        }

        /// <summary>
        /// Adds up, in list order, the stacks waiting to move from target into source that still
        /// fit under maxAllowedIntoDest. A stack that does not fit is skipped, but later smaller
        /// ones can still count.
        /// </summary>
        private static int FindNumUnitsFreedFromTarget(SPos source,SPos target, int maxAllowedIntoDest)
        {
            int hash = GetPositionHash(source);
            List<WaitingStack> waitList;
            if (!waitingToEnter.TryGetValue(hash, out waitList))
                return 0;

            
            int freed = 0;
            foreach(WaitingStack w in waitList)
            {
                if (w.CurrentPos == target)
                {
                    if(w.Stack.NumUnits <= maxAllowedIntoDest - freed)
                        freed += w.Stack.NumUnits;
                }
            }
            return freed;
        }

        /// <summary>
        /// Sums the units claiming p, leaving out any stack that is also waiting to enter
        /// waitTarget. Returns 0 for an unclaimed hex.
        /// </summary>
        private static int GetUnitsInHexNotWaitingOnTarget(SPos p, SPos waitTarget)
        {
            int hash = GetPositionHash(waitTarget);
            List<WaitingStack> waitList;
            if (!waitingToEnter.TryGetValue(hash, out waitList))
                waitList = null;

            int hashp = GetPositionHash(p);
            List<UnitStack> stacks;
            if (!occupiedHexes.TryGetValue(hashp, out stacks))
                return 0;

            int totalSzHere = 0;
            foreach (UnitStack st in stacks)
            {
                if (waitList!=null && waitList.Exists(x => x.Stack == st))
                    continue;

                totalSzHere += st.NumUnits;
            }
            return totalSzHere;
        }

        private static int GetTotalUnitsInHex(SPos p)
        {
            int hash = GetPositionHash(p);
            List<UnitStack> stacks;
            if (!occupiedHexes.TryGetValue(hash, out stacks))
                return 0;

            int totalSzHere = 0;
            foreach (UnitStack st in stacks)
            {
                totalSzHere += st.NumUnits;
            }
            return totalSzHere;
        }


        /// <summary>
        /// A swap needs every claimant of each hex to have the other hex as its next step. Each
        /// side is then tested with CanEnterHex while the other side's claims are briefly released,
        /// and those claims are put back afterwards. That release has to happen so the opposite
        /// stacks do not block the test. Each side must get Enter.
        /// </summary>
        private static bool CanExchangePositionWithOtherPlayerStack(UnitStack st, SPos fromPos, SPos targetPos)
        {
            List<UnitStack> stacksHere = StacksInHex(fromPos);
            if (stacksHere != null)
            {
                foreach (UnitStack other in stacksHere)
                {
                    if (!other.HasMoreHexesToMove() || other.NextHexInTurnPath() != targetPos)
                        return false;
                }
            }

            List<UnitStack> stacksThere = StacksInHex(targetPos);
            if (stacksThere != null)
            {
                foreach (UnitStack other in stacksThere)
                {
                    if (!other.HasMoreHexesToMove() || other.NextHexInTurnPath() != fromPos)
                        return false;
                }
            }


            bool allCanEnter = true;

            List<UnitStack> stacksOriginal = new List<UnitStack>(stacksHere);
            foreach (UnitStack s in stacksOriginal)
                ReleaseHex(s, fromPos);

            foreach (UnitStack other in stacksThere)
            {
                EnterHexTestResult can = CanEnterHex(other, targetPos, fromPos);
                if (can != EnterHexTestResult.Enter)
                    allCanEnter = false;
            }

            foreach (UnitStack s in stacksOriginal)
                ClaimHex(s, fromPos);

            if (!allCanEnter) //keep fromPos as source is targetPos remains at dest pos
                return false;

            List<UnitStack> stacksTarget = new List<UnitStack>(stacksThere);
            foreach (UnitStack s in stacksTarget)
                ReleaseHex(s, targetPos);

            foreach (UnitStack other in stacksHere)
            {
                EnterHexTestResult can = CanEnterHex(other, fromPos, targetPos);
                if (can != EnterHexTestResult.Enter)
                    allCanEnter = false;
            }
            foreach (UnitStack s in stacksTarget)
                ClaimHex(s, targetPos);

            if (!allCanEnter)
                return false;

            return true;
        }

        /// <summary>
        /// Starts the move for every other stack in both hexes; the mover itself moves once
        /// CanEnterHex returns Enter. Stacks claiming both hexes are started only once, toward
        /// targetPos.
        /// </summary>
        private static void BeginExchangePositionWithOtherPlayerStack(UnitStack st, SPos fromPos, SPos targetPos)
        {
            List<UnitStack> stacksHere = StacksInHex(fromPos);
            List<UnitStack> stacksThere = StacksInHex(targetPos);

            if (stacksHere != null)
            {
                foreach (UnitStack other in stacksHere)
                {
                    if (other == st)
                        continue;

                    other.StartMovingIntoHex(targetPos);
                }
            }

            if (stacksThere != null)
            {
                foreach (UnitStack other in stacksThere)
                {
                    if (stacksHere.Contains(other))
                        continue;
                    other.StartMovingIntoHex(fromPos);
                }
            }
        }


        /// <summary>
        /// Looks at enemies next to an empty target hex, skipping the hex the mover comes from. The
        /// result is Enter when no attack applies, Fight when one applies and can succeed, and Wait
        /// otherwise. An unattackable settlement on the target returns Stop first.
        /// </summary>
        private static EnterHexTestResult NeedToFightAdjacentStacks(UnitStack movingStack, SPos targetPos)
        {
            bool attackStacks = false;
            bool attackCanSucceed = true;

            // When a human plays the mover or can see the area, only stacks with ForceUseElements
            // are counted as adjacent enemies.
            bool isBattleDifficult = movingStack.Player.IsHuman || HexOrAdjacentForcesFullBattle(targetPos);

            if (Settlement.Map[targetPos])
            {
                Settlement set = Settlement.Map.Get(targetPos);
                if (!CanInitiateAttackOnSettlement(movingStack, set))
                {
                    return  EnterHexTestResult.Stop;
                }
            }

            // A stack without offensive battle plans and with no target stack may only attack
            // enemies that stay inside a settlement.
            bool main = !movingStack.AnyHaveOffensiveBattlePlans();
                
            //look for adjacent hexes
            foreach (SPos neigh in targetPos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (neigh == movingStack.LastMapPos)
                    continue;

                int hash = GetPositionHash(neigh);
                List<UnitStack> stacks;
                if (occupiedHexes.TryGetValue(hash, out stacks))
                {
                    // maxAllowed stays 0 until a stack standing on neigh sets it, so a neighbour
                    // with nobody standing on it never counts as overstacked.
                    int maxCurrentUnits = 0;
                    int maxAllowed = 0;
                    foreach (UnitStack st in stacks)
                    {
                        if (st.LastMapPos == neigh)
                        {
                            maxCurrentUnits += st.NumUnits;
                            int max = st.GetMaxUnitsAllowed();
                            if (maxAllowed == 0)
                                maxAllowed = st.GetMaxUnitsAllowed();
                            else if (max < maxAllowed)
                                maxAllowed = max;
                        }

                        // Enemy stacks with no units are ignored unless they are garrisoned in a
                        // walled settlement.
                        if (st.NumUnits == 0)
                        {
                            Settlement set = Settlement.Map.Get(neigh);
                            //we still want to attack empty defenceless enemy settlements
                            if (set == null || !st.InGarrison || set.WallLevel==0)
                                continue;
                        }

                        if (!st.ForceUseElements)
                        {
                            if (isBattleDifficult)
                                continue;
                        }


                        if (st.IsConcealedInAmbush())
                            continue;

                        if (DipHelper.CanFight(movingStack, st.Player, neigh))
                        {

                            if (!st.CanBeAttacked()) //fisrt so we dont give up chance to attack
                            {
                                attackCanSucceed = false;
                            }
                            else if (IsRetreatPosition(neigh))
                            {
                                attackCanSucceed = false;
                            }
                            else if(st.UnderBattleController && !st.CurrentBattle.CanJoinBattle(movingStack))
                            {
                                attackCanSucceed = false;
                            }
                            else if (main && movingStack.TargetStack == null)//we need to check only the group lead
                            {
                                if (!Settlement.Map[st.LastMapPos] || st.HasMoreHexesToMove()) //only allow us to attack empty stacks
                                    attackCanSucceed = false;
                            }

                            // For the first attackable enemy, attackStacks is set for a stationary
                            // settlement stack only when the target is also a settlement. It is
                            // always set for a stack already in battle. For other enemies it is
                            // set unless they are moving away from the target. After a failed
                            // check, or once attackStacks is set, each further fightable enemy
                            // keeps attackStacks true.
                            if (attackCanSucceed && !attackStacks)
                            {
                                if (Settlement.Map[st.LastMapPos] && !st.HasMoreHexesToMove())
                                {
                                    //to not warp into attacks against settlements
                                    if (Settlement.Map[targetPos])
                                    {
                                        attackStacks = true;

                                        Settlement setstack = Settlement.Map.Get(st.LastMapPos);
                                        if (!SettlementHelper.CanAttackSettlement(setstack, movingStack, false) && !CanInitiateAttackOnSettlement(movingStack, setstack))
                                        {
                                            attackCanSucceed = false;
                                        }
                                    }
                                    //we can always attack empty stacks
                                }
                                else if (st.UnderBattleController) //always warp into battle
                                {
                                    attackStacks = true;
                                }
                                else
                                    attackStacks = !st.IsMovingAwayFrom(targetPos);
                            }
                            else
                            {
                                attackStacks = true;
                            }

                        }

                    }

                    // An overcrowded neighbour blocks the attack, though attackStacks can still be
                    // set, which gives Wait.
                    if (maxCurrentUnits > maxAllowed)
                        attackCanSucceed = false;
                }
            }


            if (!attackStacks)
            {
                return EnterHexTestResult.Enter;
            }
            else if (attackCanSucceed)
            {
                return EnterHexTestResult.Fight;
            }

            return EnterHexTestResult.Wait;
        }

        /// <summary>
        /// True if the stack can attack the settlement itself, or if any stack from the standard
        /// assault group for that settlement can.
        /// </summary>
        private static bool CanInitiateAttackOnSettlement(UnitStack st, Settlement set)
        {
            //to not warp into attacks against settlements
            //but first we must be able to attack it
            if (SettlementHelper.CanAttackSettlement(set, st, false))
                return true;

            //but if we can join the battle
            List<SPos> battleHexes = BattleManager.GetHexesToIncludedInSettlementAssault(set, false);
            List<UnitStack> stacksStandardAssault = BattleManager.GetStacksToIncludeInSettlementBattle(battleHexes, set, st.Player, false);
            foreach (UnitStack sttmp in stacksStandardAssault)
            {
                if (SettlementHelper.CanAttackSettlement(set, sttmp, false))
                {
                    return true;
                }
            }

            return false;
        }
    }

}
