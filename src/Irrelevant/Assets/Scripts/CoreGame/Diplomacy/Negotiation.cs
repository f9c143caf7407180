/*
 * Represents one diplomatic proposal between two players: what the proposer offers and what it
 * demands. It also links to the earlier offer it answers, so counter-offers form a chain. A
 * counter-offer swaps the players and mirrors the items, and every change to the item lists
 * recomputes the Status and style. Items flagged as mutual obligations sit in both lists at once.
 * Conclude tells both AI relation managers the outcome and, on acceptance, executes each item
 * once.
 */
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Debugging;
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    [System.Serializable]
    public class Negotiation
    {
        public enum OfferStyleType
        {
            Normal, 
            Threat
        }

        public enum StatusType
        {
            Unititialized,
            AskingOpinion,
            Trade,
            Gift,
            Demand,
            Declaration,
            Num
        }

        /// <summary>
        /// Players are stored by index and resolved through Player.Players on each read.
        /// </summary>
        int _proposerIndex;
        public Player Proposer { get { return Player.Players[_proposerIndex]; } set { _proposerIndex = value.Index; } }

        int _listenerIndex;
        public Player Listener { get { return Player.Players[_listenerIndex]; } set { _listenerIndex = value.Index; } }

        public Negotiation Previous { get; set; }
        public List<NegotiationItem> KeyItems { get; private set; }

        public bool HasItems { get { return itemsOffered.Count + itemsDemanded.Count > 0; } }
        public StatusType Status { get; private set; }
        public OfferStyleType OfferStyle { get; set; }

        public OfferStyleType PreviousStyle
        {
            get
            {
                if (Previous == null) return OfferStyleType.Normal;
                return Previous.OfferStyle;
            }
        }

        public bool Gift { get; set; }

        /// <summary>
        /// Follows Previous links back to the first offer in the chain and returns its proposer.
        /// </summary>
        public Player OriginalProposer
        {
            get
            {
                var ret = Proposer;
                for (var cur = Previous; cur != null; cur = cur.Previous)
                    ret = cur.Proposer;
                return ret;
            }
        }

        public Player OriginalListener
        {
            get
            {
                // Each counter-offer swaps the two players, so the original listener is whichever
                // current party is not the original proposer.
                return OriginalProposer == Proposer ? Listener : Proposer;
            }
        }

        /// <summary>
        /// Counts the earlier offers and halves the count with integer division. For example, three
        /// earlier offers give 1 round, and one earlier offer gives 0.
        /// </summary>
        public int NumRounds
        {
            get
            {
                var ret = 0;
                for (var cur = Previous; cur != null; cur = cur.Previous)
                    ret ++;
                return ret/2;
            }
        }

        /// <summary>
        /// Marks each settlement being offered with the current turn. FindFromID is asked not to
        /// fail quietly when an ID cannot be found.
        /// </summary>
        public void OnOfferredInMP()
        {
            foreach (NegotiationItem oi in itemsOffered)
            {
                NegotiationGiveSettlement ngs = oi as NegotiationGiveSettlement;
                if (ngs != null)
                {
                    Settlement set = Settlement.FindFromID(ngs.SettlementID, failQuietly: false);
                    set.TurnOfferred = GameController.CurrentTurn;
                }
            }
        }

        public Negotiation(Player proposer, Player receiver)
        {
            Proposer = proposer;
            Listener = receiver;
            itemsOffered = new List<NegotiationItem>();
            itemsDemanded = new List<NegotiationItem>();
            KeyItems = new List<NegotiationItem>();
            Update();
        }

        /// <summary>
        /// Builds the reply to old. The roles swap, and each side's items move to the other list
        /// through GetItemForCounterOffer. KeyItems is the same list object as in old.
        /// </summary>
        public Negotiation(Negotiation old)
        {
            Previous = old;
            Proposer = old.Listener;
            Listener = old.Proposer;
            Message = old.Message;
            KeyItems = old.KeyItems;
            itemsOffered = new List<NegotiationItem>();
            itemsDemanded = new List<NegotiationItem>();
            foreach (NegotiationItem oi in old.itemsDemanded)
                itemsOffered.Add(oi.GetItemForCounterOffer());
            foreach (NegotiationItem oi in old.itemsOffered)
                itemsDemanded.Add(oi.GetItemForCounterOffer());

            OfferStyle = OfferStyleType.Normal;

            // The style is inherited from two offers back, which is the same side's previous
            // offer. The first counter-offer is always Normal.
            if (Previous !=null && Previous.Previous != null)
                OfferStyle = Previous.Previous.OfferStyle;

            Update();
        }

        Negotiation() { }

        public IEnumerable<NegotiationItem> ItemsOffered { get { return itemsOffered; } }
        public IEnumerable<NegotiationItem> ItemsDemanded { get { return itemsDemanded; } }
        public int NumItemsOffered { get { return itemsOffered.Count; } }
        public int NumItemsDemanded { get { return itemsDemanded.Count; } }
        public string Message { get; set; }

        /// <summary>
        /// The new item lists hold the same item objects as this one. Status and Previous are
        /// assigned after the constructor's Update has already run.
        /// </summary>
        public Negotiation Clone()
        {
            var ret = new Negotiation(Proposer, Listener);
            ret.itemsDemanded.AddRange(itemsDemanded);
            ret.itemsOffered.AddRange(itemsOffered);
            ret.OfferStyle = OfferStyle;
            ret.Status = Status;
            ret.Previous = Previous;
            ret.Gift = Gift;

            return ret;
        }

        /// <summary>
        /// A mutual-obligation item is added to both lists as the same object, so SetStatus sees
        /// the negotiation as a trade.
        /// </summary>
        public void AddOfferItem (NegotiationItem item)
        {
            itemsOffered.Add(item);
            if (item.MutualObligation)
                itemsDemanded.Add(item);
            Update();
        }

        public void AddDemandItem(NegotiationItem item)
        {
            itemsDemanded.Add(item);
            if (item.MutualObligation)
                itemsOffered.Add(item);
            Update();
        }

        public bool OfferExists(Predicate<NegotiationItem> test)
        {
            return itemsOffered.Exists(x => test(x));
        }

        public bool DemandExists(Predicate<NegotiationItem> test)
        {
            return itemsDemanded.Exists(x => test(x));
        }

        public NegotiationItem FindOfferItem(Predicate<NegotiationItem> test)
        {
            return itemsOffered.Find(x => test(x));
        }

        public NegotiationItem FindDemandItem(Predicate<NegotiationItem> test)
        {
            return itemsDemanded.Find(x => test(x));
        }

        public NegotiationItem GetOfferItem(int index)
        {
            return itemsOffered[index];
        }

        public NegotiationItem GetDemandItem(int index)
        {
            return itemsDemanded[index];
        }

        public void Update()
        {
            SetStatus();
            UpdateStyle();
        }

        public String GetSendText()
        {
            return "### TO DO ###";
        }

        /// <summary>
        /// Both AI sides are told the result before any item executes. When accepted, mutual items
        /// run only once, through the offered list.
        /// </summary>
        public void Conclude(bool accepted)
        {
            Response.ResponseType resType = accepted ? Response.ResponseType.Accept : Response.ResponseType.Reject;

            Listener.AIPlayer.AIRelations.NegotiationConcluded(this, resType);
            Proposer.AIPlayer.AIRelations.NegotiationConcluded(this, resType);

            if (accepted)
            {
                foreach (NegotiationItem item in itemsOffered)
                    item.Execute(this);

                foreach (NegotiationItem item in itemsDemanded)
                    // Don't do mutual obligations twice
                    if (item.MutualObligation == false)
                        item.Execute(this);
            }
        }

        /// <summary>
        /// The paired copy of a mutual item is found by Compare rather than by reference. Items
        /// whose permission depends on the rest of the offer are then pruned, and Status is
        /// recomputed.
        /// </summary>
        public void DeleteItem(NegotiationItem oi)
        {
            if (itemsOffered.Contains(oi))
            {
                itemsOffered.Remove(oi);
                if (oi.MutualObligation)
                {
                    var demandedOther = itemsDemanded.Find(x => x.Compare(oi) == NegotiationItem.Comparison.Equal);

                    if (demandedOther != null)
                        itemsDemanded.Remove(demandedOther);
                }
            }
            else
            {
                itemsDemanded.Remove(oi);
                if (oi.MutualObligation)
                {
                    var offeredOther = itemsOffered.Find(x => x.Compare(oi) == NegotiationItem.Comparison.Equal);

                    if (offeredOther != null)
                        itemsOffered.Remove(offeredOther);
                }
            }

            // Some items are based on properties of the counterpart's offers (e.g. ask for less if given more)
            itemsOffered.RemoveAll(x => x.AllowedInOffer(this, false) == false);
            itemsDemanded.RemoveAll(x => x.AllowedInOffer(this, true) == false);

            Update();
        }

        /// <summary>
        /// The old item is replaced wherever it sits by reference. The assert fires when it is in
        /// neither list.
        /// </summary>
        public void ReplaceItem(NegotiationItem old, NegotiationItem nw)
        {
            int index = itemsOffered.IndexOf(old);
            if (index >= 0)
                itemsOffered[index] = nw;

            int demandIndex = itemsDemanded.IndexOf(old);
            if (demandIndex >= 0)
                itemsDemanded[demandIndex] = nw;

            MyDebug.Assert(index >= 0 || demandIndex >= 0, "Diplomacy", "Unable to replace item in negotation");

            Update();
        }

        /// <summary>
        /// Every item in both lists must allow immediate execution. An empty negotiation returns
        /// true.
        /// </summary>
        public bool CanBeExecutedImmediatelyInMP()
        {
            if (itemsDemanded.Exists(x => x.CanImpelementImmediatelyInMP == false))
                return false;

            if (itemsOffered.Exists(x => x.CanImpelementImmediatelyInMP == false))
                return false;

            return true;
        }

        /// <summary>
        /// Cases are tested in order. A single demanded opinion item with nothing offered is
        /// AskingOpinion. An offer made only of declarations is Declaration, and any other
        /// one-sided offer is Gift or Demand. Anything with items on both sides is Trade.
        /// </summary>
        private void SetStatus()
        {
            if (itemsOffered.Count == 0 && itemsDemanded.Count == 0)
                Status = StatusType.Unititialized;
            else if (itemsOffered.Count == 0 && itemsDemanded.Count == 1 &&
                itemsDemanded[0].IsOpinion())
                Status = StatusType.AskingOpinion;
            else if (itemsOffered.Count > 0 && itemsDemanded.Count == 0)
            {
                bool hasNonDecl = itemsOffered.Exists(x => x.IsDeclaration == false);

                if (hasNonDecl == false)
                    Status = StatusType.Declaration;
                else
                    Status = StatusType.Gift;
            }
            else if (itemsDemanded.Count > 0 && itemsOffered.Count == 0)
                Status = StatusType.Demand;
            else
                Status = StatusType.Trade;
        }

        private void UpdateStyle()
        {
            // The Gift flag survives only for one-sided gift or demand negotiations.
            if (Status != StatusType.Gift && Status != StatusType.Demand)
                Gift = false;

            switch(OfferStyle)
            {
                case OfferStyleType.Threat:
                    // A threat is kept only when something is demanded. Otherwise the style
                    // reverts to Normal.
                    if (Status != StatusType.Demand && Status != StatusType.Trade)
                        OfferStyle = OfferStyleType.Normal;
                    break;
                case OfferStyleType.Normal:
                    break;
                default:
                    MyDebug.Assert(false, "Diplomacy", "Unknown offer style in negotiation");
                    break;
            }
        }

        private List<NegotiationItem> itemsOffered { get; set; }
        private List<NegotiationItem> itemsDemanded { get; set; }
    }
}
