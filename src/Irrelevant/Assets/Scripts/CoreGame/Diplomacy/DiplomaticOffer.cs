/*
 * Defines the items a player can put into a diplomatic negotiation, one subclass of OfferItemBase
 * per kind of term. Each item is built against a Negotiation and a demand flag. The constructor
 * uses that flag to fix who gives and who receives. The item then supplies translated label and
 * tooltip text and builds the matching NegotiationItem through GetItemInstance. Before an item is
 * added, ShouldBeEnabled checks it against what the negotiation already holds. Subclasses tune
 * that check with the AllowedOnBothSides, AllowMoreThanOne and CanOfferWhileAtWar hooks and the
 * IsDeclaration flag, or override it with extra rules and then defer to the base.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    /// <summary>
    /// All concrete diplomatic item structures should inherit from this
    /// </summary>
    internal abstract class OfferItemBase
    {
        /// <summary>
        /// The negotiation this item was created for. Several subclasses read its Proposer and
        /// Listener when building tooltip or label text, so the item must not outlive that
        /// negotiation's players.
        /// </summary>
        public Negotiation Negotiation { get; private set; }
        public Player Giver { get; private set; }
        public Player Receiver { get; private set; }
        /// <summary>
        /// Fixed at construction. True means the listener is asked to give, false means the
        /// proposer offers to give.
        /// </summary>
        public bool IsDemand { get; private set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// The concrete NegotiationItem type this entry produces. ShouldBeEnabled matches existing
        /// items against it by exact runtime type, so an item of a derived type would not count as
        /// a duplicate.
        /// </summary>
        protected abstract Type InstanceType { get; }
        public OfferItemBase(Negotiation neg, bool isDemand)
        {
            this.Negotiation = neg;
            this.IsDemand = isDemand;

            // A demand reverses the flow. With proposer P and listener L, demanding gives Giver=L
            // and Receiver=P, while offering gives Giver=P and Receiver=L. GetItemInstance passes
            // these on unchanged.
            if (isDemand)
            {
                this.Giver = neg.Listener;
                this.Receiver = neg.Proposer;
            }
            else
            {
                this.Giver = neg.Proposer;
                this.Receiver = neg.Listener;
            }
        }

        /// <summary>
        /// The base returns null; every subclass in this file overrides it to build its own
        /// negotiation item from Giver, Receiver and its stored settings.
        /// </summary>
        public virtual NegotiationItem GetItemInstance() { return null; }

        public abstract string Text { get; }
        public abstract string ToolTipText { get; }

        public virtual bool IsOpinion()
        {
            return false;
        }
        public virtual bool IsDeclaration() { return false; }
        /// <summary>
        /// Runs a fixed order of gates and returns false at the first one that fails. The gates
        /// are: any declaration on the offer side, war without peace, any opinion item, an opinion
        /// or declaration added to a non-empty negotiation, and finally duplicate or opposite-side
        /// copies of the same item type. Overrides in subclasses add their own rules first and then
        /// call this.
        /// </summary>
        public virtual bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Only the offered list is searched here; while a declaration is being offered,
            // nothing else can be added.
            if (neg.OfferExists(x => x.IsDeclaration)) return false;
            // During war, an item whose CanOfferWhileAtWar is false is only allowed once a peace
            // item sits on either side. For example, OfferRevealCapital stays disabled until an
            // OfferPeace has produced a NegotiationMakePeace entry.
            if (neg.Listener.Relations.AtWar(neg.Proposer)) if (!this.CanOfferWhileAtWar(neg))
                {
                    bool mkPeaceExists = neg.DemandExists(x => x.GetType() == typeof(NegotiationMakePeace));
                    if (!mkPeaceExists) mkPeaceExists = neg.OfferExists(x => x.GetType() == typeof(NegotiationMakePeace));
                    if (!mkPeaceExists) return false;
                }

            // These checks ask the negotiation items already present, not this entry, whether they
            // are opinions. A single opinion on either side locks the whole negotiation against
            // further items.
            foreach (var i in neg.ItemsDemanded)
            {
                if (i.IsOpinion())
                {
                    return false;
                }
            }

            foreach (var i in neg.ItemsOffered)
            {
                if (i.IsOpinion())
                {
                    return false;
                }
            }

            // An opinion or declaration must be the only content, so it is refused as soon as the
            // negotiation holds anything.
            if (this.IsOpinion() || this.IsDeclaration())
                if (neg.HasItems)
                    return false;

            // Exact type comparison against InstanceType; subclasses of that type are not matched.
            Predicate<NegotiationItem> p = x => x.GetType() == this.InstanceType;

            // One-sided types cannot appear on both sides, and may appear once per side unless
            // AllowMoreThanOne. For example, with a NegotiationSinglePayment already offered,
            // demanding one fails on the OfferExists check, and offering a second fails on the
            // duplicate check.
            if (!this.AllowedOnBothSides)
            {
                if (asDemand)
                {
                    if (neg.OfferExists(p)) return false;
                    if (!this.AllowMoreThanOne)
                        if (neg.DemandExists(p)) return false;
                }
                else
                {
                    if (neg.DemandExists(p)) return false;
                    if (!this.AllowMoreThanOne)
                        if (neg.OfferExists(p)) return false;
                }
            }
            else
            {
                // Two-sided types skip the opposite-side test and only guard against a second copy
                // on the item's own side. That side is taken from the IsDemand value fixed at
                // construction rather than from the asDemand argument.
                if (!this.AllowMoreThanOne)
                    if (this.IsDemand)
                    {
                        if (neg.DemandExists(p)) return false;
                    }
                    else
                    {
                        if (neg.OfferExists(p)) return false;
                    }
            }
            return true;
        }
        /// <summary>
        /// Defaults are false for all three hooks: one side only, at most one copy, and blocked
        /// during war unless peace is also on the table.
        /// </summary>
        protected virtual bool AllowedOnBothSides { get { return false; } }
        protected virtual bool AllowMoreThanOne { get { return false; } }
        protected virtual bool CanOfferWhileAtWar(Negotiation neg) { return false; }
    }
    internal class OfferRegularPayment : OfferItemBase
    {
        /// <summary>
        /// int.MaxValue is the sentinel for a payment with no end; the label and tooltip switch to
        /// their ongoing wording for it.
        /// </summary>
        public int NumTurns = 0;

        public OfferRegularPayment(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }
        public override string Text
        {
            get
            {
                if (this.NumTurns == int.MaxValue)
                    return TextManager.Translate("DIP Regular Payment Ongoing");
                else
                    return TextManager.TranslateFormatted("DIP Regular Payment", this.NumTurns);
            }
        }
        public override string ToolTipText
        {
            get
            {
                if (this.NumTurns == int.MaxValue)
                    return TextManager.Translate(this.IsDemand ? "TT DI Demand Ongoing Payment" : "TT DI Offer Ongoing Payment");
                else
                    return TextManager.TranslateFormatted(this.IsDemand ? "TT DI Demand Limited Payment" : "TT DI Offer Limited Payment", this.NumTurns);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationRegularPayment);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            // The literal 100 is passed through as the first constructor argument; only NumTurns
            // comes from this entry.
            return new NegotiationRegularPayment(100, NumTurns, Giver, Receiver);
        }

    }
    internal class OfferSinglePayment : OfferItemBase
    {
        public OfferSinglePayment(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Single Payment");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Single Payment" : "TT DI Offer Single Payment");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationSinglePayment);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationSinglePayment(100, Giver, Receiver);
        }
        /// <summary>
        /// Allowed during war, so the war gate in the base check does not require a peace item for
        /// it.
        /// </summary>
        protected override bool CanOfferWhileAtWar(Negotiation neg)
        {
            return true;
        }

    }
    internal class OfferPeace : OfferItemBase
    {
        public int NumTurns = 0;

        /// <summary>
        /// NumTurns drives both the label choice and the peace item's duration.
        /// </summary>
        public OfferPeace(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }
        public override string Text
        {
            get
            {
                // A term equal to GeneralRules.AgreementTermShort still uses the short label; only
                // longer terms get the long one.
                return TextManager.TranslateFormatted(this.NumTurns <= GeneralRules.AgreementTermShort ? "DIP Offer Peace Short" : "DIP Offer Peace Long", this.NumTurns);
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Offer Peace", this.NumTurns);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                // This is the type the base war gate looks for, so adding this item unlocks the
                // other war-restricted items.
                return typeof(NegotiationMakePeace);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationMakePeace(NumTurns, Giver, Receiver);
        }
        /// <summary>
        /// Peace must be addable during war, otherwise the war gate could never be satisfied.
        /// </summary>
        protected override bool CanOfferWhileAtWar(Negotiation neg)
        {
            return true;
        }
    }
    internal class OfferDeclareWar : OfferItemBase
    {
        public OfferDeclareWar(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        /// <summary>
        /// Marks the item as a declaration. The base check then allows it only into an empty
        /// negotiation, and once it is offered, no further items can be added.
        /// </summary>
        public override bool IsDeclaration()
        {
            return true;
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Declare War");
            }
        }
        public override string ToolTipText
        {
            get
            {
                // The tooltip explains the refusal when DipHelper finds an overlord holding a
                // non-aggression pact between the two sides. This is the same test that disables
                // the item in ShouldBeEnabled.
                if (DipHelper.GetHighestOverlordHaveNAPactWith(this.Negotiation.Proposer, this.Negotiation.Listener) != null)
                    return TextManager.Translate("TT DI Cannot Declare War OV Pact");
                else
                    return TextManager.Translate("TT DI Offer Declare War");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationDeclareWar);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationDeclareWar(Giver, Receiver);
        }

        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Checked before the base rules so that a war declaration is refused outright when
            // either list is non-empty.
            if (neg.NumItemsOffered > 0 || neg.NumItemsDemanded > 0) return false;
            // A pact found through the overlord chain blocks declaring war even when the two
            // players have no direct pact.
            if (DipHelper.GetHighestOverlordHaveNAPactWith(neg.Proposer, neg.Listener) != null) return false;

            return base.ShouldBeEnabled(neg, asDemand);
        }

    }
    internal class OfferNonAggression : OfferItemBase
    {
        public int NumTurns = 0;

        public OfferNonAggression(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }
        public override string Text
        {
            get
            {
                return TextManager.TranslateFormatted("DIP Non Aggression Treaty", this.NumTurns);
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Offer Non Aggression", this.NumTurns);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationNonAggression);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationNonAggression(NumTurns, Giver, Receiver);
        }
        /// <summary>
        /// Static helper for callers choosing which items to list; it only rules the treaty out
        /// during war. The instance check already blocks it in war unless peace is present.
        /// </summary>
        public static bool Include(Negotiation neg)
        {
            if (neg.Proposer.Relations.AtWar(neg.Listener)) return false;

            return true;
        }
    }
    internal class OfferRevealCapital : OfferItemBase
    {
        public OfferRevealCapital(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Reveal Capital");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Reveal Capital" : "TT DI Offer Reveal Capital");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationRevealCapital);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationRevealCapital(Giver, Receiver);
        }
        /// <summary>
        /// Can be both offered and demanded in one negotiation, but at most once per side.
        /// </summary>
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

    }
    internal class OfferDefensiveAlliance : OfferItemBase
    {
        public int NumTurns = 0;
        /// <summary>
        /// The base hooks are left at their defaults, so an alliance appears on one side only,
        /// once, and not during war without peace.
        /// </summary>
        public OfferDefensiveAlliance(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }
        public override string Text
        {
            get
            {
                return TextManager.TranslateFormatted("DIP Defensive Alliance", this.NumTurns);
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Offer Defensieve Alliance", this.NumTurns);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationDefensiveAlliance);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationDefensiveAlliance(Giver, Receiver, NumTurns);
        }


    }
    internal class OfferBecomeVassal : OfferItemBase
    {
        public OfferBecomeVassal(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Become Vassal");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Become Vassal" : "TT DI Offer Become Vassal");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationBecomeVassal);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            // IsDemand is forwarded because the vassal item receives the side flag directly as
            // well as the Giver and Receiver pair.
            return new NegotiationBecomeVassal(this.Giver, this.Receiver, this.IsDemand);
        }
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Vassalage and recognizing an emperor are mutually exclusive; either one on either
            // side blocks adding this item.
            if (neg.OfferExists(x => x is NegotiationRecognizeEmperor)) return false;
            if (neg.DemandExists(x => x is NegotiationRecognizeEmperor)) return false;

            return base.ShouldBeEnabled(neg, asDemand);
        }
        /// <summary>
        /// Vassalage can be negotiated during war without a peace item.
        /// </summary>
        protected override bool CanOfferWhileAtWar(Negotiation neg)
        {
            return true;
        }
    }
    internal class OfferRecognizeEmperor : OfferItemBase
    {
        public OfferRecognizeEmperor(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Recognize Emperor");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Recognize Emperor" : "TT DI Offer Recognize Emperor");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationRecognizeEmperor);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationRecognizeEmperor(this.Giver, this.Receiver, this.IsDemand);
        }

        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // The mirror of the check in OfferBecomeVassal: an existing vassal item on either side
            // disables this one.
            if (neg.OfferExists(x => x is NegotiationBecomeVassal)) return false;
            if (neg.DemandExists(x => x is NegotiationBecomeVassal)) return false;

            return base.ShouldBeEnabled(neg, asDemand);
        }

    }
    internal class OfferAttackPlayer : OfferItemBase
    {
        /// <summary>
        /// An index into Player.Players, not a player reference; Target resolves it again on every
        /// access.
        /// </summary>
        int targetIndex;
        int withinTurns;
        public OfferAttackPlayer(Negotiation neg, bool demand, int target, int turns)
            : base(neg, demand)
        {
            this.targetIndex = target;
            this.withinTurns = turns;
        }
        public Player Target
        {
            get
            {
                return Player.Players[this.targetIndex];
            }
        }
        public override string Text
        {
            get
            {
                // The faction name is inserted with string.Format around the translated text
                // rather than through TranslateFormatted.
                return string.Format(TextManager.Translate("DIP Attack Player"), this.Target.Faction.FullName);
            }
        }
        public override string ToolTipText
        {
            get
            {
                // The tooltip shows only the deadline in turns; the target appears in the label
                // text instead.
                return TextManager.TranslateFormatted(this.IsDemand ? "TT DI Demand Attack Player" : "TT DI Offer Attack Player", this.withinTurns);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationAttackPlayer);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationAttackPlayer(this.Target, withinTurns, this.Giver, this.Receiver); 
        }
        /// <summary>
        /// Two-sided, so each side can hold one attack request. Several attacks on different
        /// targets on the same side still count as duplicates, because the check compares only the
        /// item type.
        /// </summary>
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }
    }
    internal class OfferRevealEnemyLocations : OfferItemBase
    {
        public OfferRevealEnemyLocations(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Info About Enemies");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Enemy Information" : "TT DI Offer Enemy Information");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationEnemyLocations);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            // IsDemand is forwarded to the item in addition to Giver and Receiver.
            return new NegotiationEnemyLocations(Giver, Receiver, IsDemand);
        }
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }
    }
    internal class OfferGiveSettlement : OfferItemBase
    {
        /// <summary>
        /// Only the settlement's unique ID is stored. The Settlement property looks the object up
        /// again through Settlement.FindFromID whenever text or an item is needed.
        /// </summary>
        protected int _settlementID;
        public OfferGiveSettlement(Negotiation neg, bool demand, Settlement set)
            : base(neg, demand)
        {
            this._settlementID = set.UniqueID;
        }
        public override string Text
        {
            get
            {
                return TextManager.TranslateFormatted("DIP Offer Settlement", this.Settlement.Name);
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Settlement" : "TT DI Offer Settlement");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationGiveSettlement);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationGiveSettlement(Giver, Receiver, IsDemand, Settlement);
        }
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

        public Settlement Settlement
        {
            get
            {
                // Both Text and GetItemInstance go through this lookup, so they read whatever
                // FindFromID returns for the ID at that moment.
                return Settlement.FindFromID(_settlementID, false);
            }
        }

        /// <summary>
        /// Several settlements may be traded on one side; the ShouldBeEnabled override narrows this
        /// to distinct settlements.
        /// </summary>
        protected override bool AllowMoreThanOne
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Rejects the same settlement twice on the side being added to, comparing SettlementID on
        /// existing items. For example, offering settlement 7 and then offering settlement 7 again
        /// returns false, while adding settlement 8 passes on to the base rules.
        /// </summary>
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            if (!asDemand)
            {
                NegotiationItem existingItem = neg.FindOfferItem(x => x is NegotiationGiveSettlement && ((NegotiationGiveSettlement)x).SettlementID == this._settlementID);
                if (existingItem != null) return false;
            }
            else
            {
                NegotiationItem existingItem = neg.FindDemandItem(x => x is NegotiationGiveSettlement && ((NegotiationGiveSettlement)x).SettlementID == this._settlementID);
                if (existingItem != null) return false;
            }

            return base.ShouldBeEnabled(neg, asDemand);
        }
    }
    internal class DeclareTradeEmbargo : OfferItemBase
    {
        public DeclareTradeEmbargo(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        /// <summary>
        /// Like a war declaration, an embargo must stand alone in the negotiation.
        /// </summary>
        public override bool IsDeclaration()
        {
            return true;
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Trade Embargo");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Offer Trade Embargo");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationTradeEmbargo);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationTradeEmbargo(Giver, Receiver);
        }
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Refuses the embargo as soon as either list holds an item, ahead of the base rules.
            if (neg.NumItemsOffered > 0 || neg.NumItemsDemanded > 0) return false;

            return base.ShouldBeEnabled(neg, asDemand);
        }
    }
    internal class LiftTradeEmbargo : OfferItemBase
    {
        /// <summary>
        /// The initializer is replaced by the constructor argument; Turns is shown in the tooltip
        /// and passed to the lift item.
        /// </summary>
        public int Turns = 100;

        public LiftTradeEmbargo(Negotiation neg, bool demand, int turns)
            : base(neg, demand)
        {
            this.Turns = turns;
        }
        public override string Text
        {
            get
            {
                // The label key depends on the side, whereas the tooltip key does not.
                return TextManager.Translate(this.IsDemand ? "DIP Demand Lift Trade Embargo" : "DIP Offer Lift Trade Embargo");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Lift Trade Embargo", this.Turns);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationLiftTradeEmbargo);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationLiftTradeEmbargo(Giver, Receiver, Turns);
        }
    }
    internal class Ultimatum : OfferItemBase
    {
        public Ultimatum(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Ultimatum");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Ultimatum");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationUltimatum);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationUltimatum(Giver, Receiver);
        }
        /// <summary>
        /// An ultimatum is only available once at least one demand exists, so it always accompanies
        /// something asked of the listener.
        /// </summary>
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            if (neg.NumItemsDemanded == 0) return false;
            return base.ShouldBeEnabled(neg, asDemand);
        }
    }
    internal class AskFavor : OfferItemBase
    {
        public AskFavor(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Ask Favor");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Ask Favor");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationAskFavor);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationAskFavor(Giver, Receiver);
        }
        /// <summary>
        /// Like the ultimatum, asking a favour needs at least one existing demand.
        /// </summary>
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            if (neg.NumItemsDemanded == 0) return false;

            return base.ShouldBeEnabled(neg, asDemand);
        }
    }
    internal class OfferMilitarySupport : OfferItemBase
    {
        public OfferMilitarySupport(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Military Support");
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(IsDemand ? "TT DI Demand Military Support" : "TT DI Offer Military Support");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationMilitarySupport);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationMilitarySupport(Giver, Receiver);
        }
        /// <summary>
        /// Each side can hold one support item; a second on the same side is refused by the type
        /// match.
        /// </summary>
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

    }
    internal class OfferTroops : OfferItemBase
    {
        /// <summary>
        /// The stack is held by reference, so its description and the built item reflect its state
        /// when they are read.
        /// </summary>
        UnitStack stack;
        public OfferTroops(Negotiation neg, bool demand, UnitStack st)
            : base(neg, demand)
        {
            this.stack = st;
        }
        public override string Text
        {
            get
            {
                return GameTextHelper.GetShortStackDescription(this.stack);
            }
        }
        public override string ToolTipText
        {
            get
            {
                // The tooltip is built for whichever party is the local human: the proposer if it
                // is local human, otherwise the listener.
                return ToolTipHelper.GetToolTipForOffereedStack(stack, this.Negotiation.Proposer.IsLocalHuman ? this.Negotiation.Proposer : this.Negotiation.Listener);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationGiveUnits);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationGiveUnits(Giver, Receiver, this.IsDemand, stack);
        }
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Several stacks may be offered or demanded, on either side; no check here stops the same
        /// stack from being added twice.
        /// </summary>
        protected override bool AllowMoreThanOne
        {
            get
            {
                return true;
            }
        }

    }
    internal class OfferRecruitmentRights : OfferItemBase
    {
        /// <summary>
        /// A null settlement means recruitment anywhere, which selects the generic label and
        /// tooltip keys.
        /// </summary>
        Settlement settlement;
        int turns;
        public OfferRecruitmentRights(Negotiation neg, bool demand, Settlement set, int numTurns)
            : base(neg, demand)
        {
            this.settlement = set;
            this.turns = numTurns;
        }
        public override string Text
        {
            get
            {
                if (this.settlement == null)
                    return TextManager.Translate("DIP Offer Recruitment Anywhere");
                else
                    return this.settlement.Name;
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.settlement == null ? "TT DI Offer Recruitment Anywhere" : "TT DI Offer Recruitment");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationAllowRecruitment);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationAllowRecruitment(Giver, Receiver, this.settlement, this.turns);
        }
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Multiple grants are allowed on both sides; nothing here compares settlements between
        /// entries.
        /// </summary>
        protected override bool AllowMoreThanOne
        {
            get
            {
                return true;
            }
        }

    }
    internal class OfferMarriageAlliance : OfferItemBase
    {
        /// <summary>
        /// Both court characters are kept, and Text and ToolTipText choose between them depending
        /// on which party is the local human.
        /// </summary>
        CourtCharacter proposerChar;
        CourtCharacter listenerChar;

        public OfferMarriageAlliance(Negotiation neg, bool demand, CourtCharacter propChar, CourtCharacter listenChar)
            : base(neg, demand)
        {
            this.proposerChar = propChar;
            this.listenerChar = listenChar;
        }
        public override string Text
        {
            get
            {
                // When the listener is local human, the listener's character is described,
                // otherwise the proposer's.
                CourtCharacter c = this.Negotiation.Listener.IsLocalHuman ? listenerChar : proposerChar;

                // Roles are tested in order: leader, then heir. Next comes a character who has a
                // Parent relationship to a faction leader. The last key is the fallback for anyone
                // else.
                if (c.Role == CourtCharacter.CharacterRole.FactionLeader)
                    return TextManager.Translate("DIP Marriage Alliance Leader");
                else if (c.Role == CourtCharacter.CharacterRole.FactionHeir)
                    return TextManager.Translate("DIP Marriage Alliance Heir");
                else if (c.Relationships.Exists(x => x.Character.Role == CourtCharacter.CharacterRole.FactionLeader && x.RelationType == CourtCharacter.Relation.Parent))
                    return TextManager.Translate("DIP Marriage Alliance Daughter");
                else
                    return TextManager.Translate("DIP Marriage Alliance Sister");
            }
        }
        public override string ToolTipText
        {
            get
            {
                CourtCharacter owner = this.Negotiation.Listener.IsLocalHuman ? listenerChar : proposerChar;
                // Owner and offered always come from opposite sides. For example, if the listener
                // is local human, owner is listenerChar and offered is proposerChar.
                CourtCharacter offered = this.Negotiation.Listener.IsLocalHuman ? proposerChar : listenerChar;

                return TextManager.TranslateFormatted("TT DI Marriage Alliance", owner.Name, offered.Name);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationMarriageAlliance);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            // The item receives the characters by negotiation role (proposer, listener),
            // independent of Giver and Receiver.
            return new NegotiationMarriageAlliance(Giver, Receiver, this.proposerChar, this.listenerChar);
        }
    }
    internal class OfferCapabilityItem : OfferItemBase
    {
        Capability cap;
        public OfferCapabilityItem(Negotiation neg, bool demand, Capability cp)
            : base(neg, demand)
        {
            this.cap = cp;
        }
        public override string Text
        {
            get
            {
                // The label key is formed by prefixing the capability's ability ID with "CAP ", so
                // every ability ID needs a matching translation entry.
                return TextManager.Translate("CAP " + this.cap.Ability.ID);
            }
        }
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Offer Capability Item");
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationGiveCapabilityItem);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationGiveCapabilityItem(Giver, Receiver, this.cap);
        }
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Several capability items may be given by either side.
        /// </summary>
        protected override bool AllowMoreThanOne
        {
            get
            {
                return true;
            }
        }
    }
    internal class OfferReturnPrisoners : OfferItemBase
    {
        public OfferReturnPrisoners(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }
        /// <summary>
        /// Returning prisoners is allowed during war without a peace item.
        /// </summary>
        protected override bool CanOfferWhileAtWar(Negotiation neg)
        {
            return true;
        }

        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Return Prisoners");
            }
        }
        public override string ToolTipText
        {
            get
            {
                // Lists the prisoners returned by CharacterHelper for this Giver and Receiver, so
                // the tooltip shows the actual names involved.
                List<CourtCharacter> prisoners = CharacterHelper.GetPrisonersHeld(Giver, Receiver);

                string list = string.Empty;
                // Names are separated by newlines with none after the last. For example, two
                // prisoners A and B give "A\nB". An empty list yields an empty string in the
                // translated text.
                for (int i = 0; i < prisoners.Count; i++)
                {
                    list += prisoners[i].Name;
                    if (i != prisoners.Count - 1)
                        list += "\n";
                }

                return TextManager.TranslateFormatted("TT DI Return Prisoners", list);
            }
        }
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationReturnPrisoners);
            }
        }
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationReturnPrisoners(this.Giver, this.Receiver);
        }
        /// <summary>
        /// Both sides may return prisoners in the same negotiation, once each.
        /// </summary>
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }

    }
}
