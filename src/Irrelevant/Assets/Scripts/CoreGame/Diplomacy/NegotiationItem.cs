/*
 * Defines the terms that can appear in a diplomatic offer between two players. Each term produces
 * its display and tooltip text, compares itself with another term, reports conflicts and validity,
 * and applies its effect in Execute. The abstract base stores giver and receiver as indexes into
 * Player.Players and resolves the Player objects lazily, so an item can be serialized and then
 * used again. Most Execute methods build obligation objects and register them through
 * Relations.AddObligation. The mutual ones build a pair, link each to the other through
 * RecipricalObligation, and add one to each player's relations.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    /// <summary>
    /// Base for every offer term. Only the player indexes and the editable amount are serialized;
    /// the Player references are rebuilt on first access after loading.
    /// </summary>
    [Serializable]
    public abstract class NegotiationItem
    {
        /// <summary>
        /// Cached Player object, marked NonSerialized, so after deserialization it is null until
        /// Giver is first read.
        /// </summary>
        [NonSerialized]
        private Player _giver;
        /// <summary>
        /// Index into Player.Players kept in step by the Giver setter; this is the value that
        /// survives serialization.
        /// </summary>
        protected int  _giverIndex;
        [NonSerialized]
        private Player _receiver;
        protected int  _receiverIndex;
        /// <summary>
        /// Backing value for EditableAmount. It has meaning only for types whose HasEditableAmount
        /// is true, such as the payment items.
        /// </summary>
        protected int  _editableAmount;

        /// <summary>
        /// Result of comparing this item against another. NEquiv means the two cannot be ranked at
        /// all (different kinds or incomparable terms); Less, Equal and Greater describe this item
        /// relative to the other one.
        /// </summary>
        public enum Comparison { NEquiv, Less, Equal, Greater };
        public abstract string     Text    { get; }
        /// <summary>
        /// The getter refills the cache from _giverIndex when it is null. The setter dereferences
        /// value.Index, so the value assigned must not be null.
        /// </summary>
        public        Player       Giver   { get { if (_giver == null) _giver = Player.Players[_giverIndex]; return _giver; } set { _giver     = value; _giverIndex    = _giver.Index; } }
        /// <summary>
        /// Same lazy lookup and index bookkeeping as Giver, using _receiverIndex.
        /// </summary>
        public        Player       Receiver{ get { if (_receiver == null) _receiver = Player.Players[_receiverIndex]; return _receiver; } set { _receiver = value; _receiverIndex = _receiver.Index; } }

        // NB - Any derived items that are not mutual obligations should return false, which is the default.
        public virtual bool         MutualObligation            { get { return false; } }
        /// <summary>
        /// When false, AllowedInOffer rejects the item while the two negotiating players are at
        /// war, unless the offer already holds a make-peace term.
        /// </summary>
        public virtual bool         AllowedWhileAtWar           { get { return false; } }
        /// <summary>
        /// Base answer is true. Several subclasses return false when both players are human, and
        /// some return false unconditionally.
        /// </summary>
        public virtual bool         CanImpelementImmediatelyInMP    { get { return true; } }
        /// <summary>
        /// True for one-sided acts, here war declarations and trade embargoes.
        /// </summary>
        public virtual bool         IsDeclaration               { get { return false; } }

        /// <summary>
        /// Checks the war state of neg.Proposer and neg.Listener, not of Giver and Receiver. The
        /// isDemand flag plays no part in the base check.
        /// </summary>
        public virtual bool AllowedInOffer(Negotiation neg, bool isDemand)
        {
            if (!AllowedWhileAtWar && DipHelper.AtWar(neg.Proposer, neg.Listener) && 
                !neg.OfferExists(x => x.GetType() == typeof(NegotiationMakePeace)))
                return false;
            return true;
        }

        
        #region  Hagglable interface
        /// <summary>
        /// Marks types whose EditableAmount the player can haggle over; the two payment items are
        /// the ones that return true.
        /// </summary>
        public virtual bool         HasEditableAmount           { get { return false; } }
        public int               EditableAmount              { get { return _editableAmount; } set { _editableAmount = value; } }
        /// <summary>
        /// Returns this same instance, so a counter-offer shares the object with the original
        /// offer. Types with an editable amount override this to return a fresh copy; reaching the
        /// base while HasEditableAmount is true is reported through MyDebug.Error.
        /// </summary>
        public virtual NegotiationItem GetItemForCounterOffer()
        {
            if (HasEditableAmount)
                MyDebug.Error("Diplomacy", "GetItemForCounterOffer for overriden for type with Editable Amount");
            return this;
        }
        #endregion
        #region Opinionable interface
        /// <summary>
        /// Base items are never opinions.
        /// </summary>
        public virtual bool IsOpinion()     {   return false;       }
        #endregion

        /// <summary>
        /// Assigns through the properties, so both the cached Player and its index are set. Neither
        /// player may be null.
        /// </summary>
        public NegotiationItem(Player giver, Player receiver)
        {
            Giver    = giver;
            Receiver = receiver;
        }

        /// <summary>
        /// Parameterless constructor used by the subclasses' protected constructors. The indexes
        /// stay 0 until they are set or deserialized.
        /// </summary>
        protected NegotiationItem()
        {
        }

        public virtual string GetToolTipText()
        {
            return null;
        }

        public abstract void Execute(Negotiation neg);
        /// <summary>
        /// Returns Receiver when p is Giver and Giver otherwise, so a player who is neither side
        /// also gets Giver back.
        /// </summary>
        public Player OtherPlayer(Player p) { return (p==Giver) ? Receiver : Giver; }

        // Returns if these items are mutually exclusive.
        internal virtual bool ConflictsWith(IEnumerable<NegotiationItem> otherItems) { return false; }
        
        // Returns if this item is still valid.  Eg - Capital is no longer in range.
        internal virtual bool StillValid()                                  { return true; }

        // We're comparing two items to see if list1 >= list2, so what call is being made here?
        public abstract Comparison Compare(NegotiationItem other);

    }

    /// <summary>
    /// One-off transfer of money from Giver to Receiver; its amount is editable.
    /// </summary>
    [Serializable]
    class NegotiationSinglePayment : NegotiationItem
    {
        /// <summary>
        /// The amount is held in EditableAmount so the haggling code can change it.
        /// </summary>
        public NegotiationSinglePayment(int amount, Player giver, Player receiver) : base (giver, receiver)     {   EditableAmount = amount; }
        protected NegotiationSinglePayment() 
            : base()
        {
        }

        public override string Text  { get { return TextManager.Translate("NEG Single Payment"); } } 

        /// <summary>
        /// Looks both players up again through Player.Players by index. It spends from the giver
        /// under the Diplomacy expense category, then credits the receiver under the Diplomacy
        /// income source.
        /// </summary>
        public override    void       Execute(Negotiation neg)                { Player.Players[Giver.Index].SpendMoney(ExpenseSummary.Category.Diplomacy, EditableAmount);     
                                                                                Player.Players[Receiver.Index].AddMoney(IncomeSummary.Source.Diplomacy, EditableAmount); }
        public override     bool       HasEditableAmount       { get { return true;    } }
        /// <summary>
        /// Only another single payment can be ranked. Example: this pays 100 and the other pays 50,
        /// so val &lt; EditableAmount gives Greater; both paying 100 gives Equal; the other paying
        /// 150 gives Less.
        /// </summary>
        public override     Comparison Compare(NegotiationItem other)          
        { 
            if (other.GetType() != GetType())
                return Comparison.NEquiv;

            int val = (other as NegotiationSinglePayment).EditableAmount;
            if (val < EditableAmount)
                return Comparison.Greater;
            if (val == EditableAmount)
                return Comparison.Equal;

            return Comparison.Less;
        }

        public override     string      GetToolTipText()                    { return TextManager.Translate("NEG TT Single Payment"); }

        /// <summary>
        /// Builds a new instance so that editing the counter-offer's amount leaves the original
        /// untouched.
        /// </summary>
        public override     NegotiationItem GetItemForCounterOffer()        { return new NegotiationSinglePayment(EditableAmount, Giver, Receiver); }
        /// <summary>
        /// Money may change hands even during war.
        /// </summary>
        public override     bool        AllowedWhileAtWar                   { get { return true; } }
    }

    /// <summary>
    /// Payment of an editable amount repeated over a number of turns, carried out through an
    /// ObligationRegularPayment.
    /// </summary>
    [Serializable]
    class NegotiationRegularPayment : NegotiationItem
    {
        public NegotiationRegularPayment(int amount, int numTurns, Player giver, Player receiver) : base (giver, receiver)     
        {   
            EditableAmount = amount;
            NumTurns       = numTurns;
        }
        protected NegotiationRegularPayment()
            : base()
        {
        }
        
        /// <summary>
        /// Duration of the payment. Int32.MaxValue selects the untimed text in Text.
        /// </summary>
        public int          NumTurns                                        { get; private set; }

        /// <summary>
        /// NumTurns equal to Int32.MaxValue uses the plain text key. Any other count is placed into
        /// the limited text's format string as argument 0, so 10 turns formats that string with 10.
        /// </summary>
        public override string Text  
        { 
            get 
            {   if (NumTurns == Int32.MaxValue)
                    return TextManager.Translate("NEG Regular Payment");
                String multiString = TextManager.Translate("NEG Regular Payment Limited");
                String concat      = String.Format(multiString, NumTurns);
                return concat;
            }
        } 
        /// <summary>
        /// Does not pay anything itself. It registers an obligation on the giver that carries the
        /// amount, the turn count and the originating negotiation.
        /// </summary>
        public override    void     Execute(Negotiation neg)                
        { 
            ObligationRegularPayment reg = new ObligationRegularPayment(EditableAmount, NumTurns, Giver, Receiver, neg);
            Giver.Relations.AddObligation(reg);
        }

        public override     bool     HasEditableAmount       { get { return true;    } }
        /// <summary>
        /// Ranks only when one dimension matches. Same amount of 20: this over 5 turns against 10
        /// turns gives Greater, because fewer turns is checked first. Same 10 turns: 30 against 20
        /// gives Greater. When amount and turns both differ the result is NEquiv.
        /// </summary>
        public override     NegotiationItem.Comparison Compare(NegotiationItem other)          
        { 
            if (other.GetType() != GetType())
                return NegotiationItem.Comparison.NEquiv;

            int amt  = (other as NegotiationRegularPayment).EditableAmount;
            int turn = (other as NegotiationRegularPayment).NumTurns;

            if (amt == EditableAmount && turn == NumTurns)
                return NegotiationItem.Comparison.Equal;
            else if (amt  == EditableAmount)
            {
                if (NumTurns < turn)
                    return NegotiationItem.Comparison.Greater;
                else
                    return NegotiationItem.Comparison.Less;
            }   
            else if (turn  == NumTurns)
            {
                if (EditableAmount > amt)
                    return NegotiationItem.Comparison.Greater;
                else
                    return NegotiationItem.Comparison.Less;
            }   
            else
                return NegotiationItem.Comparison.NEquiv;
        }

        public override     string          GetToolTipText()                    { return TextManager.Translate("NEG TT Regular Payment");       }

        /// <summary>
        /// Fresh copy with the same amount, turns and players, so editing the counter-offer does
        /// not change this item.
        /// </summary>
        public override     NegotiationItem GetItemForCounterOffer()            { return new NegotiationRegularPayment(EditableAmount, NumTurns, Giver, Receiver); }
    }

    // Note that the sidedness doesn't matter here.  The items may be true/false, but the check inside this 
    // item will determine the entire agreement if it's accepted.
    [Serializable]
    class NegotiationMakePeace: NegotiationItem
    {
        /// <summary>
        /// NumTurns is the duration given to both keep-peace obligations created in Execute.
        /// </summary>
        public NegotiationMakePeace(int numTurns, Player giver, Player receiver) : base(giver, receiver) {   NumTurns = numTurns; }
        protected NegotiationMakePeace()
            : base()
        {
        }
        public int             NumTurns                    { get; private set; }
        public override string Text                        { get { return TextManager.Translate("NEG Make Peace"); } }
        /// <summary>
        /// Does nothing unless the proposer and listener are still at war. It sets Giver at peace
        /// with Receiver, then creates one keep-peace obligation for each direction, each pointing
        /// to the other, and adds each to its owner's relations.
        /// </summary>
        public override void   Execute(Negotiation neg)    
        { 
            if (DipHelper.AtWar(neg.Proposer, neg.Listener))
            {
                Giver.Relations.SetAtPeace(Receiver,true);
                ObligationKeepPeace item1 = new ObligationKeepPeace(Giver,   Receiver, NumTurns, neg);
                ObligationKeepPeace item2 = new ObligationKeepPeace(Receiver,Giver,    NumTurns, neg);
                item1.RecipricalObligation = item2;
                item2.RecipricalObligation = item1;
                Giver.Relations.AddObligation(item1);
                Receiver.Relations.AddObligation(item2);
            }
        }   
        // This is kind of a reversal, but it needs to create TWO agreements.
        public override bool MutualObligation              { get { return true; } }
        /// <summary>
        /// Needed so that this item passes AllowedInOffer while the players are at war.
        /// </summary>
        public override bool AllowedWhileAtWar             { get {  return true; } } 

        // Peace treaties for longer are stricter
        public override NegotiationItem.Comparison Compare(NegotiationItem other)          
        { 
            // Example: this lasts 20 turns and the other 10, so the other's count is smaller and
            // the result is Greater; 10 against 20 gives Less.
            if (other.GetType() != GetType())
                return NegotiationItem.Comparison.NEquiv;

            if ((other as NegotiationMakePeace).NumTurns > NumTurns)
                return NegotiationItem.Comparison.Less;
            if ((other as NegotiationMakePeace).NumTurns < NumTurns)
                return NegotiationItem.Comparison.Greater;

            return NegotiationItem.Comparison.Equal;
        }

        public override     string GetToolTipText()                    { return TextManager.Translate("NEG TT Make Peace"); }

        /// <summary>
        /// Copy with the same duration and players.
        /// </summary>
        public override     NegotiationItem GetItemForCounterOffer()        { return new NegotiationMakePeace(NumTurns, Giver, Receiver); }

    }

    // Evil, but we need this for AI declaring diplomatic toolly
    [Serializable]
    class NegotiationDeclareWar : NegotiationItem
    {
        /// <summary>
        /// Lets a war declaration travel through the negotiation pipeline as an item.
        /// </summary>
        public NegotiationDeclareWar(Player giver, Player receiver)                    : base(giver, receiver)       { }
        protected NegotiationDeclareWar()
            : base()
        {
        }
        /// <summary>
        /// Marks this item as a declaration rather than a bargaining term.
        /// </summary>
        public override       bool     IsDeclaration               { get { return true;       } }

        /// <summary>
        /// Any two war declarations compare Equal, whatever players they name.
        /// </summary>
        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationDeclareWar)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        public override       string Text                        { get { return TextManager.Translate("NEG Declare War");    } }
        public override       string GetToolTipText()            { return TextManager.Translate("NEG TT Declare War"); }
        /// <summary>
        /// Hands the declaration to Giver.Relations with a null second argument and reason
        /// WarRecord.Reason.Attack.
        /// </summary>
        public override       void   Execute(Negotiation neg)    
        {   Giver.Relations.DeclareWar(Receiver, null, WarRecord.Reason.Attack);  
        }   
        public override     bool    MutualObligation            { get { return false; } }
    }

    /// <summary>
    /// Mutual pact over NumTurns, recorded as a linked pair of ObligationNonAggression.
    /// </summary>
    [Serializable]
    class NegotiationNonAggression : NegotiationItem
    {
        public NegotiationNonAggression(int numTurns, Player giver, Player receiver)                    
            : base(giver, receiver)       
        { 
            NumTurns = numTurns; 
        }
        protected NegotiationNonAggression()
            : base()
        {
        }
        public int  NumTurns  { get; private set; }

        public override       string     Text                        { get { return TextManager.Translate("NEG Non Aggression");    } }
        /// <summary>
        /// Builds one obligation per direction with the same duration, links them to each other,
        /// then adds each to its owner's relations.
        /// </summary>
        public override       void       Execute(Negotiation neg)    
        {
            ObligationNonAggression item1 = new ObligationNonAggression(Giver,    Receiver, NumTurns, neg);
            ObligationNonAggression item2 = new ObligationNonAggression(Receiver, Giver,    NumTurns, neg);

            item1.RecipricalObligation = item2;
            item2.RecipricalObligation = item1;

            Giver.Relations.AddObligation(item1);
            Receiver.Relations.AddObligation(item2);

        }
        public override     bool    MutualObligation            { get { return true; } }
        /// <summary>
        /// Longer pacts rank higher: 15 turns against 10 gives Greater, 10 against 15 gives Less.
        /// </summary>
        public override Comparison Compare(NegotiationItem other)
        {
            if (other.GetType() != GetType())
                return NegotiationItem.Comparison.NEquiv;

            if ((other as NegotiationNonAggression).NumTurns > NumTurns)
                return NegotiationItem.Comparison.Less;
            if ((other as NegotiationNonAggression).NumTurns < NumTurns)
                return NegotiationItem.Comparison.Greater;

            return NegotiationItem.Comparison.Equal;
        }

        public override     string GetToolTipText()                    { return TextManager.Translate("NEG TT Non Aggression"); }

        public override     NegotiationItem GetItemForCounterOffer()   { return new NegotiationNonAggression(NumTurns, Giver,Receiver); }
        /// <summary>
        /// Immediate multiplayer execution is refused only when both sides are human.
        /// </summary>
        public override     bool    CanImpelementImmediatelyInMP    { get { return !(Giver.IsHuman && Receiver.IsHuman);  } }

    }

    // Me giving you my capital - means that you "know" where my capital is (and all settlements within a certain
    // radius) even if you haven't met me.
    [Serializable]
    class NegotiationRevealCapital : NegotiationItem
    {
        /// <summary>
        /// Gives the receiver map knowledge around the giver's capital.
        /// </summary>
        public NegotiationRevealCapital(Player giver, Player receiver)                    : base(giver, receiver)       { }

        protected NegotiationRevealCapital()
            : base()
        {
        }
        public override     string       Text                     { get { return TextManager.Translate("NEG Reveal Capital"); } }
        /// <summary>
        /// Does nothing if the giver has no capital. It passes the capital's square and 8 to
        /// SetExploredRegion. Only when the receiver is the current player is the terrain refreshed
        /// and the settlement and garrison avatars created; for any other receiver only its
        /// knowledge is updated.
        /// </summary>
        public override     void       Execute(Negotiation neg)    
        { 
            Settlement cap = Giver.Capital;
            if (cap != null)
            {
                Receiver.Knowledge.SetExploredRegion(cap.Square, 8);
                if (Receiver == GameController.CurrentPlayer)
                {
                    GameWorldController.TerrainChanged(cap.Square, 8);
                    SettlementHelper.CreateAvatarIfVisible(cap);
                    StackHelper.CreateAvatarIfVisible(cap.GarrisonStack);
                }
            }
        }

        public override     string GetToolTipText()                    { return TextManager.Translate("NEG TT Reveal Capital"); }

        /// <summary>
        /// Any two reveal-capital items compare Equal.
        /// </summary>
        public override Comparison Compare(NegotiationItem other)
        {
            if (other.GetType() != GetType())
                return NegotiationItem.Comparison.NEquiv;

            return NegotiationItem.Comparison.Equal;
        }
        /// <summary>
        /// The item lapses as soon as the giver has no capital.
        /// </summary>
        internal override bool StillValid()                                  { return (Giver.Capital != null); }

    }

    /// <summary>
    /// Mutual defensive pact for NumTurns, recorded as a linked pair of
    /// ObligationDefensiveAlliance.
    /// </summary>
    [Serializable]
    class NegotiationDefensiveAlliance : NegotiationItem
    {
        public NegotiationDefensiveAlliance(Player giver, Player receiver, int numTurns)    : base(giver, receiver)       
        { 
            NumTurns = numTurns; 
        }
        protected NegotiationDefensiveAlliance()
            : base()
        {
        }

        public override     string       Text                     { get { return TextManager.Translate("NEG Defensive Alliance"); } }
        /// <summary>
        /// Copies NumTurns once so that both directions get the same value, links the two
        /// obligations and adds each to its owner's relations.
        /// </summary>
        public override     void       Execute(Negotiation neg)    
        { 
            int numTurns = NumTurns;
            ObligationDefensiveAlliance item1 = new ObligationDefensiveAlliance(Giver,    Receiver, numTurns, neg);
            ObligationDefensiveAlliance item2 = new ObligationDefensiveAlliance(Receiver, Giver,    numTurns, neg);
            item1.RecipricalObligation = item2;
            item2.RecipricalObligation = item1;
            Giver.Relations.AddObligation(item1);
            Receiver.Relations.AddObligation(item2);
        }
        public override     bool       MutualObligation            { get { return true; } }
        /// <summary>
        /// Adds no rule of its own to the base check.
        /// </summary>
        public override     bool       AllowedInOffer(Negotiation neg, bool isDemand)
        {
            return base.AllowedInOffer(neg, isDemand);
        }
        public int              NumTurns                    { get; private set; }
        /// <summary>
        /// Ranks as Equal against any other defensive alliance, whatever its NumTurns.
        /// </summary>
        public override Comparison Compare(NegotiationItem other)
        {
            if (other.GetType() != GetType())
                return Comparison.NEquiv;

            return Comparison.Equal;
        }
        public override     string GetToolTipText()                    { return TextManager.Translate("NEG TT Defensive Alliance"); }

        /// <summary>
        /// Note the constructor's argument order: players first, then turns.
        /// </summary>
        public override     NegotiationItem GetItemForCounterOffer()   { return new NegotiationDefensiveAlliance(Giver, Receiver, NumTurns); }
        public override     bool    CanImpelementImmediatelyInMP    { get { return !(Giver.IsHuman && Receiver.IsHuman);  } }

    }

    /// <summary>
    /// Promise by Giver to attack Target within Turns turns, on behalf of Receiver.
    /// </summary>
    [Serializable]
    class NegotiationAttackPlayer : NegotiationItem
    {
        /// <summary>
        /// Cached target, resolved lazily from _targetIndex in the same way as Giver and Receiver.
        /// </summary>
        [NonSerialized]
        private Player _target;
        private       int    _targetIndex;
        /// <summary>
        /// Turns counted from the turn of execution, not an absolute turn number.
        /// </summary>
        public        int    Turns;
        public NegotiationAttackPlayer(Player target, int turns, Player giver, Player receiver)    : base(giver, receiver)       
        { 
            Target = target;
            Turns  = turns;
        }
        protected NegotiationAttackPlayer()
            : base()
        {
        }
        /// <summary>
        /// The setter reads value.Index, so the target must not be null.
        /// </summary>
        public        Player Target                              { get { if (_target == null)  _target = Player.Players[_targetIndex];  return _target; } 
                                                                   set { _target     = value; _targetIndex    = _target.Index; } }
        /// <summary>
        /// Formats the target faction's short name as argument 0 and Turns as argument 1.
        /// </summary>
        public override     string     Text                     { get { return String.Format(TextManager.Translate("NEG Attack Player"), Target.Faction.ShortName, Turns); } }
        /// <summary>
        /// Skipped entirely when Giver is already at war with Receiver. Otherwise the deadline is
        /// absolute: at turn 40 with Turns 5 the obligation is created with 45.
        /// </summary>
        public override     void       Execute(Negotiation neg)    
        { 
            if (Giver.Relations.AtWar(Receiver)) // I'm attacking you, but let's pretend you worked with that asshole
                return;
            ObligationAttack atk = new ObligationAttack(Giver, Receiver, Target, GameController.CurrentTurn + Turns, neg);
            Giver.Relations.AddObligation(atk);
        }

        public override     string GetToolTipText()                    { return String.Format(TextManager.Translate("NEG TT Attack Player"), Target.Faction.ShortName, Turns); }

        public override     bool   AllowedInOffer(Negotiation neg, bool isDemand)
        {
            return base.AllowedInOffer(neg, isDemand);
        }
        /// <summary>
        /// Never ranks Less or Greater. The target and the turn count must both match for Equal,
        /// and any difference gives NEquiv.
        /// </summary>
        public override Comparison Compare(NegotiationItem other)
        {
            if (other.GetType() != GetType())
                return Comparison.NEquiv;
            if ((other as NegotiationAttackPlayer).Target != Target)
                return Comparison.NEquiv;
            if ((other as NegotiationAttackPlayer).Turns != Turns)
                return Comparison.NEquiv;

            return Comparison.Equal;
        }
        public override     bool    CanImpelementImmediatelyInMP    { get { return !(Giver.IsHuman && Receiver.IsHuman);  } }

    }



    /// <summary>
    /// Giver becomes a vassal of Receiver. isDemand only selects which text is shown.
    /// </summary>
    [Serializable]
    class NegotiationBecomeVassal : NegotiationItem
    {
        /// <summary>
        /// True when Receiver asked for this rather than Giver offering it; it changes the text and
        /// tooltip only.
        /// </summary>
        bool isDemand;
        public NegotiationBecomeVassal(Player giver, Player receiver, bool isDemand)    : base(giver, receiver)       
        { 
            this.isDemand = isDemand;
        }
        protected NegotiationBecomeVassal()
            : base()
        {
        }
       
        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationBecomeVassal)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        public override     string     Text                     { get { return isDemand ? TextManager.Translate("NEG Demand Become Vassal") : TextManager.Translate("NEG Offer Become Vassal"); } }
        public override     string GetToolTipText()                    { return isDemand ? TextManager.Translate("NEG TT Demand Become Vassal") : TextManager.Translate("NEG TT Offer Become Vassal"); }
        /// <summary>
        /// Changes the relation first, then records an ObligationBecomeVassal on the giver.
        /// </summary>
        public override     void       Execute(Negotiation neg)    
        { 
            Giver.Relations.BecomeVassal(Receiver);
            Giver.Relations.AddObligation(new ObligationBecomeVassal(Giver, Receiver, neg));
        }

        /// <summary>
        /// Any other become-vassal item conflicts, whoever its players are, so one agreement can
        /// carry at most one.
        /// </summary>
        internal override bool ConflictsWith(IEnumerable<NegotiationItem> otherItems)
        {
            foreach (NegotiationItem item in otherItems)
            {
                if (item is NegotiationBecomeVassal)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Never carried out immediately in multiplayer, whoever the players are.
        /// </summary>
        public override bool CanImpelementImmediatelyInMP
        {
            get { return false; }
        }
        public override bool        AllowedWhileAtWar           { get {  return true; } } 
    }


    /// <summary>
    /// Giver recognizes Receiver as emperor. isDemand only selects the text.
    /// </summary>
    [Serializable]
    class NegotiationRecognizeEmperor : NegotiationItem
    {
        bool isDemand;
        public NegotiationRecognizeEmperor(Player giver, Player receiver, bool isDemand)    : base(giver, receiver)       
        {
            this.isDemand = isDemand;
        }
        protected NegotiationRecognizeEmperor()
            : base()
        {
        }
        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationRecognizeEmperor)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        public override     string     Text                     { get { return isDemand ? TextManager.Translate("NEG Demand Recognize Emperor") : TextManager.Translate("NEG Offer Recognize Emperor"); } }
        public override     string GetToolTipText()                    { return isDemand ? TextManager.Translate("NEG TT Demand Recognize Emperor") : TextManager.Translate("NEG TT Offer Recognize Emperor"); }
        public override     void       Execute(Negotiation neg)    
        { 
            // Updates the relation through RecognizeNewEmperor with true, then records an
            // ObligationRecognizeEmperor on the giver.
            Giver.Relations.RecognizeNewEmperor(Receiver, true);
            Giver.Relations.AddObligation(new ObligationRecognizeEmperor(Giver, Receiver, neg));
        }

        /// <summary>
        /// Example: recognizing player A while also becoming vassal to player B conflicts, but
        /// becoming vassal to A does not. Any second recognize-emperor item always conflicts.
        /// </summary>
        internal override bool ConflictsWith(IEnumerable<NegotiationItem> otherItems)
        {
            foreach (NegotiationItem item in otherItems)
            {
                if (item is NegotiationBecomeVassal && item.Receiver != Receiver)
                    return true;
                if (item is NegotiationRecognizeEmperor)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The item lapses once the giver has an overlord, which is any OverlordIndex other than
        /// -1.
        /// </summary>
        internal override bool StillValid()
        {
            // Giver is no part of a group
            return Giver.Relations.OverlordIndex == -1;
        }

        public override bool CanImpelementImmediatelyInMP
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Reveals to the receiver the settlements that DipHelper chooses from the giver's knowledge of
    /// enemies. The base AllowedWhileAtWar of false is kept.
    /// </summary>
    [Serializable]
    class NegotiationEnemyLocations : NegotiationItem
    {
        bool isDemand;
        public NegotiationEnemyLocations(Player giver, Player receiver, bool isDemand)    : base(giver, receiver)       
        {
            this.isDemand = isDemand;
        }
        protected NegotiationEnemyLocations()
            : base()
        {
        }
        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationEnemyLocations)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        /// <summary>
        /// The same text serves both demand and offer; only the tooltip varies with isDemand.
        /// </summary>
        public override     string     Text                     { get { return TextManager.Translate("NEG Information About Enemies"); } }
        public override     string GetToolTipText()                    { return isDemand ? TextManager.Translate("NEG TT Demand Info About Enemies") : TextManager.Translate("NEG TT Offer Info About Enemies"); }
        /// <summary>
        /// Uses the same reveal steps as NegotiationRevealCapital for each settlement returned, and
        /// an empty list changes nothing.
        /// </summary>
        public override     void       Execute(Negotiation neg)    
        { 
            List<Settlement> enemyLocations = DipHelper.EnemyLocationsToDisclose(Giver, Receiver);
            foreach (Settlement cap in enemyLocations)
            {
                Receiver.Knowledge.SetExploredRegion(cap.Square, 8);
                if (Receiver == GameController.CurrentPlayer)
                {
                    GameWorldController.TerrainChanged(cap.Square, 8);
                    SettlementHelper.CreateAvatarIfVisible(cap);
                    StackHelper.CreateAvatarIfVisible(cap.GarrisonStack);
                }
            }
        }
    }

    /// <summary>
    /// Transfer of one settlement from Giver to Receiver, stored by its UniqueID rather than by
    /// reference.
    /// </summary>
    [Serializable]
    class NegotiationGiveSettlement : NegotiationItem
    {
        bool isDemand;
        /// <summary>
        /// ID looked up with Settlement.FindFromID whenever the settlement is needed; this field is
        /// public and serialized.
        /// </summary>
        public int SettlementID;
        public NegotiationGiveSettlement(Player giver, Player receiver, bool isDemand, Settlement set)    : base(giver, receiver)       
        {
            this.isDemand         = isDemand;
            SettlementID          = set.UniqueID;
        }
        protected NegotiationGiveSettlement()
            : base()
        {
        }
        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationGiveSettlement)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        /// <summary>
        /// Returns an empty string when the ID no longer resolves to a settlement.
        /// </summary>
        public override     string     Text                     
        { 
            get 
            { 
                Settlement set = Settlement.FindFromID(SettlementID, true);
                if (set != null)
                    return TextManager.TranslateFormatted("NEG Offer Settlement", set.Name);
                return String.Empty;
            } 
        }
        public override     string     GetToolTipText()                    { return isDemand ? TextManager.Translate("NEG TT Demand Settlement") : TextManager.Translate("NEG TT Offer Settlement"); }
        /// <summary>
        /// A settlement that can no longer be found is skipped without error; otherwise control
        /// passes to the receiver through ChangeControlPeacefully.
        /// </summary>
        public override     void       Execute(Negotiation neg)   
        {   
            Settlement set = Settlement.FindFromID(SettlementID, true);
            if (set != null)
                SettlementHelper.ChangeControlPeacefully(set, Receiver);
        }

        /// <summary>
        /// Two give-settlement items conflict only when they name the same settlement ID.
        /// </summary>
        internal override bool ConflictsWith(IEnumerable<NegotiationItem> otherItems)
        {
            foreach (NegotiationItem item in otherItems)
            {
                if (item is NegotiationGiveSettlement && (item as NegotiationGiveSettlement).SettlementID == SettlementID)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Valid only while the settlement exists, still belongs to the giver and is not the
        /// giver's capital.
        /// </summary>
        internal override bool StillValid()
        {
            Settlement set = Settlement.FindFromID(SettlementID, false);
            if (set == null)
                return false;
            if (set.Owner != Giver)
                return false;
            if (set == Giver.Capital)
                return false;
            
            return true;
        }

        /// <summary>
        /// Never carried out immediately in multiplayer.
        /// </summary>
        public override bool CanImpelementImmediatelyInMP
        {
            get { return false; }
        }        
    }

    /// <summary>
    /// One-sided embargo declared by Giver against Receiver.
    /// </summary>
    [Serializable]
    class NegotiationTradeEmbargo : NegotiationItem
    {
        public NegotiationTradeEmbargo(Player giver, Player receiver)    : base(giver, receiver)       
        {
        }
        protected NegotiationTradeEmbargo()
            : base()
        {
        }
        public override     string     Text                     { get { return TextManager.Translate("NEG Trade Embargo"); } }
        public override     string     GetToolTipText()         { return TextManager.Translate("NEG TT Trade Embargo"); }

        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationTradeEmbargo)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        /// <summary>
        /// StartTradeEmbargo is called only when the two players are not at war.
        /// </summary>
        public override     void       Execute(Negotiation neg)    
        { 
            if (!Giver.Relations.AtWar(Receiver)) // If we're at war, this is already implied.
                Giver.Relations.StartTradeEmbargo(Receiver);
        }

        /// <summary>
        /// Treated as a declaration, like NegotiationDeclareWar.
        /// </summary>
        public override bool IsDeclaration
        {
            get { return true; }
        }        
    }

    /// <summary>
    /// Lifts embargoes in both directions and binds both players to allow trade for Turns.
    /// </summary>
    [Serializable]
    class NegotiationLiftTradeEmbargo : NegotiationItem
    {
        /// <summary>
        /// Duration passed to both ObligationAllowTrade objects, and also formatted into the text.
        /// </summary>
        public int Turns;
        public NegotiationLiftTradeEmbargo(Player giver, Player receiver, int turns)    : base(giver, receiver)       
        {
            Turns = turns;
        }
        protected NegotiationLiftTradeEmbargo()
            : base()
        {
        }
        public override     string     Text                     { get { return TextManager.TranslateFormatted("NEG Trade Lift Embargo", Turns); } }
        public override     string     GetToolTipText()         { return TextManager.Translate("NEG TT Lift Trade Embargo"); }

        public override Comparison Compare(NegotiationItem other)
        {
            if (other is NegotiationLiftTradeEmbargo)
                return Comparison.Equal;
            else
                return Comparison.NEquiv;
        }
        /// <summary>
        /// Does nothing while Giver is at war with Receiver. Otherwise it clears each existing
        /// embargo separately, so an embargo from either side is lifted. It then adds an
        /// allow-trade obligation to each player; unlike the other mutual items, these two are not
        /// linked as reciprocals here.
        /// </summary>
        public override     void       Execute(Negotiation neg)   
        {
            if (Giver.Relations.AtWar(Receiver)) // I'm attacking you, but let's pretend you worked with that asshole
                return;
            if (Giver.Relations.IsTradeEmbargoed(Receiver))
                Giver.Relations.LiftTradeEmbargo(Receiver);
            if (Receiver.Relations.IsTradeEmbargoed(Giver))
                Receiver.Relations.LiftTradeEmbargo(Giver);

            Giver.Relations.AddObligation(new ObligationAllowTrade(Giver,    Receiver, neg, Turns));
            Receiver.Relations.AddObligation(new ObligationAllowTrade(Receiver, Giver,    neg, Turns));
        }

        /// <summary>
        /// Reported as mutual because Execute records an obligation on both players.
        /// </summary>
        public override     bool    MutualObligation            { get { return true; } }
        public override     bool    CanImpelementImmediatelyInMP    { get { return !(Giver.IsHuman && Receiver.IsHuman);  } }

    }


}
