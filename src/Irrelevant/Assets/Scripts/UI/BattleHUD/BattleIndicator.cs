using Irrelevant.Assets.Scripts.CoreGame.Battle;

namespace Irrelevant.Assets.Scripts.UI.BattleHUD
{
    /// <summary>
    /// The on-screen marker of a battle: the share of strength each side still has and the hits
    /// each side took since it was last shown.
    /// </summary>
    public class BattleIndicator
    {
        public readonly BattleInstance Battle;
        /// <summary>Hits taken per alliance (0 defenders, 1 attackers).</summary>
        public readonly int[] Hits = new int[2];
        /// <summary>The attackers' share of the total current strength, 0 to 1.</summary>
        public float AttackerShare = 0.5f;

        public BattleIndicator(BattleInstance battle)
        {
            Battle = battle;
            StrengthChanged();
        }

        public void Hit(int alliance)
        {
            Hits[alliance]++;
        }

        public void StrengthChanged()
        {
            if (Battle.Attackers == null || Battle.Defenders == null)
                return;
            float total = Battle.Attackers.CurrentStrength + Battle.Defenders.CurrentStrength;
            AttackerShare = total > 0f ? Battle.Attackers.CurrentStrength / total : 0.5f;
        }
    }
}
