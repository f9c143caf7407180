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

        /// <summary>Any unit may be left to form up; the small value lets every other play come first.</summary>
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            return !Cancelled;
        }

        internal override float GetValueToAssign(BattleUnit u)
        {
            return 1f;
        }

        internal override bool MayProceed()
        {
            return true;
        }

        internal override float FailAmount()
        {
            return 0f;
        }
    }
}
