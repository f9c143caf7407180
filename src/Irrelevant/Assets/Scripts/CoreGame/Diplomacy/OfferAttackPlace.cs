namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using Irrelevant.Assets.Scripts.Data_Management;

    /// <summary>
    /// Offer to attack a place.
    /// By default the owner demands this, but it can also go the other way around
    /// if both ask for it.
    /// </summary>
    class OfferAttackPlace : OfferItemBase
    {
        /// <summary>
        /// Kept to build the agreement item and the texts; neither is checked here, so a null
        /// settlement fails only when Text is read.
        /// </summary>
        Settlement settlement;
        /// <summary>
        /// Passed unchanged to the agreement and shown only in the tooltip; zero or negative values
        /// are not rejected here.
        /// </summary>
        int numTurns;

        /// <summary>Constructor.</summary>
        /// <param name="neg">Parent.</param>
        /// <param name="demand"><c>true</c> if the owner of the object demands this</param>
        /// <param name="set">Settlement to attack</param>
        /// <param name="turns">For how many turn to attack</param>
        public OfferAttackPlace(Negotiation neg, bool demand, Settlement set, int turns) :
            base(neg, demand)
        {
            settlement = set;
            numTurns = turns;
        }

        /// <summary>
        /// Text visible on the offer.
        /// </summary>
        public override string Text
        {
            get
            {
                // The label names the settlement while the tooltip carries the turn count, so each
                // translation key expects a different argument.
                return TextManager.TranslateFormatted("DIP Attack Settlement", settlement.Name);
            }
        }

        /// <summary>
        /// Tooltip text visible on the offer.
        /// </summary>
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Attack Settlement", numTurns);
            }
        }

        /// <summary>
        /// Class instantiated with <see cref="GetItemInstance"/> function.
        /// </summary>
        protected override System.Type InstanceType
        {
            get
            {
                // Return our negotiation class
                return typeof(NegotiationAttackPlace);
            }
        }

        /// <summary>
        /// Get a negotiation class out of this offer.
        /// </summary>
        /// <returns>A negotiation class instance.</returns>
        public override NegotiationItem GetItemInstance()
        {
            // Giver and Receiver come from the base, which depends on the demand flag, so the same
            // offer can bind either side to attack.
            return new NegotiationAttackPlace(Giver, Receiver, settlement, numTurns);
        }

        /// <summary>
        /// Both sides can demand or give this.
        /// </summary>
        protected override bool AllowedOnBothSides
        {
            get
            {
                // Lets the offer sit on either side of the table, matching the demand flag passed
                // to the constructor.
                return true;
            }
        }
    }
}
