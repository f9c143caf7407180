using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    /// <summary>
    /// One side's account of a war with one opponent: why and when it began, the battles fought
    /// and the settlements and people taken or destroyed on each side.
    /// </summary>
    [Serializable]
    public class WarRecord
    {
        public enum Reason { Attack, AttackOnIntruder, DefensiveAlliance, VassalSupportsLord, VassalRebellion, NobleRebellion, Scenario, TestAndDebug }

        public int PlayerIndex;
        public int OpponentIndex;
        public bool WasAttacker;
        public Reason Cause;
        public int StartTurn;
        public int TurnFinished = -1;
        public int NumBattles;
        public int NumBattlesWon;
        public int NumBattlesLost;
        public int LastBattleTurn = -1;
        public int EnemyKilled;
        public int OwnKilled;
        public List<int> ColoniesTakenIDs = new List<int>();
        public List<int> OwnColoniesTakenIDs = new List<int>();
        public int NumEnemyColoniesDestroyed { get; set; }
        public int OwnNumColoniesDestroyed { get; set; }
        public int EnemyPopulationDestroyed { get; set; }
        public int OwnPopulationDestroyed { get; set; }
        public int TurnLastColonyTaken { get; set; }
        public int TurnLastColonyLost { get; set; }
        /// <summary>
        /// The war that drew this one in (e.g. the lord's war a vassal joined); null if its own.
        /// </summary>
        public WarRecord PrimaryWar;

        WarRecord() { }

        public WarRecord(Player player, Player opponent, bool wasAttacker, Reason reason)
        {
            PlayerIndex = player.Index;
            OpponentIndex = opponent.Index;
            WasAttacker = wasAttacker;
            Cause = reason;
            StartTurn = GameController.CurrentTurn;
            TurnLastColonyTaken = TurnLastColonyLost = -1;
        }

        public void SetPrimaryWar(WarRecord primary)
        {
            PrimaryWar = primary == this ? null : primary;
        }

        /// <summary>
        /// Counts a battle between the two, from the attacker's side when asAttacker.
        /// </summary>
        public void RecordBattleResults(BattleReportData report, bool asAttacker)
        {
            NumBattles++;
            LastBattleTurn = GameController.CurrentTurn;
            bool won = asAttacker ? report.AttackerWon : report.DefenderWon;
            bool lost = asAttacker ? report.DefenderWon : report.AttackerWon;
            if (won) NumBattlesWon++;
            if (lost) NumBattlesLost++;
            foreach (var st in asAttacker ? report.AttackerStacks : report.DefenderStacks)
                foreach (var u in st.Units) {
                    EnemyKilled += u.Kills;
                    OwnKilled += u.Losses;
                }
        }
    }
}
