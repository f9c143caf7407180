using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// A player's statistics. Counted stats (battles, kills, founding) are added to as things
    /// happen; measured stats (settlements, population, units, soldiers) are taken from the game.
    /// StoreStartOfTurn keeps every stat's value at the start of each turn.
    /// </summary>
    [Serializable]
    public class StatsRecorder
    {
        public enum Stat
        {
            Settlements, OwnPopulation, NumberOfUnits, NumSoldiers,
            BattlesFought, BattlesWon, BattlesLost, EnemySoldiersKilled, OwnSoldiersKilled, EnemyCiviliansKilled, SettlementsFounded,
            Num
        }

        int playerIdx;
        int firstTurn;
        int[] counters = new int[(int)Stat.Num];
        /// <summary>
        /// One row per stored turn, from firstTurn on.
        /// </summary>
        List<int[]> history = new List<int[]>();

        StatsRecorder() { }

        public StatsRecorder(Player p) : this(p, GameController.CurrentTurn) { }

        public StatsRecorder(Player p, int turn)
        {
            playerIdx = p.Index;
            firstTurn = turn;
        }

        static bool IsMeasured(Stat s)
        {
            return s <= Stat.NumSoldiers;
        }

        /// <summary>
        /// The value now.
        /// </summary>
        public int GetValue(Stat s)
        {
            if (!IsMeasured(s)) return counters[(int)s];
            Player p = Player.Players[playerIdx];
            int v = 0;
            switch (s) {
                case Stat.Settlements: return Settlement.NumSettlements(p);
                case Stat.OwnPopulation:
                    foreach (Settlement set in Settlement.OfPlayer(p)) v += set.PopManager.TotalPopulation;
                    return v;
                case Stat.NumberOfUnits:
                    foreach (UnitStack st in UnitStack.Stacks) if (st.Player == p) v += st.NumUnits;
                    return v;
                default:
                    foreach (UnitStack st in UnitStack.Stacks)
                        if (st.Player == p)
                            foreach (GameUnit gu in st.Units) v += gu.NumLiveElements;
                    return v;
            }
        }

        /// <summary>
        /// The value stored at the start of this turn, or the value now before any was stored.
        /// </summary>
        public int GetLatestValue(Stat s)
        {
            if (history.Count == 0) return GetValue(s);
            return history[history.Count - 1][(int)s];
        }

        /// <summary>
        /// The values stored at the start of each turn, oldest first.
        /// </summary>
        public List<int> GetHistory(Stat s)
        {
            return history.ConvertAll(row => row[(int)s]);
        }

        public void AddToValue(Stat s, int amount)
        {
            counters[(int)s] += amount;
        }

        void Store()
        {
            int[] row = new int[(int)Stat.Num];
            for (int i = 0; i < row.Length; i++) row[i] = GetValue((Stat)i);
            // a turn stored twice keeps the later values
            if (history.Count > 0 && firstTurn + history.Count - 1 >= GameController.CurrentTurn)
                history[history.Count - 1] = row;
            else
                history.Add(row);
        }

        public static void StoreStartOfTurn()
        {
            foreach (Player p in Player.Players)
                if (p.Stats != null) p.Stats.Store();
        }
    }
}
