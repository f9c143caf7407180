/*
 * Battle tuning values, held as static fields that can be read anywhere without an instance.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    static class BattleRules
    {
        public static int RangeEnemyUnitBlocksBreachAssault = 40;

        public static float SettlementFoulingClearence = 30f;
        public static float SettlementCornerPathClearance = 15f;
    }
}
