namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Form-up play only records its units; it never issues movement orders, so assigned units keep
    /// whatever orders they already have.
    /// </summary>
    public class PlayOptionFormUp : PlayOption
    {
        public PlayOptionFormUp()
            : base(PlayType.FormUp)
	    {
	    }

        internal override void OrderUnits()
        {
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);

            bu.AssignedTo = this;
        }
    }
}
