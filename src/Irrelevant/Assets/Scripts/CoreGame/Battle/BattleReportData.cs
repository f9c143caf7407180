using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// What is kept of a battle for the news and the war records: who fought with which units, how
    /// many each unit killed and lost, and who won.
    /// </summary>
    public class BattleReportData
    {
        public class UnitData
        {
            public int UnitID;
            public string UnitTypeID;
            public int StartingSoldiers;
            public int Kills;
            public int Losses;
            public int LevelsGained;
        }

        public class StackData
        {
            public int StackID;
            public int PlayerID;
            /// <summary>The name of the stack's faction, as the report shows it.</summary>
            public string Name;
            public List<UnitData> Units = new List<UnitData>();
        }

        public readonly string Name;
        public readonly SPos Square;
        public int PrimaryAttackerIndex;
        public int PrimaryDefenderIndex;
        public bool AttackerWon;
        public bool DefenderWon;
        public readonly List<StackData> AttackerStacks = new List<StackData>();
        public readonly List<StackData> DefenderStacks = new List<StackData>();

        public BattleReportData(string name, SPos square)
        {
            Name = name;
            Square = square;
        }

        public void AddStack(UnitStack st, bool attacker)
        {
            List<StackData> list = attacker ? AttackerStacks : DefenderStacks;
            if (list.Exists(x => x.StackID == st.UniqueID && x.PlayerID == st.Player.Index))
                return;
            StackData sd = new StackData { StackID = st.UniqueID, PlayerID = st.Player.Index, Name = st.Player.Faction.FullName };
            foreach (GameUnit gu in st.Units)
                sd.Units.Add(new UnitData { UnitID = gu.UniqueID, UnitTypeID = gu.UnitType.ID, StartingSoldiers = gu.NumLiveElements });
            list.Add(sd);
        }

        /// <summary>Sets the unit's totals so far in this battle; units not in the report are ignored.</summary>
        public void UpdateUnitData(int unitID, bool attacker, int losses, int kills, int levelsGained)
        {
            foreach (StackData sd in attacker ? AttackerStacks : DefenderStacks)
            {
                UnitData ud = sd.Units.Find(x => x.UnitID == unitID);
                if (ud != null)
                {
                    ud.Losses = losses;
                    ud.Kills = kills;
                    ud.LevelsGained = levelsGained;
                    return;
                }
            }
        }
    }
}
