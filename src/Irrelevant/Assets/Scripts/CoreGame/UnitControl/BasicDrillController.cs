namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>The drill of a unit in a block or multi-block formation, as DrillControllerBase does it.</summary>
    public class BasicDrillController : DrillControllerBase
    {
        public BasicDrillController(GameUnit gu) : base(gu)
        {
        }
    }
}
