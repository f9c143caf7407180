using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// The fear in a settlement under attack: each kind of terror lasts some turns, the level is
    /// how many kinds are felt, and the higher the level the likelier the settlement surrenders.
    /// </summary>
    [Serializable]
    public class TerrorTracker
    {
        public enum TerrorEffects { DestroyedCity, TerrorProjectiles, TerrorUnits, Siege, Num }

        /// <summary>
        /// Chance to surrender in a battle for each level of terror.
        /// </summary>
        const float SurrenderChancePerLevel = 0.1f;
        /// <summary>
        /// How far word of a destroyed city spreads, and how long it is feared.
        /// </summary>
        const int DestructionTerrorRange = 8;
        const int DestructionTerrorTurns = 10;

        int[] turnsLeft = new int[(int)TerrorEffects.Num];

        /// <summary>
        /// Set when the settlement gave itself up; it is then spared.
        /// </summary>
        public bool Surrendered { get; set; }

        public bool AffectedByFactor(TerrorEffects e)
        {
            return turnsLeft[(int)e] > 0;
        }

        /// <summary>
        /// The terror lasts at least the given turns; a settlement that comes to feel every kind
        /// (level 4) counts for the achievement.
        /// </summary>
        public void StartTerrorEffect(Settlement set, TerrorEffects e, int turns)
        {
            int before = GetTerrorLevel();
            turnsLeft[(int)e] = Math.Max(turnsLeft[(int)e], turns);
            if (before < 4 && GetTerrorLevel() >= 4)
                Achievement.OnTerrorLevel4(set);
        }

        public int GetTerrorLevel()
        {
            int level = 0;
            foreach (int t in turnsLeft) if (t > 0) level++;
            return level;
        }

        public void Clear()
        {
            Array.Clear(turnsLeft, 0, turnsLeft.Length);
            Surrendered = false;
        }

        /// <summary>
        /// A turn passes; true when the level changed.
        /// </summary>
        public bool Update(Settlement set)
        {
            int before = GetTerrorLevel();
            for (int i = 0; i < turnsLeft.Length; i++)
                if (turnsLeft[i] > 0) turnsLeft[i]--;
            return GetTerrorLevel() != before;
        }

        public static float GetSurrendorChance(Settlement set)
        {
            return set.TerrorTracker.GetTerrorLevel() * SurrenderChancePerLevel;
        }

        /// <summary>
        /// Destroying a settlement that fought on frightens the owner's settlements nearby.
        /// </summary>
        public static void SpreadDestructionTerror(Settlement destroyed, Player destroyer)
        {
            foreach (Settlement s in Settlement.Map.GetAllInRange(destroyed.Square, DestructionTerrorRange))
                if (s != destroyed && s.Owner == destroyed.Owner)
                    s.TerrorTracker.StartTerrorEffect(s, TerrorEffects.DestroyedCity, DestructionTerrorTurns);
        }

        /// <summary>
        /// Destroying a settlement that surrendered shows that surrender does not save a city:
        /// the fear of destruction that made others give up is gone.
        /// </summary>
        public static void ClearDestructionTerror(Settlement destroyed, Player destroyer)
        {
            foreach (Settlement s in Settlement.Settlements)
                if (s.Owner == destroyed.Owner)
                    s.TerrorTracker.turnsLeft[(int)TerrorEffects.DestroyedCity] = 0;
        }
    }
}
