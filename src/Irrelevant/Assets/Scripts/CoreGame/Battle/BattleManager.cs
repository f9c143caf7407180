using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.BattleHUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// Starts the battles of the execution phase when a stack moves onto enemies, runs them each
    /// logic frame and winds them up once they are over.
    /// </summary>
    public static class BattleManager
    {
        public static readonly List<BattleInstance> CurrentBattles = new List<BattleInstance>();

        /// <summary>True when an order path of this turn leads a local human's stack into enemies, or enemies into it.</summary>
        public static bool PlayerBattleExpected { get; private set; }

        /// <summary>
        /// Clears last turn's battles, decides which stacks need their soldiers as elements (those
        /// of humans and those whose path comes in sight of a human: their battles are fought in
        /// full) and whether the local player can expect a battle.
        /// </summary>
        public static void PrepareForOrderExecution()
        {
            CurrentBattles.Clear();
            PlayerBattleExpected = false;
            // What humans can see along this turn's paths decides which battles are fought in full.
            VisibilityHelper.PrepVisibilityMapForBattlePrediction();
            foreach (UnitStack st in UnitStack.Stacks)
            {
                bool full = st.Player.IsHuman || HexAccessManager.HexOrAdjacentForcesFullBattle(st.LastMapPos);
                if (st.TurnPath != null)
                {
                    foreach (SPos p in st.TurnPath)
                    {
                        full |= HexAccessManager.HexOrAdjacentForcesFullBattle(p);
                        // Hex occupancy is rebuilt only after this (GameController.PrepareForOrderExecution).
                        foreach (UnitStack other in UnitStack.Stacks.FindAll(x => x.LastMapPos == p))
                        {
                            if ((st.Player.IsLocalHuman || other.Player.IsLocalHuman) && DipHelper.CanFight(st, other.Player, p))
                                PlayerBattleExpected = true;
                        }
                    }
                }
                st.ForceUseElements = full;
            }
        }

        public static BattleInstance GetBattleContainingHex(SPos p)
        {
            foreach (BattleInstance bi in CurrentBattles)
            {
                if (!bi.Finalized && bi.Includes(p))
                    return bi;
            }
            return null;
        }

        /// <summary>
        /// The stack steps from one hex into another that holds a battle or enemies. It joins the
        /// battle there, or starts one against the stacks it can fight: a full battle when every
        /// stack has its elements, else a quick battle. False when it has to wait.
        /// </summary>
        public static bool StackEntersBattle(UnitStack st, SPos from, SPos to)
        {
            BattleInstance bi = GetBattleContainingHex(to);
            if (bi != null)
            {
                if (!bi.CanJoinBattle(st))
                    return false;
                bi.IncludeHex(from);
                bi.AddStack(st);
                return true;
            }

            List<UnitStack> there = HexAccessManager.StacksInHex(to);
            List<UnitStack> enemies = there == null ? new List<UnitStack>() : there.FindAll(x => x != st && DipHelper.CanFight(st, x.Player, to));
            // CanEnterHex also answers Fight for enemies standing next to the hex entered: those are fought.
            if (enemies.Count == 0)
            {
                foreach (SPos n in to.Neighbours(SMap.CurWidth, SMap.CurHeight))
                {
                    List<UnitStack> near = n == from ? null : HexAccessManager.StacksInHex(n);
                    if (near != null)
                        enemies.AddRange(near.FindAll(x => x.LastMapPos == n && !x.IsConcealedInAmbush() && DipHelper.CanFight(st, x.Player, n)));
                }
            }
            if (enemies.Count == 0)
                return false;
            bool quick = !st.ForceUseElements || enemies.Exists(x => !x.ForceUseElements);
            // Quick battles are fought by AI players alone.
            if (!st.CanBeAttacked() || (quick && st.Player.IsHuman))
                return false;
            bi = new BattleInstance(to, false, quick);
            bi.Indicator = new BattleIndicator(bi);
            foreach (UnitStack defender in enemies)
            {
                if (bi.CanJoinBattle(defender))
                {
                    bi.IncludeHex(defender.LastMapPos);
                    bi.AddStack(defender);
                }
            }
            if (bi.Stacks.Count == 0)
            {
                HexAccessManager.FreeBattleHex(to);
                return false;
            }
            bi.IncludeHex(from);
            bi.AddStack(st);
            bi.CheckAndIncludeSettlement();
            // Named after the nearest settlement the attacker knows, else the ground it is fought on.
            Settlement nearest = SettlementHelper.GetNearestKnownSettlement(st.Player, to);
            bi.Name = nearest != null ? nearest.Name : SMap.Current.GetTerrain(to).ScreenName;
            bi.CreateBattleReport();
            CurrentBattles.Add(bi);
            return true;
        }

        /// <summary>Runs each battle a frame; one that is over is wound up, its hexes freed and its report sent to those who fought.</summary>
        public static void Update(float time)
        {
            for (int i = 0; i < CurrentBattles.Count; i++)
            {
                BattleInstance bi = CurrentBattles[i];
                if (bi.Finalized)
                    continue;
                bi.Update(time);
                if (bi.Over)
                {
                    bi.PostBattle();
                    foreach (SPos p in bi.Hexes)
                        HexAccessManager.FreeBattleHex(p);
                    // Every player who fought gets the report in the news.
                    if (bi.BattleReport != null)
                    {
                        foreach (Player p in bi.Players)
                            p.AddMessage(new BattleReportMessage(bi.BattleReport));
                    }
                }
            }
        }

        /// <summary>The settlement's own hexes and the ring of hexes around them.</summary>
        public static List<SPos> GetHexesToIncludedInSettlementAssault(Settlement set, bool predict)
        {
            List<SPos> hexes = new List<SPos>(set.GetCoveredHexes());
            if (!hexes.Contains(set.Square))
                hexes.Add(set.Square);
            int count = hexes.Count;
            for (int i = 0; i < count; i++)
            {
                foreach (SPos n in hexes[i].Neighbours(SMap.CurWidth, SMap.CurHeight))
                {
                    if (!hexes.Contains(n))
                        hexes.Add(n);
                }
            }
            return hexes;
        }

        /// <summary>
        /// The stacks standing in (or, when predicting, moving through) the given hexes that join
        /// an assault by the attacking player: its own and its allies', and the settlement owner's
        /// side that it can fight.
        /// </summary>
        public static List<UnitStack> GetStacksToIncludeInSettlementBattle(List<SPos> hexes, Settlement set, Player attacker, bool predict)
        {
            List<UnitStack> result = new List<UnitStack>();
            foreach (SPos p in hexes)
            {
                IEnumerable<UnitStack> stacks = predict ? HexAccessManager.GetAllMovingThrough(p) : HexAccessManager.StacksInHex(p);
                if (stacks == null)
                    continue;
                foreach (UnitStack st in stacks)
                {
                    if (result.Contains(st))
                        continue;
                    bool attackerSide = st.Player == attacker || DipHelper.CanFightTogether(st.Player, attacker);
                    bool defenderSide = DipHelper.CanFight(attacker, st.Player) && !DipHelper.CanFight(st.Player, set.Owner);
                    if (attackerSide || defenderSide)
                        result.Add(st);
                }
            }
            return result;
        }
    }
}
