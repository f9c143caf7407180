namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// The court effects that combat reads. GovernmentEffects is the base of a player's
    /// OfficeEffectsManager: Effects holds the totals, indexed by OfficeEffectType.
    /// </summary>
    public static class Government
    {
        public enum EffectType
        {
            CombatBonus = (int)OfficeEffectType.MeleeCombat,
            InfantryCombatBonus = (int)OfficeEffectType.InfantryCombat,
            MounterCombatBonus = (int)OfficeEffectType.MountedCombat,
        }

        public class GovernmentEffects
        {
            public float[] Effects;
        }
    }
}
