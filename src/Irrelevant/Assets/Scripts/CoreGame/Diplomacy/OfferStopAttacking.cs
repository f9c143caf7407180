namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.Data_Management;

    /// <summary>
    /// Offer to stop attacking a player.
    /// By default the owner demands this, but it can also go the other way around
    /// if both ask for it.
    /// </summary>
    class OfferStopAttacking : OfferItemBase
    {
        /// <summary>
        /// The player to be left alone, used both for the label and for the agreement; a null
        /// player fails only when Text is read.
        /// </summary>
        Player target;

        /// <summary>Constructor.</summary>
        /// <param name="neg">Parent.</param>
        /// <param name="demand"><c>true</c> if the owner of the object demands this</param>
        /// <param name="p">Player to stop attacking</param>
        public OfferStopAttacking(Negotiation neg, bool demand, Player p) :
            base(neg, demand)
        {
            target = p;
        }

        /// <summary>
        /// Text visible on the offer.
        /// </summary>
        public override string Text
        {
            get
            {
                // Reads through Faction, so the target must have a faction at the time the offer
                // is drawn.
                return TextManager.TranslateFormatted("DIP Stop Attacking", target.Faction.ShortName);
            }
        }

        /// <summary>
        /// Tooltip text visible on the offer.
        /// </summary>
        public override string ToolTipText
        {
            get
            {
                // Uses plain Translate because this tooltip takes no arguments, unlike the label.
                return TextManager.Translate("TT DI Stop Attackings");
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
                return typeof(NegotiationStopAttacking);
            }
        }

        /// <summary>
        /// Get a negotiation class out of this offer.
        /// </summary>
        /// <returns>A negotiation class instance.</returns>
        public override NegotiationItem GetItemInstance()
        {
            // Giver and Receiver come from the base, so whoever ends up bound depends on the
            // demand flag given at construction.
            return new NegotiationStopAttacking(Giver, Receiver, target);
        }

        /// <summary>
        /// Both sides can demand or give this.
        /// </summary>
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Allow this multiple time.
        /// </summary>
        protected override bool AllowMoreThanOne
        {
            get
            {
                // Unlike the attack offer, several of these may share one negotiation, presumably
                // one for each target player.
                return true;
            }
        }
    }
}
