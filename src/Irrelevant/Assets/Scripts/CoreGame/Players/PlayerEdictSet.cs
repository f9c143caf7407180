/*
 * Tracks the edicts one player has issued and folds their effects into a set of public totals that
 * other systems read. Issued edicts live in three index-aligned lists (the edict, the turn it was
 * issued, and the faction leader's ID at that time). UpdateEffects rebuilds every total from
 * scratch from those lists, plus records of edicts cancelled on a later turn than they were
 * issued, whose CancelEffects keep applying for a while. IssueEdict and CancelEdict change the
 * lists, charge or refund money, recompute totals and refresh unrest and the HUD. UpdateForNewTurn
 * is the per-turn step that prunes stale records, expires timed edicts and recomputes, with every
 * effect gated and scaled by GetEffectiveValueOfEffect.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    public class PlayerEdictSet
    {
        public Player Player;

        /// <summary>
        /// Index-aligned with turnIssued and leaderIDWhenIssued; every add or remove must touch all
        /// three at the same index, or later lookups by index read another edict's data.
        /// </summary>
        public List<Edict> IssuedEdicts = new List<Edict>();

        /// <summary>
        /// Totals from here through BootyMultiplier are outputs of UpdateEffects and are
        /// overwritten on each recompute, so writing them directly only lasts until the next issue,
        /// cancel, reset or turn. Additive totals restart at 0 and multiplier totals (MilitiaSkill,
        /// Trade, MilitiaAvailability, FoodProduction, TaxCollectionRate, BootyMultiplier) at 1.
        /// </summary>
        public int Authority;
        public int Culture;
        public int PeasantUnrest;
        public int NobleUnrest;
        public int PeasantHappiness;
        public int NobleHappiness;
        public int BattleMorale;
        public float MilitiaSkill;
        public float Trade;
        public float MilitiaAvailability;
        public float FoodProduction;
        public int Era;
        public int NumLeaders;
        public float CollectAgricultureTax;
        public float SpecialPopulationTax;
        public float TaxCollectionRate;
        public int Income;
        public float BootyMultiplier;

        /// <summary>
        /// True while any counted CancelDistancePenalty effect is active.
        /// </summary>
        public bool NoDistanceAuthorityEffect;

        /// <summary>
        /// Turn each edict was issued; 0 marks a starting edict, which GetEffectiveValueOfEffect
        /// treats specially for timed effects.
        /// </summary>
        private List<int> turnIssued = new List<int>();
        /// <summary>
        /// Holds -1 where no faction leader existed at issue time, for starting edicts, and for
        /// entries filled in by OnDeserialized.
        /// </summary>
        private List<int> leaderIDWhenIssued = new List<int>();
        /// <summary>
        /// Edicts cancelled on a later turn than they were issued; their CancelEffects stay counted
        /// in the totals until RemoveExpiredCancellationRecords drops the record.
        /// </summary>
        private List<CancelledEdictRecord> cancelledEdicts = new List<CancelledEdictRecord>();

        /// <summary>
        /// Set by IssueEdict; cleared at each new turn, by Reset, and when an edict issued this
        /// same turn is cancelled.
        /// </summary>
        public bool IssuedEdictThisTurn { get; private set; }

        public PlayerEdictSet(Player p)
        {
            Player = p;
            // Computing effects at once gives the multiplier totals their neutral value of 1
            // instead of the float default of 0.
            UpdateEffects();
        }

        private PlayerEdictSet()
        { }

        /// <summary>
        /// Duplicates are refused with a logged error and no state change. Edicts named in
        /// CancelsEdicts are cancelled before UpdateEffects so their contributions are gone from
        /// the new totals, and Era is compared only after UpdateEffects has recomputed it; the
        /// player's era only ever moves forward here.
        /// </summary>
        public void IssueEdict(Edict ed)
        {
            if (!IssuedEdicts.Contains(ed))
            {
                IssuedEdicts.Add(ed);
                turnIssued.Add(GameController.CurrentTurn);

                Leader leader = Leader.GetFactionLeader(Player);
                if (leader != null)
                {
                    leaderIDWhenIssued.Add(leader.UniqueID);
                }
                else
                {
                    leaderIDWhenIssued.Add(-1);
                }

                IssuedEdictThisTurn = true;

                if (ed.Cost != 0)
                {
                    // Spent on the issue turn; CancelEdict on the same turn refunds it by spending
                    // the negative amount.
                    Player.SpendMoney(ExpenseSummary.Category.Edicts, ed.Cost);
                }

                // Only the first ImmediateIncome effect is paid out, and its value is truncated to
                // int.
                Edict.Effect e = ed.Effects.Find(x => x.EffectType == EdictEffectType.ImmediateIncome);
                if (e != null)
                {
                    Player.AddMoney(IncomeSummary.Source.Unknown, (int)e.Value);
                }

                if (ed.CancelsEdicts.Count > 0)
                {
                    CancelEdictsFromNewEdict(ed);
                }

                UpdateEffects();
                UnrestManager.UpdateForEdicts(Player);

                if (Player.CurrentEra < Era)
                {
                    Player.CurrentEra = Era;
                }

                DoSpecialImmediateEffects(ed.Effects);

                // HUD refresh and the delayed-effect dialog happen only when this player is the
                // one currently taking a turn.
                if (Player == GameController.CurrentPlayer)
                {
                    CreateHUD.UpdateMoneyDisplay(Player);
                    CreateHUD.UpdateFactionStatsDisplay(Player);
                    ShowIssueMessage(ed);
                }

                if (Player.IsLocalHuman)
                {
                    Achievement.OnEdictIssued(ed.ID);
                }
            }
            else
            {
                MyDebug.Error("Edicts", "Attempt to issue edict twice");
            }
        }

        /// <summary>
        /// Applies one-shot effects that change the world rather than the totals; effect types not
        /// listed here are ignored and left to UpdateForEffect.
        /// </summary>
        private void DoSpecialImmediateEffects(List<Edict.Effect> effects)
        {
            foreach (Edict.Effect e in effects)
            {
                if (e.EffectType == EdictEffectType.MoveCapital)
                {
                    // The capital moves to the settlement controlling the leader's square only if
                    // the player owns it, it has no turmoil turns left and it is not already the
                    // capital; with no leader nothing happens.
                    Leader leader = Leader.GetFactionLeader(Player);
                    if (leader != null)
                    {
                        Settlement s = ControlMap.ControllingSettlement(leader.Square);
                        if (s != null && s.Owner == Player && s.TurmoilTurnsLeft == 0 && Player.Capital != s)
                        {
                            Player.ChangeCapital(s);
                        }
                    }
                }
                else if (e.EffectType == EdictEffectType.MoveCapitalTo)
                {
                    // Value gives the first coordinate and Name is parsed as the second; int.Parse
                    // throws FormatException if Name is not an integer. Unlike MoveCapital there
                    // is no turmoil check.
                    SPos pos = new SPos((int)e.Value, int.Parse(e.Name));
                    Settlement s = Settlement.GetSettlementAt(pos);
                    if (s != null && s.Owner == Player && Player.Capital != s)
                    {
                        Player.ChangeCapital(s);
                    }
                }
                else if (e.EffectType == EdictEffectType.PersonalAuthority)
                {
                    Leader leader = Leader.GetFactionLeader(Player);
                    if (leader != null)
                    {
                        // Added to the leader itself, not to the Authority total, so nothing in
                        // this class takes it back on cancel or recompute.
                        leader.Authority += (int)e.Value;
                        UnrestManager.UpdateForEdicts(leader.Player);
                        ListDisplay.UpdateSettlements();
                    }
                }
                else if (e.EffectType == EdictEffectType.DisasterUnrest)
                {
                    foreach (Settlement s in Settlement.OfPlayer(Player))
                    {
                        int oldCount = s.EventEffects.Count;

                        // Only unrest-raising event effects (positive Parameter) of the four
                        // unrest kinds are removed; negative ones stay. Unrest is recalculated
                        // only for settlements that actually lost an effect.
                        s.EventEffects.RemoveAll(x => (x.Effect == EventEffectType.GlobalPeasantUnrest
                                                       || x.Effect == EventEffectType.GlobalNobleUnrest
                                                       || x.Effect == EventEffectType.NobleUnrest
                                                       || x.Effect == EventEffectType.PeasantUnrest) && x.Parameter > 0);

                        if (s.EventEffects.Count != oldCount)
                        {
                            s.Unrest.UpdateForEvents(true);
                        }
                    }
                }
                else if (e.EffectType == EdictEffectType.CancelSuccessionPenalty)
                {
                    Player.SuccessionCrisis = 0;
                    UnrestManager.UpdateForEdicts(Player);
                    ListDisplay.UpdateSettlements();
                }
                else if (e.EffectType == EdictEffectType.CancelDistancePenalty)
                {
                    // The lasting part of this effect is NoDistanceAuthorityEffect, which
                    // IssueEdict has already set through UpdateEffects before this runs, so the
                    // capital refresh sees it.
                    UnrestManager.CapitalMoved(Player);
                    ListDisplay.UpdateSettlements();
                }
                else if (e.EffectType == EdictEffectType.CreateOffice)
                {
                    // CancelEdict later removes the office by the same Name.
                    OfficeInstance.Create(e.Name, Player);
                }
                else if (e.EffectType == EdictEffectType.DestroySettlement)
                {
                    // Same position encoding as MoveCapitalTo; only a settlement the player owns
                    // is destroyed, but the settlement list is refreshed either way.
                    SPos pos = new SPos((int)e.Value, int.Parse(e.Name));
                    Settlement s = Settlement.GetSettlementAt(pos);
                    if (s != null && s.Owner == Player)
                    {
                        SettlementHelper.DestroySettlement(s);
                    }
                    ListDisplay.UpdateSettlements();
                }
                else if (e.EffectType == EdictEffectType.CreateUnit)
                {
                    UnitType ut = UnitType.GetFromID(e.Name);
                    if (ut != null)
                    {
                        // Value holds a hashed position decoded by SPos.FromHash, and the nearest
                        // placeable square is searched from there; an X of -1 is taken as no
                        // square found and no unit is made. An unknown unit ID also creates
                        // nothing.
                        SPos closestPos = SPos.FromHash((int)e.Value);
                        SPos inPos = StackHelper.GetClosestPositionWhereUnitCanBePlaced(Player, closestPos, ut, 20);
                        if (inPos.X != -1)
                        {
                            StackHelper.CreateUnit(Player, inPos, ut, 0, 1);
                        }
                    }
                }
                else if (e.EffectType == EdictEffectType.KillPuppetEmperor)
                {
                    // Only the first PuppetEmperor capability found is removed.
                    Capability cap = Player.Capabilities.Find(x => x.Ability == CapabilityType.PuppetEmperor);
                    if (cap != null)
                    {
                        Player.Capabilities.Remove(cap);
                    }
                }
            }
        }

        /// <summary>
        /// Records an edict as part of setup: turn 0 and leader -1, with no cost, no immediate
        /// effects and no unrest or HUD refresh. Because the turn is 0, its timed effects (Turns
        /// &gt; 0) are never counted, while permanent ones are.
        /// </summary>
        public void AddStartingEdict(Edict ed)
        {
            if (!IssuedEdicts.Contains(ed))
            {
                IssuedEdicts.Add(ed);
                turnIssued.Add(0);
                leaderIDWhenIssued.Add(-1);
                UpdateEffects();
            }
            else
            {
                MyDebug.Error("Edicts", "Attempt to issue edict twice");
            }
        }

        /// <summary>
        /// Removes all three entries at the same index; totals are not recomputed here, so they
        /// still include the edict until the next UpdateEffects through an issue, cancel, reset or
        /// new turn. An edict not in the list is ignored without a log.
        /// </summary>
        public void RemoveStartingEdict(Edict ed)
        {
            int index = IssuedEdicts.IndexOf(ed);
            if (index != -1)
            {
                IssuedEdicts.RemoveAt(index);
                turnIssued.RemoveAt(index);
                leaderIDWhenIssued.RemoveAt(index);
            }
        }

        public void CancelEdict(Edict ed)
        {
            int index = IssuedEdicts.IndexOf(ed);
            if (index != -1)
            {
                // Both values must be read before the entries at index are removed, since all
                // three lists are looked up by that index.
                int issueTurn = GetTurnIssued(ed);
                int leaderUID = leaderIDWhenIssued[index];

                IssuedEdicts.RemoveAt(index);
                turnIssued.RemoveAt(index);
                leaderIDWhenIssued.RemoveAt(index);

                // A same-turn cancel acts as an undo: the flag is cleared, the cost refunded and
                // no cancellation record made, so no CancelEffects apply.
                if (issueTurn == GameController.CurrentTurn)
                {
                    IssuedEdictThisTurn = false;

                    if (ed.Cost != 0)
                    {
                        Player.SpendMoney(ExpenseSummary.Category.Edicts, -ed.Cost);
                    }
                }
                else
                {
                    // A later cancel keeps the money spent and stores a record stamped with this
                    // turn and the current leader (-1 if none), so the edict's CancelEffects count
                    // from now until they expire.
                    Leader l = Leader.GetFactionLeader(Player);
                    int currentLeaderUID = l != null ? l.UniqueID : -1;
                    CancelledEdictRecord record = new CancelledEdictRecord(ed, GameController.CurrentTurn, currentLeaderUID);
                    cancelledEdicts.Add(record);
                }

                UpdateEffects();
                UnrestManager.UpdateForEdicts(Player);

                // Leaders and offices created by the edict are taken away again; other one-shot
                // effects from DoSpecialImmediateEffects, such as capital moves or created units,
                // are not reversed here.
                if (ed.Effects.Exists(x => x.EffectType == EdictEffectType.AddLeader))
                {
                    GameHelper.RemoveLeaderFromEdict(Player, ed);
                }

                foreach (Edict.Effect e in ed.Effects)
                {
                    if (e.EffectType == EdictEffectType.CreateOffice)
                    {
                        OfficeInstance.RemoveOffice(e.Name, Player);
                    }
                }

                if (Player == GameController.CurrentPlayer)
                {
                    CreateHUD.UpdateMoneyDisplay(Player);
                    CreateHUD.UpdateFactionStatsDisplay(Player);
                }
            }
            else
            {
                MyDebug.Error("Edicts", "Attempting to cancel and edict that has not been issued");
            }
        }

        /// <summary>
        /// Refuses if the edict is not issued, is marked not cancellable, has a fixed duration and
        /// was issued on an earlier turn, or is named by a RequireEdict requirement of another
        /// issued edict. The local issueTurn holds the list index; so a 5-turn edict issued on turn
        /// 10 can be cancelled only on turn 10.
        /// </summary>
        public bool CanCancel(Edict ed)
        {
            int issueTurn = IssuedEdicts.IndexOf(ed);

            if (issueTurn == -1)
            {
                return false;
            }

            if (!ed.MayBeCancellled)
            {
                return false;
            }

            if (ed.NumTurns != 0 && turnIssued[issueTurn] != GameController.CurrentTurn)
            {
                return false;
            }

            foreach (Edict i in IssuedEdicts)
            {
                if (i.Requirements.Exists(x => x is RequireEdict && (x as RequireEdict).Item == ed))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns -1 with a logged error for an edict that is not issued.
        /// </summary>
        public int GetTurnIssued(Edict ed)
        {
            int index = IssuedEdicts.IndexOf(ed);
            if (index != -1)
            {
                return turnIssued[index];
            }
            else
            {
                MyDebug.Error("Edicts", "Attempting to get issue turn of edict that is not on issued list");
                return -1;
            }
        }

        /// <summary>
        /// The flag is cleared, then records are pruned before edicts expire so records created by
        /// this turn's expirations survive, and totals are rebuilt because per-turn and delayed
        /// values depend on the new turn number.
        /// </summary>
        public void UpdateForNewTurn()
        {
            IssuedEdictThisTurn = false;
            RemoveExpiredCancellationRecords();
            RemoveExpiredEdicts();
            UpdateEffects();
        }

        /// <summary>
        /// Sums per-turn Cost effects of issued edicts at their plain Value, without per-turn
        /// accumulation. Turns 0 counts from the issue turn on; Turns N only once N turns have
        /// passed, so Turns 2 issued on turn 10 counts from turn 12.
        /// </summary>
        public int GetCostOfEdicts()
        {
            int cost = 0;
            for (int i = 0; i < IssuedEdicts.Count; i++)
            {
                Edict ed = IssuedEdicts[i];
                foreach (Edict.Effect e in ed.Effects)
                {
                    if (e.EffectType == EdictEffectType.Cost && e.PerTurn)
                    {
                        int turn = turnIssued[i];
                        int turnsSinceIssued = GameController.CurrentTurn - turn;
                        if (e.Turns == 0 || e.Turns <= turnsSinceIssued)
                        {
                            cost += (int)e.Value;
                        }
                    }
                }
            }
            return cost;
        }

        /// <summary>
        /// Keeps edicts that are not issued, not held by a live cancellation record, pass
        /// StaticRequirements and are not named in any issued edict's CancelsEdicts. Requirements
        /// are checked only when includeCantIssueYet is false, so passing true also lists edicts
        /// the player cannot issue yet.
        /// </summary>
        public List<Edict> GetAvailableEdicts(bool includeCantIssueYet = false)
        {
            List<Edict> lst = new List<Edict>();
            foreach (Edict ed in Edict.Edicts)
            {
                if (IssuedEdicts.Contains(ed))
                {
                    continue;
                }
                if (cancelledEdicts.Exists(x => x.Edict == ed))
                {
                    continue;
                }
                if (!includeCantIssueYet && !ed.Requirements.Met(Player))
                {
                    continue;
                }
                if (!ed.StaticRequirements.Met(Player))
                {
                    continue;
                }
                if (IssuedEdicts.Exists(x => x.CancelsEdicts.Exists(y => y == ed.ID)))
                {
                    continue;
                }
                lst.Add(ed);
            }
            return lst;
        }

        /// <summary>
        /// For each issued edict, sums the effective values of all its effects of the given type
        /// under the same timing rules as the totals; an edict is listed if at least one such
        /// effect counts now, even when the sum is 0.
        /// </summary>
        public List<Pair<Edict, float>> GetEdictsWithEffect(EdictEffectType effect)
        {
            List<Pair<Edict, float>> lst = new List<Pair<Edict, float>>();
            for (int i = 0; i < IssuedEdicts.Count; i++)
            {
                Edict ed = IssuedEdicts[i];
                int turn = turnIssued[i];

                float value = 0;
                bool found = false;
                foreach (Edict.Effect e in ed.Effects)
                {
                    float ef;
                    if (e.EffectType == effect && GetEffectiveValueOfEffect(e, turn, out ef))
                    {
                        value += ef;
                        found = true;
                    }
                }

                if (found)
                {
                    lst.Add(new Pair<Edict, float>(ed, value));
                }
            }
            return lst;
        }

        /// <summary>
        /// Adds the live value from every record; each record contributes only its first cancel
        /// effect of that type.
        /// </summary>
        public float GetCancelledEdictEffect(EdictEffectType effect)
        {
            float ef = 0;
            foreach (CancelledEdictRecord record in cancelledEdicts)
            {
                ef += record.GetEffect(effect);
            }
            return ef;
        }

        /// <summary>
        /// The leader list is padded with -1 up to IssuedEdicts.Count so the index alignment holds;
        /// turnIssued is not rebuilt here.
        /// </summary>
        public void OnDeserialized()
        {
            // Assume we are loading older save. This allows handling edicts
            // saved in prior versions that lack the properties.
            if (cancelledEdicts == null)
            {
                cancelledEdicts = new List<CancelledEdictRecord>();
            }

            if (leaderIDWhenIssued == null)
            {
                leaderIDWhenIssued = new List<int>(IssuedEdicts.Count);
                for (int i = 0; i < IssuedEdicts.Count; i++)
                {
                    leaderIDWhenIssued.Add(-1);
                }
            }
        }

        /// <summary>
        /// Clears all edicts and records with no refunds, no removal of leaders or offices and no
        /// unrest refresh, then rebuilds totals to their neutral values.
        /// </summary>
        public void Reset()
        {
            IssuedEdicts.Clear();
            turnIssued.Clear();
            cancelledEdicts.Clear();
            leaderIDWhenIssued.Clear();
            IssuedEdictThisTurn = false;
            UpdateEffects();
        }

        /// <summary>
        /// Rebuilds totals from scratch each time, so the result depends only on the current lists
        /// and turn. Issued edicts contribute their Effects timed from the issue turn; cancellation
        /// records contribute the edict's CancelEffects timed from the cancel turn, through the
        /// same GetEffectiveValueOfEffect gate.
        /// </summary>
        private void UpdateEffects()
        {
            Authority = Culture = 0;
            PeasantHappiness = NobleHappiness = 0;
            PeasantUnrest = NobleUnrest = 0;
            BattleMorale = 0;
            MilitiaSkill = 1.0f;
            Trade = MilitiaAvailability = FoodProduction = 1.0f;
            CollectAgricultureTax = SpecialPopulationTax = 0;
            TaxCollectionRate = 1.0f;
            Era = NumLeaders = 0;
            Income = 0;
            NoDistanceAuthorityEffect = false;
            BootyMultiplier = 1.0f;

            for (int i = 0; i < IssuedEdicts.Count; i++)
            {
                Edict ed = IssuedEdicts[i];
                int turn = turnIssued[i];
                foreach (Edict.Effect eff in ed.Effects)
                {
                    float effectiveValue;
                    bool valid = GetEffectiveValueOfEffect(eff, turn, out effectiveValue);
                    if (!valid)
                    {
                        continue;
                    }

                    UpdateForEffect(eff, effectiveValue);
                }
            }

            // A cancel effect with Turns 0 passes the gate on every turn, so it counts for as long
            // as its record is kept.
            foreach (CancelledEdictRecord record in cancelledEdicts)
            {
                Edict ed = record.Edict;
                int turn = record.TurnCancelled;
                foreach (Edict.Effect eff in ed.CancelEffects)
                {
                    float effectiveValue;
                    bool valid = GetEffectiveValueOfEffect(eff, turn, out effectiveValue);
                    if (!valid)
                    {
                        continue;
                    }

                    UpdateForEffect(eff, effectiveValue);
                }
            }
        }

        /// <summary>
        /// Additive totals sum and multiplier totals multiply, so two Trade effects of 1.2 and 1.5
        /// give Trade 1.8. Cost, Recruitment and unlisted types leave the totals unchanged.
        /// </summary>
        private void UpdateForEffect(Edict.Effect eff, float effectiveValue)
        {
            switch (eff.EffectType)
            {
                case EdictEffectType.Authority:
                    Authority += (int)effectiveValue;
                    break;

                case EdictEffectType.BattleMorale:
                    BattleMorale += (int)effectiveValue;
                    break;

                case EdictEffectType.Cost:
                    break;

                case EdictEffectType.Culture:
                    Culture += (int)effectiveValue;
                    break;

                case EdictEffectType.FoodProduction:
                    FoodProduction *= effectiveValue;
                    break;

                case EdictEffectType.MilitiaAvailability:
                    MilitiaAvailability *= effectiveValue;
                    break;

                case EdictEffectType.MilitiaSkill:
                    MilitiaSkill *= effectiveValue;
                    break;

                case EdictEffectType.NobleUnrest:
                    // Special case, negative number is Noble happiness
                    if (eff.Value < 0)
                    {
                        // The sign test uses the raw Value, and a negative Value yields a negative
                        // effectiveValue, so subtracting it raises happiness: Value -2 gives
                        // NobleHappiness +2.
                        NobleHappiness -= (int)effectiveValue;
                    }
                    else
                    {
                        NobleUnrest += (int)effectiveValue;
                    }
                    break;

                case EdictEffectType.PeasantUnrest:
                    // Special case, negative number is Peasant happiness
                    if (eff.Value < 0)
                    {
                        PeasantHappiness -= (int)effectiveValue;
                    }
                    else
                    {
                        PeasantUnrest += (int)effectiveValue;
                    }
                    break;

                case EdictEffectType.Trade:
                    Trade *= effectiveValue;
                    break;

                case EdictEffectType.CollectAgricultureTax:
                    CollectAgricultureTax += effectiveValue;
                    break;

                case EdictEffectType.AddLeader:
                    // Each counted AddLeader effect adds one, whatever its value.
                    NumLeaders++;
                    break;

                case EdictEffectType.AdvanceEra:
                    // The last counted AdvanceEra effect wins, with no comparison of values;
                    // IssueEdict then only raises the player's era.
                    Era = (int)eff.Value;
                    break;

                case EdictEffectType.SpecialPopulationTax:
                    // This case and the TaxCollection, Income and IncreaseBooty cases use the raw
                    // Value, so PerTurn accumulation has no influence on them.
                    SpecialPopulationTax += eff.Value;
                    break;

                case EdictEffectType.TaxCollection:
                    TaxCollectionRate *= eff.Value;
                    break;

                case EdictEffectType.Recruitment:
                    break;

                case EdictEffectType.Income:
                    Income += (int)eff.Value;
                    break;

                case EdictEffectType.CancelDistancePenalty:
                    NoDistanceAuthorityEffect = true;
                    break;

                case EdictEffectType.IncreaseBooty:
                    BootyMultiplier *= eff.Value;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Cancels each listed ID that resolves to an edict currently issued; unknown IDs and
        /// edicts not issued are skipped, so CancelEdict's error log is not hit.
        /// </summary>
        private void CancelEdictsFromNewEdict(Edict ed)
        {
            foreach (string s in ed.CancelsEdicts)
            {
                Edict cancel = Edict.GetFromID(s);
                if (cancel != null)
                {
                    if (IssuedEdicts.Contains(cancel))
                    {
                        CancelEdict(cancel);
                    }
                }
            }
        }

        private void RemoveExpiredEdicts()
        {
            // Candidates are collected first because CancelEdict removes from IssuedEdicts, and
            // removing inside the foreach would throw. NumTurns 5 issued on turn 10 is removed at
            // the start of turn 15; being a later turn, CancelEdict leaves a record and the
            // CancelEffects begin.
            List<Edict> eds = new List<Edict>();
            foreach (Edict ed in IssuedEdicts)
            {
                if (ed.NumTurns > 0)
                {
                    if (GameController.CurrentTurn - GetTurnIssued(ed) >= ed.NumTurns)
                    {
                        eds.Add(ed);
                    }
                }
            }

            foreach (Edict ed in eds)
            {
                CancelEdict(ed);

                // Only human players get the expiry message, and not for edicts flagged
                // ExpireSilently.
                if (Player.IsHuman && !ed.ExpireSilently)
                {
                    string title = TextManager.Translate("EDM Edict Expired Title");
                    string message = TextManager.Translate("EDM Edict Expired Message");
                    EdictMessage msg = new EdictMessage(title, ed.ScreenName, message);
                    Player.AddMessage(msg);
                }
            }
        }

        private void RemoveExpiredCancellationRecords()
        {
            // A record goes once the turns since cancellation exceed Turns of every cancel effect;
            // one whose cancel effects all have Turns 0 goes on the turn after cancellation, and
            // one with no cancel effects goes at the next pruning.
            cancelledEdicts.RemoveAll(x => x.AllEffectsExpired());
        }

        /// <summary>
        /// Returns false, with effectiveValue 0, when an effect should not count now. Timed effects
        /// count from the issue turn through Turns turns after it, so Turns 3 issued on turn 10
        /// counts up to turn 13 and stops on 14; non-immediate effects skip the issue turn. PerTurn
        /// values grow each turn: Value 2 issued on turn 10 gives 4 on turn 11 and 8 on turn 13.
        /// </summary>
        private static bool GetEffectiveValueOfEffect(Edict.Effect eff, int turnIssued, out float effectiveValue)
        {
            effectiveValue = 0;

            if (eff.Turns > 0 && turnIssued == 0)
            { // Edict issued as part of player setup, ignore the effect.
                return false;
            }

            int turnsSinceIssued = GameController.CurrentTurn - turnIssued;

            // Edict may be expired
            if (eff.Turns > 0 && turnsSinceIssued > eff.Turns)
            {
                return false;
            }

            // If the effect is not immediate, the effect doesn't apply to
            // the turn the edict is issued.
            if (turnsSinceIssued == 0 && !eff.ImmediateEffect())
            {
                return false;
            }


            effectiveValue = eff.Value;
            if (eff.PerTurn)
            {
                // Accumulate effect
                effectiveValue = (1 + turnsSinceIssued) * eff.Value;
            }

            return true;
        }

        private void ShowIssueMessage(Edict ed)
        {
            // No dialog when every effect is immediate.
            if (ed.AllEffectsImmediate())
            {
                return;
            }

            // The body defaults to a generic delay text and is narrowed for AddLeader when the
            // royal court is off, otherwise for a MilitiaAvailability increase above 1; both
            // strings are translation keys passed through TextManager.Translate.
            string body = "EDM Generic Delayed Effect";
            string title = "EDM Edict Delay Title";
            if (ed.Effects.Exists(x => x.EffectType == EdictEffectType.AddLeader) && !GameData.Current.UseRoyalCourt)
            {
                body = "EDM Leader Next Turn";
            }
            else if (ed.Effects.Exists(x => x.EffectType == EdictEffectType.MilitiaAvailability && x.Value > 1))
            {
                body = "EDM Delayed Militia";
            }
            ConfirmationBox.OpenOk(TextManager.Translate(title), TextManager.Translate(body), null);
        }

        // Manage cancelled edicts. Keep them around so their effects still work
        // so that there is dissonance after an edict is cancelled.

        private class CancelledEdictRecord
        {
            public Edict Edict;
            /// <summary>
            /// Used as the start turn when CancelEffects go through GetEffectiveValueOfEffect and
            /// in the expiry checks below.
            /// </summary>
            public int TurnCancelled;
            public int LeaderIDWhenCancelled;

            public CancelledEdictRecord(Edict e, int t, int ldr)
            {
                Edict = e;
                TurnCancelled = t;
                LeaderIDWhenCancelled = ldr;
            }

            private CancelledEdictRecord()
            { }

            public bool AllEffectsExpired()
            {
                // An effect keeps the record while turnsSinceCancelled <= Turns, so Turns 2
                // cancelled on turn 10 keeps it through turn 12.
                int turnsSinceCancelled = GameController.CurrentTurn - TurnCancelled;
                foreach (Edict.Effect eff in Edict.CancelEffects)
                {
                    if (turnsSinceCancelled <= eff.Turns)
                    {
                        return false;
                    }
                }
                return true;
            }

            internal float GetEffect(EdictEffectType effect)
            {
                // Only the first cancel effect of the given type is looked at: its raw Value while
                // within Turns turns of cancellation, 0 afterwards, with no PerTurn scaling or
                // immediate-effect check.
                foreach (Edict.Effect eff in Edict.CancelEffects)
                {
                    if (eff.EffectType == effect)
                    {
                        if (GameController.CurrentTurn - TurnCancelled <= eff.Turns)
                        {
                            return eff.Value;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
                return 0;
            }
        }
    }
}
