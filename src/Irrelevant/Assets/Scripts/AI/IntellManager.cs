/*
 * Rebuilds per-settlement threat summaries for one AI player from the shared per-player analysis,
 * then answers counting and listing queries against them. SummarizeInformationFromCommonAnalysis
 * must run before the query methods, because they read only ThreatsToSettlements, which it clears
 * and refills. For each settlement facing any close or distant threat, it sums enemy stack combat
 * values per owning player into ForceSummary entries, and it sums this player's own supporting
 * stacks into OwnForce. Queries compare an enemy's ForceSummary with OwnForce at three levels:
 * merely near, reasonably able to attack, and threatening. OurThreatTo and
 * NumSettlementsOfPlayerWeCanAttack ask the other player's IntellManager, so their results reflect
 * that manager's last summary.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
namespace Irrelevant.Assets.Scripts.AI
{
    public class IntellManager
    {
        /// <summary>
        /// Back-reference to the owning AI player; OnDeserialized sets it again after loading.
        /// </summary>
        private AIPlayer aiPlayer;
        /// <summary>
        /// Holds only settlements that had at least one close or distant threat at the last
        /// summary, and is empty until the first summary runs.
        /// </summary>
        public List<SettlementThreatSummary> ThreatsToSettlements = new List<SettlementThreatSummary>();
        public IntellManager(AIPlayer ap)
        {
            aiPlayer = ap;
        }

        public void StartTurn()
        {
        }

        public void SummarizeInformationFromCommonAnalysis()
        {
            Player player = aiPlayer.Player;
            // Cleared first so that each call replaces the previous summary instead of appending
            // to it.
            ThreatsToSettlements.Clear();
            AICommonAnalysis.PlayerData pd = AICommonAnalysis.PerPlayerData[player.Index];
            foreach (AICommonAnalysis.ThreatData td in pd.ThreatData)
            {
                // A settlement with support but no threats gets no summary, so every query treats
                // it as unthreatened.
                if (td.CloseThreats.Count > 0 || td.DistantThreats.Count > 0)
                {
                    SettlementThreatSummary sum = new SettlementThreatSummary(td.Settlement);
                    ThreatsToSettlements.Add(sum);
                    foreach (UnitStack st in td.CloseThreats)
                    {
                        // Keeps one ForceSummary per enemy owner, so stacks of the same owner
                        // accumulate; for example, close stacks worth 30 and 20 from one player
                        // give CloseStrength 50.
                        ForceSummary fct = sum.ThreatenForces.Find((x) => x.OwnerIndex == st.Player.Index);
                        if (fct == null)
                        {
                            fct = new ForceSummary(st.Player);
                            sum.ThreatenForces.Add(fct);
                        }
                        fct.CloseStrength += AIValuer.GetCombatValue(st);
                    }

                    foreach (UnitStack st in td.DistantThreats)
                    {
                        ForceSummary fct = sum.ThreatenForces.Find((x) => x.OwnerIndex == st.Player.Index);
                        if (fct == null)
                        {
                            fct = new ForceSummary(st.Player);
                            sum.ThreatenForces.Add(fct);
                        }
                        fct.DistantStrength += AIValuer.GetCombatValue(st);
                    }

                    // OwnForce was created by the summary constructor, with the settlement owner
                    // as its owner.
                    ForceSummary fc = sum.OwnForce;
                    foreach (UnitStack st in td.CloseSupport)
                    {
                        // Support stacks of other players are skipped, so OwnForce counts only
                        // this AI player's own stacks.
                        if (st.Player == player)
                        {
                            fc.CloseStrength += AIValuer.GetCombatValue(st);
                        }
                    }
                    foreach (UnitStack st in td.DistantSupport)
                    {
                        if (st.Player == player)
                        {
                            fc.DistantStrength += AIValuer.GetCombatValue(st);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Uses the same test as ModerateThreatFromPlayer, but without the population total.
        /// </summary>
        public int NumSettlementsPlayerCanAttack(Player p)
        {
            int ret = 0;
            foreach (SettlementThreatSummary sum in ThreatsToSettlements)
            {
                if (sum.CanReasonablyBeAttackedBy(p.Index))
                {
                    ret++;
                }
            }
            return ret;
        }

        /// <summary>
        /// Counts settlements that IsThreatenedBy reports for p and returns, through pop, their
        /// combined population as recorded at summary time.
        /// </summary>
        public int ThreatFromPlayer(Player p, out int pop)
        {
            int tpop = 0;
            int ret = 0;
            foreach (SettlementThreatSummary sum in ThreatsToSettlements)
            {
                if (sum.IsThreatenedBy(p.Index))
                {
                    ret++;
                    tpop += sum.Population;
                }
            }
            pop = tpop;
            return ret;
        }

        public int ModerateThreatFromPlayer(Player p, out int pop)
        {
            int tpop = 0;
            int ret = 0;
            foreach (SettlementThreatSummary sum in ThreatsToSettlements)
            {
                if (sum.CanReasonablyBeAttackedBy(p.Index))
                {
                    ret++;
                    tpop += sum.Population;
                }
            }
            pop = tpop;
            return ret;
        }

        /// <summary>
        /// Counts every settlement where p has any threatening stack at all, however weak.
        /// </summary>
        public int SettlementsOtherIsNear(Player p, out int pop)
        {
            int tpop = 0;
            int ret = 0;
            foreach (SettlementThreatSummary sum in ThreatsToSettlements)
            {
                if (sum.AnywhereNear(p.Index))
                {
                    ret++;
                    tpop += sum.Population;
                }
            }
            pop = tpop;
            return ret;
        }

        /// <summary>
        /// Swaps roles by asking the other player's manager how many of its settlements feel
        /// threatened by this player.
        /// </summary>
        public int OurThreatTo(Player otherPlayer, out int pop)
        {
            return otherPlayer.AIPlayer.IntellManager.ThreatFromPlayer(aiPlayer.Player, out pop);
        }

        public int NumSettlementsOfPlayerWeCanAttack(Player p)
        {
            return p.AIPlayer.IntellManager.NumSettlementsPlayerCanAttack(aiPlayer.Player);
        }

        public List<Settlement> SettlementsUnderThreatFrom(Player p)
        {
            List<Settlement> ret = new List<Settlement>();
            foreach (SettlementThreatSummary sum in ThreatsToSettlements)
            {
                if (sum.IsThreatenedBy(p.Index))
                {
                    // Looks the settlement up again by ID and skips IDs that no longer resolve, so
                    // this list can be shorter than the count from ThreatFromPlayer.
                    Settlement set = Settlement.FindFromID(sum.SettlementID, false);
                    if (set != null)
                    {
                        ret.Add(set);
                    }
                }
            }
            return ret;
        }

        public List<Settlement> SettlementsUnderModerateThreatFrom(Player p)
        {
            List<Settlement> ret = new List<Settlement>();
            foreach (SettlementThreatSummary sum in ThreatsToSettlements)
            {
                if (sum.CanReasonablyBeAttackedBy(p.Index))
                {
                    Settlement set = Settlement.FindFromID(sum.SettlementID, false);
                    if (set != null)
                    {
                        ret.Add(set);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Restores the back-reference and guarantees a non-null list after loading.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap)
        {
            aiPlayer = ap;
            if (ThreatsToSettlements == null)
            {
                ThreatsToSettlements = new List<SettlementThreatSummary>();
            }
        }

        public static int GetMilitaryStrength(Player p)
        {
            return AICommonAnalysis.GetMilitaryStrength(p);
        }

        public static int GetEconomicStrength(Player p)
        {
            return AICommonAnalysis.GetEconomicStrength(p);
        }

        /// <summary>
        /// Snapshot of one settlement that keeps its ID and population at summary time rather than
        /// a live reference.
        /// </summary>
        public class SettlementThreatSummary
        {
            public int SettlementID;

            public int Population;

            public ForceSummary OwnForce;

            public List<ForceSummary> ThreatenForces = new List<ForceSummary>();

            public SettlementThreatSummary(Settlement set)
            {
                SettlementID = set.UniqueID;
                Population = set.PopManager.TotalPopulation;
                OwnForce = new ForceSummary(set.Owner);
            }

            private SettlementThreatSummary()
            {
            }

            /// <summary>
            /// Threatened when the enemy's close strength at least equals ours, or when close plus
            /// half of distant (integer division) at least equals ours. Example: enemy 10 close and
            /// 40 distant gives 30; ours 20 close and 10 distant gives 25; the first test fails and
            /// the second passes.
            /// </summary>
            public bool IsThreatenedBy(int playerIndex)
            {
                ForceSummary fc = ThreatenForces.Find((x) => x.OwnerIndex == playerIndex);
                if (fc == null)
                {
                    return false;
                }
                if (fc.CloseStrength >= OwnForce.CloseStrength)
                {
                    return true;
                }
                if (fc.CloseStrength + (fc.DistantStrength / 2) >= (OwnForce.CloseStrength + OwnForce.DistantStrength / 2))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// A looser test than IsThreatenedBy: enemy close strength reaching half of ours, or
            /// enemy close plus distant reaching our close strength, while our distant strength is
            /// ignored. With our close strength 40, an enemy close 20 already passes; with our
            /// close strength 0, any listed enemy passes.
            /// </summary>
            public bool CanReasonablyBeAttackedBy(int playerIndex)
            {
                ForceSummary fc = ThreatenForces.Find((x) => x.OwnerIndex == playerIndex);
                if (fc == null)
                {
                    return false;
                }
                if (fc.CloseStrength >= OwnForce.CloseStrength / 2)
                {
                    return true;
                }
                if (fc.CloseStrength + (fc.DistantStrength) >= (OwnForce.CloseStrength))
                {
                    return true;
                }
                return false;
            }

            public bool AnywhereNear(int playerIndex)
            {
                ForceSummary fc = ThreatenForces.Find((x) => x.OwnerIndex == playerIndex);
                return fc != null;
            }
        }

        /// <summary>
        /// Combat values summed for one owner, split into close and distant stacks.
        /// </summary>
        public class ForceSummary
        {
            public int OwnerIndex;

            public int CloseStrength;

            public int DistantStrength;

            public ForceSummary(Player p)
            {
                OwnerIndex = p.Index;
            }

            private ForceSummary()
            {
            }
        }
    }
}
