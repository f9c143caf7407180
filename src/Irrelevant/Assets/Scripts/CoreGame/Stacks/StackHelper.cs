using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
    /// <summary>
    /// Making, changing and removing units and stacks, and the per-turn upkeep of armies:
    /// replenishment, merging, pillage and leader capture.
    /// </summary>
    public static class StackHelper
    {
        #region creating

        /// <summary>
        /// A new stack of the units at pos (the settlement's garrison when set is given).
        /// </summary>
        public static UnitStack CreateStack(List<GameUnit> units, Player p, SPos pos, Settlement set = null)
        {
            bool naval = units.Count > 0 && units.TrueForAll(x => x.UnitType.IsNaval);
            UnitStack st = new UnitStack(p, pos, set, naval);
            foreach (GameUnit gu in units) {
                gu.MapPos = pos;
                st.AddUnit(gu);
            }
            if (set != null) st.MakeIntoGarrisionStack(set);
            st.ArrangeUnits();
            CreateAvatarIfVisible(st);
            return st;
        }

        /// <summary>
        /// A new unit at pos, joining the player's stack or garrison there, or a new stack; null
        /// when the stack there is full or belongs to another player. proportionFull below 1
        /// leaves the unit under strength.
        /// </summary>
        public static GameUnit CreateUnit(Player p, SPos pos, UnitType ut, int homeSettlementID = -1, float proportionFull = 1)
        {
            Settlement set = Settlement.Map.Get(pos);
            UnitStack st = set != null ? set.GarrisonStack : UnitStack.GetStackAt(pos);
            if (st != null && (st.Player != p || !st.CanAddUnit(ut)))
                return null;
            GameUnit gu = new GameUnit(p, ut, pos, homeSettlementID);
            if (proportionFull < 1) {
                for (int i = 0; i < gu.ElementCounts.Length; i++) {
                    int lose = gu.ElementCounts[i] - (int)Math.Ceiling(gu.ElementCounts[i] * proportionFull);
                    if (lose > 0) gu.RemoveElementsOutsideBattle(i, lose);
                }
            }
            if (st == null) {
                CreateStack(new List<GameUnit> { gu }, p, pos);
            } else {
                st.AddUnit(gu);
                st.ArrangeUnits();
                st.UpdateAvatar();
            }
            return gu;
        }

        public static void CreateStacksFromSplits()
        {
            foreach (UnitStack st in UnitStack.Stacks.ToArray()) {
                if (st.Splits.Count > 0) st.MakeStacksFromSplits();
                // A garrison ordered out as a whole leaves as a field stack; the garrison stays, empty.
                if (st.IsLeavingGarrison()) st.MakeStackToLeaveGarrison();
            }
        }

        public static void CreateAvatarIfVisible(UnitStack st)
        {
            if (st == null || st.Avatar != null || GameController.CurrentPlayer == null) return;
            if (!PlayerSettings.FogOfWar || VisibilityHelper.StackVisibleToPlayer(st))
                st.CreateAvatar();
        }

        /// <summary>
        /// The nearest square within maxDistance where a new unit of the type may stand: land or
        /// water as the type needs, and empty or holding the player's stack with room for it.
        /// (-1, -1) when there is none.
        /// </summary>
        public static SPos GetClosestPositionWhereUnitCanBePlaced(Player p, SPos pos, UnitType ut, int maxDistance)
        {
            SMap map = SMap.Current;
            for (int r = 0; r <= maxDistance; r++) {
                List<SPos> ring = r == 0 ? new List<SPos> { pos } : pos.GetHexesAtRange(r, map.Width, map.Height);
                foreach (SPos h in ring) {
                    if (map.GetTerrain(h).IsWater != ut.IsNaval) continue;
                    Settlement set = Settlement.Map.Get(h);
                    if (set != null && set.Owner != p) continue;
                    UnitStack st = set != null ? set.GarrisonStack : UnitStack.GetStackAt(h);
                    if (st == null || (st.Player == p && st.CanAddUnit(ut)))
                        return h;
                }
            }
            return new SPos(-1, -1);
        }

        #endregion

        #region finding and measuring

        /// <summary>
        /// The player's unit with the ID, in a stack, or (when includeEmbarked) carried aboard one.
        /// </summary>
        public static GameUnit FindUnitByID(Player p, int id, bool includeEmbarked)
        {
            foreach (UnitStack st in UnitStack.Stacks) {
                if (st.Player != p) continue;
                foreach (GameUnit gu in st.Units) {
                    if (gu.UniqueID == id) return gu;
                    if (includeEmbarked && gu.EmbarkedUnits != null) {
                        GameUnit e = gu.EmbarkedUnits.Find(x => x.UniqueID == id);
                        if (e != null) return e;
                    }
                }
            }
            return null;
        }

        public static int GetTotalMen(UnitStack st)
        {
            int men = 0;
            foreach (GameUnit gu in st.Units) men += gu.NumLiveElements;
            return men;
        }

        /// <summary>
        /// Live men of the stack as a share of its full strength.
        /// </summary>
        public static float GetProportionFull(UnitStack st)
        {
            int full = 0;
            foreach (GameUnit gu in st.Units) full += gu.NumElementsFullStrength;
            return full == 0 ? 0 : GetTotalMen(st) / (float)full;
        }

        /// <summary>
        /// A unit's weight in battle: its cost for each man still standing, scaled by efficiency.
        /// </summary>
        public static float GetBattleStrength(GameUnit gu)
        {
            if (gu.NumElementsFullStrength == 0) return 0;
            return Math.Max(1, gu.UnitType.RecruitmentCost) * gu.CurrentEfficiency * gu.NumLiveElements / gu.NumElementsFullStrength;
        }

        public static int GetScountingRange(UnitStack st)
        {
            return st.GetVisionRadius();
        }

        /// <summary>
        /// The square the stack stands on and those it moves through this turn.
        /// </summary>
        public static List<SPos> GetHexesStackWillOccupyThisTurn(UnitStack st)
        {
            List<SPos> hexes = new List<SPos> { st.LastMapPos };
            int n = st.NumHexesToMoveThisTurn();
            for (int i = 0; i < n; i++) {
                SPos h = st.GetHexThisTurn(i);
                if (!hexes.Contains(h)) hexes.Add(h);
            }
            return hexes;
        }

        /// <summary>
        /// True when the stack ends its move next to a settlement of a player it is at war with.
        /// </summary>
        public static bool ExpectSettlementBattle(UnitStack st)
        {
            SPos end = st.NumHexesToMoveThisTurn() > 0 ? st.FinalHexThisTurn() : st.LastMapPos;
            return Settlement.Map.GetAllInRange(end, 2).Exists(x => x.Owner != st.Player && st.Player.Relations.AtWar(x.Owner));
        }

        public static bool ContainsNonAlliedArmy(SPos pos, Player p)
        {
            UnitStack st = UnitStack.GetStackAt(pos);
            return st != null && st.Player != p && !st.InGarrison && !p.Relations.IsAlliedDefensively(st.Player);
        }

        /// <summary>
        /// Efficiency regained by a stack that rests: more in its own territory.
        /// </summary>
        public static float GetEfficiencyRecoveryRate(UnitStack st)
        {
            Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);
            bool friendly = set != null && (set.Owner == st.Player || st.Player.Relations.IsAlliedDefensively(set.Owner));
            return friendly ? CombatRules.FriendlyEfficiencyRecoveryPerTurn : CombatRules.HostileEfficiencyRecoveryPerTurn;
        }

        /// <summary>
        /// 0: the unit cannot be brought up to strength here; 1: only slowly, in its own
        /// territory; 2: fully, in its own settlement (or anywhere its pool allows).
        /// </summary>
        public static int UnitCanReplenishInLocation(GameUnit gu)
        {
            UnitStack st = gu.Stack;
            if (st == null) return 0;
            if (gu.UnitType.RecruitmentPool != null && gu.UnitType.RecruitmentPool.ReplenishAnywhere) return 2;
            if (st.InGarrison && st.Settlement != null && st.Settlement.Owner == gu.OwningPlayer) return 2;
            Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);
            return set != null && set.Owner == gu.OwningPlayer ? 1 : 0;
        }

        /// <summary>
        /// Turns before the men of a disbanded unit may be recruited again: the walk home when
        /// its pool takes disbanded men back, else the pool's regeneration time.
        /// </summary>
        public static int GetTurnUntilMayBeRecruitedAgain(GameUnit gu)
        {
            var pool = gu.UnitType.RecruitmentPool;
            if (pool == null) return 0;
            if (pool.DisbandedUnitsReturn) {
                Settlement home = Settlement.FindFromID(gu.HomeSettlementID, true);
                if (home == null || gu.Stack == null) return 0;
                int dist = home.Square.Distance(gu.Stack.LastMapPos);
                return (dist + MovementRules.DisbandedUnitsReturnDistPerTurn - 1) / MovementRules.DisbandedUnitsReturnDistPerTurn;
            }
            return pool.RegenTime;
        }

        /// <summary>
        /// A unit disbanded in its owner's settlement adds its men to the population there.
        /// </summary>
        public static bool DisbandedUnitCanAddPopulation(GameUnit gu)
        {
            UnitStack st = gu.Stack;
            return st != null && st.InGarrison && st.Settlement != null && st.Settlement.Owner == gu.OwningPlayer && gu.UnitType.PopulationCost > 0;
        }

        #endregion

        #region removing and changing sides

        public static void DisbandUnit(GameUnit gu, bool addPopulation)
        {
            UnitStack st = gu.Stack;
            if (st == null) return;
            if (addPopulation && DisbandedUnitCanAddPopulation(gu))
                st.Settlement.PopManager.AddPopulation(Math.Max(1, gu.UnitType.PopulationCost * gu.NumLiveElements / Math.Max(1, gu.NumElementsFullStrength)));
            if (gu.HasLeader) {
                Leader l = Leader.GetLeader(gu);
                if (l != null) l.Kill(false, Leader.DeathType.Other);
            }
            st.RemoveUnit(gu, true);
        }

        public static void KillUnit(GameUnit gu)
        {
            UnitStack st = gu.Stack;
            if (gu.HasLeader) {
                Leader l = Leader.GetLeader(gu);
                if (l != null) l.Kill(false, Leader.DeathType.Battle);
            }
            if (st == null) return;
            st.RemoveUnit(gu, true);
            AdjustStackAfterUnitsRemoved(st);
        }

        /// <summary>
        /// An empty field stack goes; the rest close ranks.
        /// </summary>
        public static void AdjustStackAfterUnitsRemoved(UnitStack st)
        {
            if (st.NumUnits == 0 && !st.InGarrison) {
                st.Destroy();
                st.Player.CheckStillActive();
                return;
            }
            st.ArrangeUnits();
            st.UpdateAvatar();
        }

        /// <summary>
        /// Takes every unit off the map and the stack with them; a garrison leaves its settlement
        /// without one.
        /// </summary>
        public static void RemoveUnitsAndDestroyStack(UnitStack st)
        {
            if (st == null) return;
            foreach (GameUnit gu in new List<GameUnit>(st.Units))
                st.RemoveUnit(gu, false);
            if (st.InGarrison && st.Settlement != null && st.Settlement.GarrisonStack == st)
                st.Settlement.GarrisonStack = null;
            st.Destroy();
        }

        /// <summary>
        /// Units with no men left are removed; field stacks left empty go too (garrisons only
        /// when includeGarrisons).
        /// </summary>
        public static void RemoveAnyDeadUnits(bool includeGarrisons)
        {
            foreach (UnitStack st in UnitStack.Stacks.ToArray()) {
                List<GameUnit> dead = st.Units.FindAll(x => x.NumLiveElements == 0);
                if (dead.Count == 0) continue;
                foreach (GameUnit gu in dead) KillUnit(gu);
                if (includeGarrisons && st.InGarrison && st.NumUnits == 0) st.ArrangeUnits();
            }
        }

        public static void ChangeUnitControl(GameUnit gu, Player newOwner)
        {
            gu.OwningPlayer = newOwner;
            gu.ControllingPlayer = newOwner;
            if (gu.HasLeader) {
                Leader l = Leader.GetLeader(gu);
                if (l != null && l.Player != newOwner) {
                    if (l.CourtCharacter != null) l.CourtCharacter.ChangePlayer(newOwner);
                    else l.ChangePlayer(newOwner);
                }
            }
        }

        /// <summary>
        /// The stack's units go over to the new player, in a stack of its own on the same square.
        /// </summary>
        public static UnitStack MakeStackChangeSides(UnitStack st, Player newPlayer)
        {
            if (st.Player == newPlayer) return st;
            List<GameUnit> units = new List<GameUnit>(st.Units);
            Settlement garrisonOf = st.InGarrison ? st.Settlement : null;
            foreach (GameUnit gu in units) st.RemoveUnit(gu, false);
            st.Destroy();
            foreach (GameUnit gu in units) ChangeUnitControl(gu, newPlayer);
            UnitStack ns = CreateStack(units, newPlayer, st.LastMapPos, garrisonOf);
            if (garrisonOf != null) garrisonOf.GarrisonStack = ns;
            st.Player.CheckStillActive();
            return ns;
        }

        /// <summary>
        /// True when the player that struck the leader down may take him prisoner: only with the
        /// royal court, and not for a leader who cannot be hurt.
        /// </summary>
        public static bool MayCapture(Leader leader, Player by)
        {
            if (leader == null || by == null || by == leader.Player) return false;
            if (!GameData.Current.UseRoyalCourt || leader.CourtCharacter == null) return false;
            return !(leader.IsFactionLeader && leader.Player.Capabilities.Has(CapabilityType.LeaderInvulnerable));
        }

        /// <summary>
        /// The leader of the unit falls; when captured, his court character lives on as the
        /// prisoner of targetPlayer.
        /// </summary>
        public static void KillOrCaptureLeader(GameUnit gu, Player targetPlayer, bool captured)
        {
            Leader l = Leader.GetLeader(gu);
            if (l == null) return;
            CourtCharacter cc = l.CourtCharacter;
            if (captured && MayCapture(l, targetPlayer)) {
                l.CourtCharacter = null;
                if (cc.Role == CourtCharacter.CharacterRole.FactionLeader) {
                    CharacterHelper.OnFactionLeaderDied(cc);
                    cc.Role = CourtCharacter.CharacterRole.CapturedFactionLeader;
                } else if (cc.Role == CourtCharacter.CharacterRole.FactionHeir) {
                    cc.Role = CourtCharacter.CharacterRole.Family;
                }
                cc.ChangePlayer(targetPlayer);
                cc.IsPrisoner = true;
            }
            l.Kill(false, Leader.DeathType.Battle);
        }

        public static void UnhideAllUnits(UnitStack st)
        {
            foreach (GameUnit gu in st.Units) gu.Hidden = false;
            st.UpdateAvatar();
        }

        #endregion

        #region unit types

        /// <summary>
        /// Units that travel in another form (e.g. dismounted riders) take it while the stack moves.
        /// </summary>
        public static void SubstituteUnitsBeforeUnitExecution(UnitStack st)
        {
            if (!st.HasMoreHexesToMove()) return;
            foreach (GameUnit gu in st.Units)
                if (gu.UnitType.MovementUnitType != null && gu.UnitType == gu.OriginalUnitType)
                    gu.ChangeUnitType(gu.UnitType.MovementUnitType);
        }

        public static void RevertToOriginalUnitTypes(UnitStack st)
        {
            foreach (GameUnit gu in st.Units)
                if (gu.UnitType != gu.OriginalUnitType)
                    gu.ChangeUnitType(gu.OriginalUnitType);
        }

        #endregion

        #region each turn

        /// <summary>
        /// Units with no men go; two under-strength units of one type in a stack whose men fit
        /// in one become one.
        /// </summary>
        public static void UpdateMergeAndDisbandUnitsForAll()
        {
            RemoveAnyDeadUnits(true);
            foreach (UnitStack st in UnitStack.Stacks.ToArray())
                MergeUnderStrength(st, x => x.UnitType.Category != UnitType.UnitCategory.Artillery);
        }

        /// <summary>
        /// The crews of under-strength artillery pieces of one type are joined, so that whole
        /// pieces are manned.
        /// </summary>
        public static void ReassignArtilleryCrewForAll()
        {
            foreach (UnitStack st in UnitStack.Stacks.ToArray())
                MergeUnderStrength(st, x => x.UnitType.Category == UnitType.UnitCategory.Artillery);
        }

        static void MergeUnderStrength(UnitStack st, Predicate<GameUnit> which)
        {
            List<GameUnit> weak = st.Units.FindAll(x => which(x) && !x.HasLeader && x.NumLiveElements < x.NumElementsFullStrength);
            for (int i = 0; i < weak.Count; i++) {
                for (int j = i + 1; j < weak.Count; j++) {
                    GameUnit a = weak[i], b = weak[j];
                    if (b.Stack != st || a.UnitType != b.UnitType) continue;
                    if (a.NumLiveElements + b.NumLiveElements > a.NumElementsFullStrength) continue;
                    a.Merge(b);
                    st.RemoveUnit(b, false);
                }
            }
            if (weak.Count > 1) {
                st.ArrangeUnits();
                st.UpdateAvatar();
            }
        }

        /// <summary>
        /// A field stack standing on an undamaged outside building of a settlement its player is
        /// at war with damages it and takes loot.
        /// </summary>
        public static void DoAllPillaging()
        {
            foreach (UnitStack st in UnitStack.Stacks.ToArray()) {
                if (st.InGarrison || st.IsNaval) continue;
                Facility f = Settlement.ExternalBuildingMap.Get(st.LastMapPos);
                if (f == null || f.IsDamaged || f.Settlement.Owner == st.Player) continue;
                if (!st.Player.Relations.AtWar(f.Settlement.Owner)) continue;
                f.Settlement.DamageBuilding(f);
                st.Player.AddMoney(IncomeSummary.Source.Unknown, SettlementRules.PillageFarmLootAmount);
            }
        }

        /// <summary>
        /// Under-strength units regain men each turn: fully in their own settlement, at half
        /// the rate in their own territory.
        /// </summary>
        public static void RecoverMenAllStacks()
        {
            foreach (UnitStack st in UnitStack.Stacks) {
                foreach (GameUnit gu in st.Units) {
                    int where = UnitCanReplenishInLocation(gu);
                    if (where == 0 || gu.NumLiveElements >= gu.NumElementsFullStrength) continue;
                    float rate = GeneralRules.UnitReplenishmentRate * (where == 2 ? 1 : 0.5f);
                    int[] add = new int[gu.ElementCounts.Length];
                    bool any = false;
                    for (int i = 0; i < add.Length; i++) {
                        int full = gu.UnitType.Elements[i].Number;
                        int missing = full - gu.LiveElementCounts[i];
                        add[i] = Math.Min(missing, Math.Max(1, (int)(full * rate)));
                        any |= add[i] > 0;
                    }
                    if (any) gu.AddElements(add);
                }
            }
        }

        #endregion
    }
}
