using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements.SettlementHelpers
{
    /// <summary>
    /// Court effects that settlement production reads, by their index in the effect totals.
    /// </summary>
    public static class GovernmentType
    {
        public enum GovEffect
        {
            RuralProduction = (int)OfficeEffectType.FoodProduction,
        }
    }
}
