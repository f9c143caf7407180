/*
 * Drives the AI's diplomatic proposals for one AI player, once per call to MakeOffers. For each
 * other player it runs a fixed-priority chain of offer builders and stops at the first one that
 * produces a Negotiation, so each target gets at most one proposal per call. Each builder fills a
 * Negotiation with offered, demanded and key items and passes it to SendOffer. SendOffer routes it
 * to a human dialog, a queued message, a multiplayer order, or an automatic back-and-forth with
 * the listening AI. Per-target cooldowns are kept as serialized OfferBlocker entries that count
 * down each call. Concluding a deal is handed to the main thread, and the calling thread waits on
 * a shared static flag until that finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// Holds the offering state for one AI player. Only the blockers list survives serialization;
    /// the other fields are marked NonSerialized and must be restored through OnDeserialized before
    /// MakeOffers runs again.
    /// </summary>
    public class OfferInitiator
    {
        /// <summary>
        /// A cooldown that stops one kind of offer to one player until its Turns count reaches zero
        /// in UpdateBlockers. The player is stored by index rather than by reference, which keeps
        /// the entry serializable.
        /// </summary>
        [Serializable]
        private class OfferBlocker
        {
            /// <summary>
            /// Remaining calls of MakeOffers during which this blocker is in force. UpdateBlockers
            /// decrements it first and removes the entry once it reaches zero or below.
            /// </summary>
            public int Turns;
            public int PlayerIndex;
            public OfferType Type;
            /// <summary>
            /// Optional map position that lets a blocker be narrowed to a place. It is only
            /// compared by the three-argument Blocked overload.
            /// </summary>
            public SPos Pos;

            public OfferBlocker(Player p, OfferType ot, int numTurns)
            {
                PlayerIndex = p.Index;
                Type = ot;
                Turns = numTurns;
                // (-1, -1) marks a blocker that is not tied to any position.
                Pos = new SPos(-1, -1);
            }

            public OfferBlocker(Player p, OfferType ot, int numTurns, SPos pos)
                : this(p, ot, numTurns)
            {
                Pos = pos;
            }

            /// <summary>
            /// Deserialization constructor
            /// </summary>
            private OfferBlocker()
            {
            }
        }

        /// <summary>
        /// Categories that a blocker can suppress. TestTradeEmbargo adds no blocker, so it has no
        /// entry here.
        /// </summary>
        private enum OfferType
        {
            FirstContact, Peace, NonAggressionOrAlliance, Support, ImproveRelations, EnemyInfo, SettlementChange, OffensiveAlliance,
            LiftTradeEmbargo, Prisoners
        }

        /// <summary>
        /// Set by ConcludeNegotiationOnMainThread and polled by ConcludeNegotiationSafely. It is
        /// volatile so the waiting thread sees the main thread's write. Because it is static, it is
        /// shared by every OfferInitiator instance.
        /// </summary>
        private static volatile bool negotiationConcludedOnMainThread;
        
        /// <summary>
        /// Active cooldowns for this AI. This is the only state of the class that is kept across a
        /// save and load.
        /// </summary>
        private List<OfferBlocker> blockers = new List<OfferBlocker>();

        [NonSerialized]
        private AIPlayer aiPlayer;

        [NonSerialized]
        private Player player;

        [NonSerialized]
        private RelationshipManager aiRelations;

        [NonSerialized]
        private Negotiator negotiator;

        /// <summary>
        /// Outcome of the most recent offer. SendOffer clears it, and it is refilled only when a
        /// reply is known right away, either from an AI exchange or from a dialog the human
        /// resolved.
        /// </summary>
        [NonSerialized]
        private Response lastResponse;

        [NonSerialized]
        private Negotiation lastNegotiation;

        /// <summary>
        /// Limits this AI to one become-vassal proposal per MakeOffers call across all targets.
        /// MakeOffers resets it at the start of each call.
        /// </summary>
        [NonSerialized]
        private bool offerredToBecomeVassalThisTurn;

        /// <summary>
        /// The relationship manager is passed in here. OnDeserialized instead reads it from the AI
        /// player's AIRelations, so both paths should refer to the same manager.
        /// </summary>
        public OfferInitiator(AIPlayer ap, RelationshipManager rm, Negotiator neg)
        {
            aiPlayer = ap;
            player = ap.Player;
            aiRelations = rm;
            negotiator = neg;
        }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        private OfferInitiator()
        {
        }

        /// <summary>
        /// Blockers are aged before any early return, so cooldowns keep counting down even on turns
        /// when this AI makes no offers.
        /// </summary>
        public void MakeOffers()
        {
            UpdateBlockers();
            offerredToBecomeVassalThisTurn = false;
            if (player.IsHuman) return;
            // On the first turn no offers are made at all, unless the game uses hidden humans in
            // multiplayer.
            if (GameController.CurrentTurn == 1 && !GameData.Current.MPHiddenHumans)
                return;
            if (aiPlayer.Player.Faction.Rules.NoDiplomacy) return; // e.g. rebels

            // AI players are handled in a first pass and humans in a second. Deals between AIs are
            // therefore settled before any human is shown a proposal in the same call.
            foreach (Player other in Player.Players)
            {
                if (other.IsHuman || other == player) continue;
                if (!CanMakeOfferToPlayerInMP(other)) continue;
                MakeOfferToPlayer(other);
            }

            foreach (Player other in Player.Players)
            {
                if (!other.IsHuman) continue;
                if (!CanMakeOfferToPlayerInMP(other)) continue;
                MakeOfferToPlayer(other);
            }
        }

        /// <summary>
        /// Restores the non-serialized references after loading. blockers is left as it was loaded.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap, Negotiator neg)
        {
            aiPlayer = ap;
            player = ap.Player;
            aiRelations = aiPlayer.AIRelations;
            negotiator = neg;
        }

        /// <summary>
        /// Checking that offering to p in MP is ok.
        /// </summary>
        /// <param name="p"></param>
        /// <returns>Every player for single player games</returns>
        private bool CanMakeOfferToPlayerInMP(Player p)
        {
            if (GameController.MultiplayerType == GameController.GameType.LAN)
            {
                if (!aiPlayer.OrderOnThisMachine())
                {
                    if (!p.IsLocal)
                        return false;
                }
                else
                {
                    if (p.IsHuman && !p.IsLocal && !GameData.Current.MPHiddenHumans)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Performs the shared eligibility checks and then tries each offer builder in priority
        /// order. It returns true as soon as one of them sends something, so the later builders are
        /// skipped for this target this turn.
        /// </summary>
        private bool MakeOfferToPlayer(Player p)
        {
            bool offerredSomething = false;

            if (p == player || !player.Relations.Known(p))
                return false;
            if (p.Faction.Rules.NoDiplomacy || p.Eliminated || !p.Active)
                return false;
            if (!p.Relations.WillingToNegotiateWith(player))
                return false;
            if (!player.Relations.WillingToNegotiateWith(p))
                return false;
            if (!DipHelper.HasContactPoint(player, p))
                return false;

            // In multiplayer, a pair that still has an unresolved offer between them gets no new
            // one.
            if (GameController.IsMultiPlayer && Orders.ExistsUnresolvedOffer(player, p))
                return false;

            // With hidden humans on, AI targets receive nothing before turn 3.
            if (GameData.Current.MPHiddenHumans && p.IsAI && GameController.CurrentTurn < 3)
                return false;

            // Only offer peace, reveal capital and NA's in this round, to give
            // local human time to type a message for alliances later.
            offerredSomething = OfferPeace(p);
            if (offerredSomething) return true;

            offerredSomething = OfferPrisoners(p);
            if (offerredSomething) return true;

            // don't make any offers if at war
            if (player.Relations.AtWar(p))
                return false;

            offerredSomething = OfferFirstContact(p);
            if (offerredSomething) return true;

            offerredSomething = OfferNonAggressionOrAlliance(p);
            if (offerredSomething) return true;

            offerredSomething = OfferSupport(p);
            if (offerredSomething) return true;

            offerredSomething = TestTradeEmbargo(p);
            if (offerredSomething) return true;

            offerredSomething = OfferLiftTradeEmbargo(p);
            if (offerredSomething) return true;

            offerredSomething = SuggestOffensiveAlliance(p);
            if (offerredSomething) return true;

            offerredSomething = SuggestEnemyInfoTrade(p);
            if (offerredSomething) return true;

            // put this last so that if they answer with an equal peace it takes
            // preference over this transaction
            offerredSomething = SuggestSettlementTrade(p);
            if (offerredSomething) return true;

            return false;
        }

        /// <summary>
        /// Offers peace when the stance toward the other player is OfferEqualPeace, OfferTerms or
        /// SeekTerms. If peace cannot be offered directly, only SeekTerms falls back to a vassal
        /// proposal. It sets a Peace blocker for 8 turns, and OfferPeaceAsVassal checks that same
        /// blocker.
        /// </summary>
        private bool OfferPeace(Player other)
        {
            DiplomaticStance ds = aiRelations.GetStance(other);
            if (ds != DiplomaticStance.OfferEqualPeace && ds != DiplomaticStance.OfferTerms &&
                ds != DiplomaticStance.SeekTerms) return false;
            
            // If we can never be at peace (e.g. in single-player game meeting human bandits)
            // then stop.
            if (!DipHelper.CanEverBePeace(player, other)) return false;
            
            // If we can't offer peace right now as stated then offer to become a vassal instead.
            if (!OfferHelper.CanOfferPeace(player, other))
                if (ds == DiplomaticStance.SeekTerms)
                    return OfferPeaceAsVassal(other);
                else
                    return false;

            // The Peace blocker is checked only after the vassal fallback above. The fallback
            // applies this blocker itself inside OfferPeaceAsVassal.
            if (Blocked(OfferType.Peace, other)) return false;

            WarRecord wr = player.Relations.GetWarRecord(other);
            // AI targets are not offered peace during the first five turns of a war. For example,
            // with a war that started on turn 40, no offer is made on turn 44 (difference 4), but
            // one can be made on turn 45.
            if (other.IsAI && wr != null && GameController.CurrentTurn - wr.StartTurn < 5)
                return false;
            if (wr != null && wr.WasAttacker && other.IsHuman &&
                GameController.CurrentTurn - wr.StartTurn < 3)
            {
                return false; // Not ready to surrender yet. Could be exploited?
            }

            // The peace item is built once and added both as an offered item and, further down, as
            // a key item. It therefore counts toward the balance and also marks what the deal is
            // about.
            Negotiation neg = new Negotiation(player, other);
            NegotiationMakePeace nmp = new NegotiationMakePeace(10, player, other);
            neg.AddOfferItem(nmp);
            neg.Update();
            string msg = String.Empty;
            string statusMsg = string.Empty;
            switch (ds)
            {
                case DiplomaticStance.OfferEqualPeace:
                    msg = TextManager.Translate("DO Equal Peace");
                    statusMsg = "Equal Peace";
                    break;
                case DiplomaticStance.OfferTerms:
                    msg = TextManager.Translate("DO Offer Peace Terms");
                    statusMsg = "Offer Terms";
                    break;
                case DiplomaticStance.SeekTerms:
                    msg = TextManager.Translate("DO Seek Peace Terms");
                    statusMsg = "Seek Terms";
                    // We are seeking terms, we might also be seeking to become their vassal.
                    if (OfferHelper.CanOfferToBecomeVassal(player, other) && aiRelations.WillingToBecomeVassal(other) == null)
                    {
                        NegotiationBecomeVassal nbv = new NegotiationBecomeVassal(player, other, false);
                        neg.AddOfferItem(nbv);
                        msg = TextManager.Translate("DO Seek To Become Vassal");
                    }
                    break;
                default:
                    MyDebug.Error("AI", "Unknown peace offer type");
                    statusMsg = "Unknown peace offer";
                    break;
            }
            neg.Message = msg;
            
            // When the royal court is in use, prisoners are settled as part of the peace. Ours
            // held by them are demanded back and theirs held by us are offered, and Update is
            // called after each added item.
            if (GameData.Current.UseRoyalCourt)
            {
                if (aiPlayer.CourtManager.GetNumPrisoners(other) > 0)
                {
                    NegotiationReturnPrisoners nrp = new NegotiationReturnPrisoners(player, other);
                    neg.AddOfferItem(nrp);
                    neg.Update();
                }
                if (CharacterHelper.GetNumPrisonersHeld(other, player) > 0)
                {
                    NegotiationReturnPrisoners nrp = new NegotiationReturnPrisoners(other, player);
                    neg.AddDemandItem(nrp);
                    neg.Update();
                }
            }

            neg.KeyItems.Add(nmp);

            // A stalemate between two AIs is concluded as accepted straight away, without asking
            // the listener or balancing the offer. Every other case is balanced first and then
            // sent.
            if (AutoPeace(other, wr))
                ConcludeNegotiationSafely(neg, true);
            else
            {
                negotiator.BalanceOffer(neg);
                SendOffer(neg);
            }

            // The blocker is added whether the peace was concluded or only sent. A rejected offer
            // therefore also waits 8 turns before it is repeated.
            blockers.Add(new OfferBlocker(other, OfferType.Peace, 8));
            Monitor(statusMsg, other);
            return true;
            // no need to explicitly abort other offers, because it doesn't make sense
            // to offer peace and NA/alliances at the same time.
        }

        /// <summary>
        /// Returns true only when both players are AI, a war record exists, and both the war's
        /// start and its last battle are more than 25 turns back. For example, with a start on turn
        /// 100, a last battle on turn 110 and the current turn 136, the differences are 36 and 26,
        /// so it returns true.
        /// </summary>
        private bool AutoPeace(Player other, WarRecord wr)
        {
            // AI players might sometimes make peace automatically after a long stalemate
            if (other.IsAI && player.IsAI && wr != null &&
                GameController.CurrentTurn - wr.LastBattleTurn > 25 &&
                GameController.CurrentTurn - wr.StartTurn > 25)
            {
                return true;
                // They will not accept unless they have become vassal though.
            }
            return false;
        }

        /// <summary>
        /// Proposes that this AI become the other player's vassal as its way of ending a war. It
        /// shares the Peace blocker with OfferPeace and sets it for 8 turns. It also sets the
        /// once-per-call vassal flag.
        /// </summary>
        private bool OfferPeaceAsVassal(Player other)
        {
            // Note that this method does not check if "SeekTerms" flag is set.
            if (Blocked(OfferType.Peace, other)) return false;

            if (!OfferHelper.CanOfferToBecomeVassal(player, other)) return false;
            if (aiRelations.WillingToBecomeVassal(other) != null)
                return false;
            if (offerredToBecomeVassalThisTurn) return false;

            Negotiation neg = new Negotiation(player, other);
            string statusMsg = "Seek Terms";
            NegotiationBecomeVassal nbv = new NegotiationBecomeVassal(player, other, false);
            neg.Update();
            neg.AddOfferItem(nbv);
            neg.Message = TextManager.Translate("DO Seek To Become Vassal");
            neg.KeyItems.Add(nbv);

            WarRecord wr = player.Relations.GetWarRecord(other);

            if (AutoPeace(other, wr))
                ConcludeNegotiationSafely(neg, true);
            else
            {
                negotiator.BalanceOffer(neg);
                SendOffer(neg);
            }

            blockers.Add(new OfferBlocker(other, OfferType.Peace, 8));
            offerredToBecomeVassalThisTurn = true;
            Monitor(statusMsg, other);
            return true;
        }

        /// <summary>
        /// Builds a prisoner deal in one of three forms. If both sides hold prisoners, it offers an
        /// exchange. If only we hold theirs, it asks a ransom for them. If only they hold ours, it
        /// pays 100 to get ours back. A deal between two AIs is concluded as accepted at once, and
        /// a human receives it as an offer.
        /// </summary>
        private bool OfferPrisoners(Player other)
        {
            if (Blocked(OfferType.Prisoners, other)) return false;

            // othersPrisoners means this AI holds the other player's prisoners. yourPrisoners
            // means the other player holds this AI's prisoners.
            bool othersPrisoners = aiPlayer.CourtManager.GetNumPrisoners(other) > 0;
            bool yourPrisoners = other.AIPlayer.CourtManager.GetNumPrisoners(player) > 0;
            if (!othersPrisoners && !yourPrisoners) return false;
            // Buying our own prisoners back costs a fixed 100, so it is not attempted if we have
            // less than that.
            if (!othersPrisoners && player.Money < 100) return false;
            bool AVsAI = player.IsAI && other.IsAI;            

            Negotiation neg = new Negotiation(player, other);
            if (othersPrisoners)
            {
                // Recorded before the offer is built, so the court manager knows an offer was made
                // even if it is later declined.
                aiPlayer.CourtManager.NotePrisonersOfferred(other);

                NegotiationReturnPrisoners nrp = new NegotiationReturnPrisoners(player, other);
                neg.AddOfferItem(nrp); 

                if (yourPrisoners) // exchange prisoners
                {
                    NegotiationReturnPrisoners nrp2 = new NegotiationReturnPrisoners(other, player);
                    neg.AddDemandItem(nrp2);
                    neg.KeyItems.Add(nrp2);
                    neg.Message = TextManager.Translate("DO Offer Prisoner Exchange");

                    // At peace, the exchange is left to the negotiator to balance. At war, only a
                    // one-way cash top-up is demanded, and only when what we give is worth more
                    // than 10 above what we get.
                    if (!DipHelper.AtWar(player, other))
                        negotiator.BalanceOffer(neg);
                    else
                    {
                        // The variable names are the reverse of what they hold. valOffering is the
                        // value to us of the prisoners we demand back. valDemanding is the value
                        // to the other player of the prisoners we hand over.
                        float valOffering = Negotiator.ValueOfItemSet(neg.ItemsDemanded, player, false, true);
                        float valDemanding = Negotiator.ValueOfItemSet(neg.ItemsOffered, other, false, false);
                        if (valDemanding > valOffering + 10 && !AVsAI)
                        {
                            // For example, if the prisoners we hand over are worth 50 to them and
                            // ours are worth 30 to us, then 50 > 30 + 10, so a payment of 20 is
                            // demanded. Between two AIs no payment is added.
                            NegotiationSinglePayment nsp = new NegotiationSinglePayment((int)(valDemanding - valOffering), other, player);
                            neg.AddDemandItem(nsp);
                        }
                    }
                }
                else // only asking for a ransom
                {
                    neg.Message = TextManager.Translate("DO Offer Ransom Prisoners Back");
                    float worth = Negotiator.ValueOfItemSet(neg.ItemsOffered, other, false, false);
                    // The ransom equals the value of the prisoners to the other player, truncated
                    // to a whole number.
                    NegotiationSinglePayment nsp = new NegotiationSinglePayment((int)worth, other, player);
                    neg.AddDemandItem(nsp);
                }
            }
            else // ransom or blackmail
            {
                NegotiationReturnPrisoners nrp = new NegotiationReturnPrisoners(other, player);
                neg.AddDemandItem(nrp);
                neg.KeyItems.Add(nrp);
                NegotiationSinglePayment nsp = new NegotiationSinglePayment(100, player, other);
                neg.AddOfferItem(nsp);
                neg.Message = TextManager.Translate("DO Offer Ransom Own Prisoners");
            }

            neg.Update();
            if (AVsAI)
                ConcludeNegotiationSafely(neg, true);
            else
                SendOffer(neg);

            blockers.Add(new OfferBlocker(other, OfferType.Prisoners, 8));
            Monitor("Prisoners Offer", other);
            return true;
        }

        /// <summary>
        /// Proposes a mutual reveal of capitals to a player this AI has never been in contact with.
        /// It waits until at least two turns after they met, needs trust of at least -0.2, and
        /// needs the other player to have a capital. No blocker is added.
        /// </summary>
        private bool OfferFirstContact(Player other)
        {
            if (player.Relations.WeHaveEverContacted(other)) return false;                
            if (GameController.CurrentTurn == 1) return false; // don't make first contents right at the start of the game
            if (GameController.CurrentTurn - player.Relations.GetTurnMet(other) < 2) return false;
            if (player.Relations.AtWar(other))
                return false;

            if (aiRelations.GetTrust(other) < -0.2)
                return false;

            if (other.Capital == null)
                return false;

            // AknowsB tests whether this AI has explored the other's capital. BknowsA tests
            // whether the other has explored ours, and counts as true when we have no capital
            // because there is nothing to reveal.
            bool AknowsB = other.Capital == null || player.Knowledge.Explored(other.Capital.Square);
            bool BknowsA = player.Capital == null || other.Knowledge.Explored(player.Capital.Square);

            if (AknowsB && BknowsA) return false;

            Negotiation neg = new Negotiation(player, other);
            if (OfferHelper.CanOfferCapitalLocation(other, player))
            {
                neg.AddDemandItem(new NegotiationRevealCapital(other, player));
                neg.KeyItems.Add(new NegotiationRevealCapital(other, player));
            }

            if (OfferHelper.CanOfferCapitalLocation(player, other))
                neg.AddOfferItem(new NegotiationRevealCapital(player, other));

            neg.Update();
            neg.Message = TextManager.Translate("DO First Contact Mutual Reveal");
            // If only one side can reveal, the counts differ and the negotiator balances the
            // single item. A mutual reveal is sent as it stands.
            if (neg.NumItemsDemanded != neg.NumItemsOffered)
            {
                negotiator.BalanceOffer(neg);
            }
            SendOffer(neg);
            Monitor("First Contact Offer", other);
            return true;
        }

        /// <summary>
        /// Gives money to a player whose stance is Support. It is skipped in deep or extreme
        /// savings mode and below 1000 gold. On success it sets a Support blocker for 10 turns.
        /// </summary>
        private bool OfferSupport(Player other)
        {
            DiplomaticStance ds = aiRelations.GetStance(other);
            if (ds != DiplomaticStance.Support)
                return false;
            if (Blocked(OfferType.Support, other))
                return false;

            FinanceManager.SavingTypes st = aiPlayer.FinanceManager.SavingsMode;
            if (st == FinanceManager.SavingTypes.Deep || st == FinanceManager.SavingTypes.Extreme)
                return false; // dont offer support sometimes
            if (player.Money < 1000) return false;

            // Half the treasury, capped at a quarter of expected income. For example, with 3000
            // gold and an income of 800, the 1500 is capped to 200.
            int amount = player.Money / 2;
            Utils.ClampMax(ref amount, player.ExpectedIncome() / 4);
            if (other.IsHuman)
                amount = Negotiator.RoundAmount(amount);

            // A lump sum is used when the amount is at least a sixth of the receiver's expected
            // income. With the 200 above and a receiver income of 900, the threshold is 150, so it
            // is a single payment. Otherwise, or if a single payment is not allowed, it falls back
            // to a regular payment of a tenth of our income.
            bool singlePayment = amount >= other.ExpectedIncome()/6;
            
            Negotiation neg = new Negotiation(player, other);

            if (singlePayment && OfferHelper.CanOfferSinglePayment(player, other))
                neg.AddOfferItem(new NegotiationSinglePayment(amount, player, other));
            else if (OfferHelper.CanOfferRegularPayment(player, other))
            {
                int amountInstallment = player.ExpectedIncome() / 10;
                neg.AddOfferItem(new NegotiationRegularPayment(amountInstallment, 10, player, other));
            }

            // Neither kind of payment could be offered, so nothing is sent and no blocker is set.
            if (neg.NumItemsOffered == 0) return false;
            
            neg.Message = TextManager.Translate("DO Support Gift");    
            SendOffer(neg);
            Monitor("Support Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.Support, 10));
            return true;
        }

        /// <summary>
        /// Offers a medium-term non-aggression pact. Overlord and vassal pairs are excluded, and so
        /// are pairs where a vassal is prevented from attacking. The stance must be
        /// ImproveRelations, Support, Neutral or Weaken. On success it sets a blocker for 10 turns.
        /// </summary>
        private bool OfferNonAggressionOrAlliance(Player other)
        {
            // If player or p are in a vassal/overlord arrangement then prevent an alliance
            // from being offerred.
            if (player.Relations.IsDirectOrIndirectOverlordOf(other))
                return false;
            if (other.Relations.IsDirectOrIndirectOverlordOf(player))
                return false;
            if (player.Relations.VassalPreventedFromAttacking(other))
                return false;
            if (other.Relations.VassalPreventedFromAttacking(player))
                return false;

            DiplomaticStance ds = aiRelations.GetStance(other);
            if (ds != DiplomaticStance.ImproveRelations &&
                ds != DiplomaticStance.Support &&
                ds != DiplomaticStance.Neutral &&
                ds != DiplomaticStance.Weaken)
                return false;
            if (Blocked(OfferType.NonAggressionOrAlliance, other))
                return false;      

            if (!player.Relations.WeHaveEverContacted(other))
                return false;
            // If a peace obligation toward this player still has more than two turns to run, no
            // pact is proposed yet.
            if (player.Relations.TurnsToKeepPeace(other) > 2)
                    return false;

            // Check that we are not neighbours
            if (ds == DiplomaticStance.Weaken)
            {
                // Under Weaken, a pact is offered only to a player who is a real threat. Any
                // moderate threat is enough for an AI with three or fewer settlements, but a
                // larger AI needs a threat of at least 2.
                int numThreatening;
                int modThreat = aiPlayer.IntellManager.ModerateThreatFromPlayer(other, out numThreatening);
                if (modThreat == 0) return false; // doesn't pose a threat anyway
                if (Settlement.NumSettlements(player) > 3 && modThreat < 2) return false; // doesn't pose a significant threat
            }
            else // not for weaken, because it will (afterwards) create a
                 // new number used for weakening purposes
            {
                // For the other stances, the pact is only worth it if the other player is near at
                // least one of our settlements.
                int numNear;
                if (aiPlayer.IntellManager.SettlementsOtherIsNear(other, out numNear) == 0)
                    return false;
            }

            // A neutral player we expect to attack us is offered a pact only if trust is at least
            // -0.2 and trust plus liking is above zero.
            if (aiRelations.ExpectedToAttack.Contains(other) && ds == DiplomaticStance.Neutral)
            {
                if (aiRelations.GetTrust(other) < -0.2f)
                    return false;

                if (aiRelations.GetTrust(other) + aiRelations.GetLiking(other) <= 0f)
                    return false;
            }

            bool singleOffer = false;

            if (OfferHelper.CanOfferDefensiveAlliance(player, other))
            {
            }

            Negotiation neg = new Negotiation(player, other);
            string msg = null;

            if (singleOffer)
            {
            }
            else if (OfferHelper.CanOfferNonAggression(player, other))
            {
                NegotiationNonAggression nna = new NegotiationNonAggression(GeneralRules.AgreementTermMedium, player, other);
                neg.AddOfferItem(nna);
                neg.KeyItems.Add(nna);
                msg = TextManager.Translate("DO Offer NA Pact");
            }

            // Nothing could be offered, so no blocker is set and the next builder in the chain is
            // tried.
            if (neg.NumItemsOffered == 0) return false;
            neg.Message = msg;

            negotiator.BalanceOffer(neg);
            SendOffer(neg);
            Monitor("Non Aggression Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.NonAggressionOrAlliance, 10));
            return true;
        }

        /// <summary>
        /// Moves a settlement between an overlord and its vassal, using the other player's or our
        /// own authority shortfall. Whichever side receives the settlement pays a third of its net
        /// income per turn, and only when that share is above 20. On success it sets a blocker for
        /// 20 turns.
        /// </summary>
        private bool SuggestSettlementTrade(Player other)
        {
            if (Blocked(OfferType.SettlementChange, other)) return false;
            string statusMsg = null;
            Settlement setToDemand = null, setToOffer = null;
            int perTurnPayment = 0;

            if (player.Relations.OverlordIndex == other.Index)
            {
                // The penalty is settlements minus authority. If we are the other player's vassal
                // and they are human, a penalty of zero or more means we ask for a settlement. For
                // example, 6 settlements and 6 authority gives 0, so we ask.
                int authPenalty = Settlement.NumSettlements(other) - other.GetAuthority();
                bool overlordOffersSetToVassal = other.IsHuman && authPenalty > -1;
                if (overlordOffersSetToVassal)
                {
                    setToDemand = GetSetForOverlordToTransfer(other, player);
                    statusMsg = TextManager.Translate("DO Vassal Asks For Settlement");
                    if (setToDemand != null)
                        perTurnPayment = (setToDemand.GetTotalIncome(false) - setToDemand.GetFacilityUpkeep()) / 3;
                }
            }
            else if (other.Relations.OverlordIndex == player.Index)
            {
                // If we are the overlord, a settlement is handed to the vassal only when our
                // settlement count exceeds our authority by at least 2. For a human vassal on Easy
                // difficulty, a difference of zero or more is enough.
                int authPenalty = Settlement.NumSettlements(player) - player.GetAuthority();
                bool vassalNeedsAuthority = authPenalty > 1;
                if (other.IsHuman && GameData.Current.DifficultyLevel == DifficultyLevel.Easy)
                    vassalNeedsAuthority = authPenalty > -1; // not quite so fussy.
                if (vassalNeedsAuthority)
                {
                    setToOffer = GetSetForOverlordToTransfer(player, other);
                    statusMsg = TextManager.Translate("DO Overlord Offers Settlement");
                    if (setToOffer != null)
                        perTurnPayment = (setToOffer.GetTotalIncome(false) - setToOffer.GetFacilityUpkeep()) / 3;
                }
            }

            // No settlement was suitable, or neither player's authority called for a transfer.
            if (setToDemand == null && setToOffer == null)
                return false;            

            Negotiation neg = new Negotiation(player, other);
            if (setToDemand != null)
            {
                NegotiationGiveSettlement ngs = new NegotiationGiveSettlement(other, player,
                                                                              true, setToDemand);
                neg.AddDemandItem(ngs);
                neg.KeyItems.Add(ngs);
                if (perTurnPayment > 20)
                {
                    NegotiationRegularPayment nrp = new NegotiationRegularPayment(
                        perTurnPayment, Int32.MaxValue, player, other);
                    neg.AddOfferItem(nrp);
                }
            }
            else
            {
                NegotiationGiveSettlement ngs = new NegotiationGiveSettlement(player, other,
                                                                              false, setToOffer);
                neg.AddOfferItem(ngs);
                if (perTurnPayment > 20)
                {
                    NegotiationRegularPayment nrp = new NegotiationRegularPayment(
                        perTurnPayment, Int32.MaxValue, other, player);
                    neg.AddDemandItem(nrp);
                }
            }

            neg.Message = statusMsg;
            SendOffer(neg);
            Monitor("Settlement Trade Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.SettlementChange, 20));
            return true;
        }

        /// <summary>
        /// Chooses the giver's least valuable settlement that could go to the receiver, or returns
        /// null. The settlement has to be offerable, linked to the receiver or to a protected
        /// player by founder or previous owner, and within 20 of a settlement the receiver owns.
        /// </summary>
        private Settlement GetSetForOverlordToTransfer(Player giver, Player receiver)
        {
            Player pToProtect;
            // For a noble-rebel receiver, the protected player is the one whose faction it
            // rebelled against. For any other receiver, it is a player whose faction rebelled
            // against the receiver. If no such player exists, it is null.
            if (receiver.Faction.IsNobleRebel)
                pToProtect = Player.Players.Find(x => x.Faction == receiver.Faction.RebellionAgainst);
            else
                pToProtect = Player.Players.Find(x => x.Faction.RebellionAgainst == receiver.Faction);
            Settlement bestSet = null;
            int bestScore = Int32.MaxValue;
            foreach (Settlement set in Settlement.OfPlayer(giver))
            {
                if (!OfferHelper.CanOfferSettlement(giver, receiver, set, false))
                    continue;
                
                // A settlement is kept if it was founded by or previously owned by the receiver or
                // the protected player. It is also kept whenever there is no protected player.
                if (set.Founder != receiver &&
                    set.PreviousOwnerIndex != receiver.Index &&
                    pToProtect != null && set.Founder != pToProtect
                    && set.PreviousOwnerIndex != pToProtect.Index) continue;

                var setsByReceiver = Settlement.Map.GetAllInRange(set.Square, 20);
                setsByReceiver.RemoveAll(x => x.Owner != receiver);
                if (setsByReceiver.Count == 0) continue;

                // Population weighs ten times as much as income, and the lowest score wins. For
                // example, population 5 with income 30 scores 80 and beats population 3 with
                // income 60, which scores 90.
                int score = set.PopManager.TotalPopulation * 10 + set.GetTotalIncome(true);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestSet = set;
                }
            }
            return bestSet;
        }

        /// <summary>
        /// Asks the other player to attack a shared enemy. The enemy is chosen from this AI's real
        /// and potential enemies by a series of filters, and then by the highest rank. On success
        /// it sets a blocker for 20 turns.
        /// </summary>
        private bool SuggestOffensiveAlliance(Player other)
        {
            if (Blocked(OfferType.OffensiveAlliance, other)) return false;
            if (other.IsHuman && aiRelations.FactionIsWinning(other)) return false;

            DiplomaticStance ds = aiRelations.GetStance(other);
            if (ds == DiplomaticStance.Attack || ds == DiplomaticStance.PrepareToAttack ||
                ds == DiplomaticStance.Weaken) return false;

            Player otherAlreadyConsidering = null;
            int alreadyConsidering = 0;
            // Each candidate must pass all the filters below before it is ranked. A skipped
            // candidate simply moves the loop on to the next one.
            foreach (Player p in aiRelations.RealAndPotentialEnemies())
            {                
                // I think this lot below is right, even though it's a big massive list of excluding factors...
                // It doesn't make sense to suggest an alliance against rebels
                if (p.Faction.IsPeasantRebel || p.Faction.IsBandit)
                    continue;
                if (Settlement.NumSettlements(p) < 4 && !player.Relations.AtWar(p) && GameController.CurrentTurn < 30)
                    continue;
                if (p.IsHuman && other.IsAI && GameData.Current.DifficultyLevel == DifficultyLevel.Easy)
                    continue; // Don't work against humans
                if (p.IsHuman && other.IsAI && GameData.Current.DifficultyLevel == DifficultyLevel.Normal &&
                    GameController.CurrentTurn < 100)
                    continue; // Don't work against humans
                if (!other.Relations.Known(p))
                    continue; // Don't know who this is
                if (other.Relations.AtWar(p))
                    continue; // Already at war, no need
                if (other.Relations.TurnsToKeepPeace(p) > 3)
                    continue; // Don't work against have just offered peace to p
                if (other.Relations.IsDirectOrIndirectOverlordOf(p))
                    continue; // Don't work against our vassal. Probably don't work for our vassal, but test it.
                if (other.AIPlayer.IntellManager.NumSettlementsOfPlayerWeCanAttack(p) == 0)
                    continue;
                if (aiPlayer.IntellManager.NumSettlementsOfPlayerWeCanAttack(p) == 0)
                    continue;
                if (other.Relations.GetObligationToAttack(p) != null)
                    continue;
                // At this point, either we're at war with them, or we know it's a realistic enemy, or
                // they're basically a beast.
                if (IntellManager.GetMilitaryStrength(player) > IntellManager.GetMilitaryStrength(p) * 1.5f)
                    continue; // We're stronger!

                // If the other player is already in a war, it is only asked to take on another
                // when its alliance has at least twice the military strength of the enemies facing
                // it.
                if (other.Relations.AtWarWithAny())
                {
                    RelationshipManager.WarStrength ws = new RelationshipManager.WarStrength(other);
                    if (ws.allianceTotalMil < ws.enemyTotalAgainstUsMil * 2)
                        continue; //... and we're much stronger than them.
                }

                // Rank starts at 1. It becomes 4 if we are at war with the candidate, or 2 if we
                // are preparing to attack it. It is then doubled for a human, and doubled again
                // for a human who is winning. An at-war, winning human therefore ranks 16. Ties
                // keep the earlier candidate because the comparison is strict.
                int rank = 1;
                if (player.Relations.AtWar(p)) rank = 4;
                else if (aiRelations.PrepareToAttack.Contains(p)) rank *= 2;
                if (p.IsHuman) rank *= 2;
                if (p.IsHuman && aiRelations.FactionIsWinning(p)) rank *= 2;

                if (rank > alreadyConsidering)
                {
                    alreadyConsidering = rank;
                    otherAlreadyConsidering = p;
                }
            }
            if (otherAlreadyConsidering == null) return false;
            // Having found a candidate, the offer is still dropped when both the other player and
            // the target are AIs.
            if (other.IsAI && otherAlreadyConsidering.IsAI)
                return false; // AIs won't attack AIs, remember - we check this more than once.
            
            Negotiation neg = new Negotiation(player, other);
            NegotiationAttackPlayer nap = new NegotiationAttackPlayer(otherAlreadyConsidering,
                                                                      GeneralRules.OffensiveAllianceTurns,
                                                                      other, player);
            neg.AddDemandItem(nap);
            neg.KeyItems.Add(nap);

            // If we are not yet at war with the target, we offer our own attack in return. If we
            // are already at war, we only ask for theirs, and the negotiator balances the request.
            if (!player.Relations.AtWar(otherAlreadyConsidering))
            {
                NegotiationAttackPlayer nap2 = new NegotiationAttackPlayer(otherAlreadyConsidering,
                                                                           GeneralRules.OffensiveAllianceTurns,
                                                                           player, other);
                neg.AddOfferItem(nap2);
                neg.Message = TextManager.GetRandomTranslated("DO Offer Offensive Alliance");
            }
            else
            {
                neg.Message = TextManager.GetRandomTranslated("DO Ask To Attack");
                negotiator.BalanceOffer(neg);
            }

            bool alreadyDecided = false;

            // An AI that dislikes a winning human, and cares about that human winning, is treated
            // as agreeing already. The deal is concluded as accepted without asking it.
            if (otherAlreadyConsidering.IsHuman && other.IsAI &&
                other.AIPlayer.AIRelations.GetLiking(otherAlreadyConsidering) < 0.1f &&
                aiRelations.FactionIsWinning(otherAlreadyConsidering) &&
                other.AIPlayer.AIRelations.CareAboutOtherWinning(otherAlreadyConsidering))
            {
                alreadyDecided = true;
            }

            if (alreadyDecided)
            {
                ConcludeNegotiationSafely(neg, true);
                DipHelper.ShowContacted(player, other);
                // We can put the ShowAcceptedNews into ConcludeNegotiationSafely if
                // we want it to happen.
            }
            else
                SendOffer(neg);

            Monitor("Offensive alliance", other);
            blockers.Add(new OfferBlocker(other, OfferType.OffensiveAlliance, 20));
            return true;
        }

        /// <summary>
        /// Proposes ending a trade embargo when either side is able to lift one. It is skipped if
        /// we still want an embargo, or if resuming trade is estimated to be worth less than 10. On
        /// success it sets a blocker for 20 turns.
        /// </summary>
        private bool OfferLiftTradeEmbargo(Player other)
        {
            if (Blocked(OfferType.LiftTradeEmbargo, other)) return false;

            bool canLiftEmbargo = OfferHelper.CanOfferLiftEmbargo(player, other);
            bool asksLiftEmbargo = OfferHelper.CanOfferLiftEmbargo(other, player);
            if (!canLiftEmbargo && !asksLiftEmbargo)
                return false;

            if (aiRelations.WantToEmbargo(other))
                return false;
            if (TradeManager.EstimateValueOfResumingTrade(player, other) < 10)
                return false;

            Negotiation neg = new Negotiation(player, other);            
            // If we can lift an embargo, lifting it is what we offer. Otherwise we demand that the
            // other player lift theirs.
            if (canLiftEmbargo)
            {
                NegotiationLiftTradeEmbargo nlte = new NegotiationLiftTradeEmbargo(player, other,
                                                                                   GeneralRules.AgreementTermLong);
                neg.AddOfferItem(nlte);
                neg.KeyItems.Add(nlte);
            }
            else
            {
                NegotiationLiftTradeEmbargo nlte = new NegotiationLiftTradeEmbargo(other, player,
                                                                                   GeneralRules.AgreementTermLong);
                neg.AddDemandItem(nlte);
                neg.KeyItems.Add(nlte);
            }
            neg.Message = TextManager.Translate("DO Resume Trade");
            // If asking for an embargo, the other guy will receive no benefit so will not accept.
            // Doesn't work to reward the player instead, because he could spam lots of negotiations.
            negotiator.BalanceOffer(neg);
            SendOffer(neg);
            Monitor("Resume Trade Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.LiftTradeEmbargo, 20));
            return true;
        }

        /// <summary>
        /// From turn 5 on, offers a trade embargo against a player this AI wants to embargo. No
        /// blocker is set, so the attempt is limited only by the turn check, the OfferHelper check
        /// and the aiRelations check.
        /// </summary>
        private bool TestTradeEmbargo(Player other)
        {
            if (GameController.CurrentTurn < 5) return false;
            if (!OfferHelper.CanOfferTradeEmbargo(player, other))
                return false;
            if (!aiRelations.WantToEmbargo(other))
                return false;

            Negotiation neg = new Negotiation(player, other);
            NegotiationTradeEmbargo nte = new NegotiationTradeEmbargo(player, other);
            neg.AddOfferItem(nte);
            neg.Message = TextManager.Translate("DO Trade Embargo");            
            SendOffer(neg);
            Monitor("Trade Embargo", other);
            return true;
        }

        /// <summary>
        /// Trades knowledge of where enemy settlements are. We demand the other player's sightings
        /// of enemies we are fighting or plan to fight. We offer ours for enemies they fight or are
        /// obliged to attack. In each case our side, or theirs, needs a unit stack within 20 of a
        /// disclosed settlement. On success it sets a blocker for 20 turns.
        /// </summary>
        private bool SuggestEnemyInfoTrade(Player other)
        {
            if (Blocked(OfferType.EnemyInfo, other))
                return false;

            bool demandAnything = false;
            bool offerAnything = false;
            bool mutualWar = false;

            if (other.Relations.AtWarWithAny())
            {
                List<Player> enemies = other.Relations.GetEnemyList();
                bool willingToGiveAway = false;
                foreach (Player p in enemies)
                {
                    // We are interested in their information if we are at war with any of their
                    // enemies, or hold an attacking stance toward one of them.
                    if (player.Relations.AtWar(p))
                        willingToGiveAway = true;
                    else
                    {
                        DiplomaticStance ds = aiRelations.GetStance(p);
                        if (ds == DiplomaticStance.PrepareToAttack ||
                            ds == DiplomaticStance.Attack || ds == DiplomaticStance.Weaken)
                            willingToGiveAway = true;
                    }
                }

                if (willingToGiveAway)
                {
                    // I think we can use enemy settlements in this situation, because
                    // if you know they are at war with an enemy you also know some things about
                    // their vision, e.g. how big an area they've explored.
                    List<Settlement> possibleEnemySets =
                        DipHelper.EnemyLocationsToDisclose(other, player);
                    foreach (Settlement set in possibleEnemySets)
                    {
                        if (player.Relations.AtWar(set.Owner))
                        {
                            if (UnitStack.Map.ExistsInRange(set.Square, 20,
                                x => x.Player == player))
                            {
                                // We are at war with the owner and have a stack nearby. That is
                                // enough to demand, and it also marks the deal as a mutual war for
                                // the message, so the scan stops here.
                                mutualWar = demandAnything = true;
                                break;
                            }
                        }
                        else
                        {
                            DiplomaticStance ds = aiRelations.GetStance(set.Owner);
                            if (ds == DiplomaticStance.PrepareToAttack ||
                                ds == DiplomaticStance.Attack || ds == DiplomaticStance.Weaken)
                            {
                                if (UnitStack.Map.ExistsInRange(set.Square, 20,
                                    x => x.Player == player))
                                    demandAnything = true;
                            }
                        }
                    }
                }
            }

            if (player.Relations.AtWarWithAny())
            {
                // The other player's attack obligations toward us count like an actual war when we
                // decide whether our information is useful to them.
                List<ObligationBase> aiObligations = other.Relations.GetObligationsTo(player);
                List<Player> enemies = player.Relations.GetEnemyList();
                bool willingToGiveAway = false;
                foreach (Player p in enemies)
                {
                    if (other.Relations.AtWar(p))
                        willingToGiveAway = true;
                    else if (aiObligations.Exists(x => x is ObligationAttack &&
                        (x as ObligationAttack).TargetIndex == p.Index))
                        willingToGiveAway = true;
                }
                if (willingToGiveAway)
                {
                    // I think we can use enemy settlements in this situation, because
                    // if you know they are at war with an enemy you also know some things about
                    // their vision, e.g. how big an area they've explored.
                    List<Settlement> possibleEnemySets =
                        DipHelper.EnemyLocationsToDisclose(player, other);
                    foreach (Settlement set in possibleEnemySets)
                    {                        
                        if (other.Relations.AtWar(set.Owner))
                        {
                            if (UnitStack.Map.ExistsInRange(set.Square, 20,
                                x => x.Player == other))
                            {
                                offerAnything = true;
                                break;
                            }
                        }
                        else if (aiObligations.Exists(x => x is ObligationAttack &&
                            (x as ObligationAttack).TargetIndex == set.Owner.Index))
                        {
                            if (UnitStack.Map.ExistsInRange(set.Square, 20,
                                x => x.Player == other))
                            {
                                offerAnything = true;
                                break;
                            }
                        }              
                    }
                }
            }

            if (!offerAnything && !demandAnything) return false;

            // If the deal only gives information away, it is sent only to a vassal, an overlord,
            // or a player we Support or want to ImproveRelations with.
            if (offerAnything && !demandAnything &&
                !player.Relations.IsDirectOrIndirectVassalOf(other) &&
                !player.Relations.IsDirectOrIndirectOverlordOf(other))
            {
                // Only bother with one-way deals when we have good relations
                // type of relations until now. Otherwise just ask for mutual info instead.
                DiplomaticStance ds = aiRelations.GetStance(other);
                if (ds != DiplomaticStance.Support &&
                    ds != DiplomaticStance.ImproveRelations)
                    return false;
            }                

            Negotiation neg = new Negotiation(player, other);

            string msg = null;
            if (demandAnything)
            {
                NegotiationEnemyLocations nel = new NegotiationEnemyLocations(other, player, true);
                neg.AddDemandItem(nel);
                neg.KeyItems.Add(nel);
                if (offerAnything)
                {
                    // Let's not use RoundEnemyLocations, since our AIs can determine that too easily.
                    NegotiationEnemyLocations nel2 = new NegotiationEnemyLocations(player, other, false);
                    neg.AddOfferItem(nel2);                    
                    msg = TextManager.Translate("DO Exchange Enemy Information");
                }
                else if (mutualWar)
                    msg = TextManager.Translate("DO Ask For Mutual Enemy Info");
                else
                    msg = TextManager.Translate("DO Ask For Enemy Info");
            }
            else
            {
                NegotiationEnemyLocations nel = new NegotiationEnemyLocations(player, other, false);
                neg.AddOfferItem(nel);
                msg = TextManager.Translate("DO Give Enemy Information");
            }

            neg.Message = msg;
            SendOffer(neg);
            Monitor("Enemy Locations Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.EnemyInfo, 20));
            return true;
        }

        /// <summary>
        /// Routes the negotiation according to who the listener is. The current local player,
        /// outside LAN, gets a blocking dialog. Declarations go to a local human's dialog or are
        /// concluded straight away. Other offers become a queued message. In hidden-humans mode
        /// they become a multiplayer order. An AI listener gets the automatic exchange in
        /// NegotiateWithAI.
        /// </summary>
        private void SendOffer(Negotiation neg)
        {
            // Cleared first, so that after a queued message or a multiplayer order they stay null
            // and no outcome from an earlier offer is carried over.
            lastResponse = null;
            lastNegotiation = null;
            if (neg.Listener.IsHuman)
            {
                if (neg.Listener == GameController.CurrentPlayer && GameController.MultiplayerType != GameController.GameType.LAN)
                    OpenNegotiationDialogWithPlayer(neg);
                else if (!GameData.Current.MPHiddenHumans)
                {
                    if (neg.Status == Negotiation.StatusType.Declaration)
                    {
                        // AI has declared war, or peace - previously made proposal.
                        if (neg.Listener.IsLocalHuman)
                            OpenNegotiationDialogWithPlayer(neg);
                        else
                            // conclude War/Peace.
                            ConcludeNegotiationSafely(neg, true);
                    }
                    else
                    {
                        DiplomaticOfferMessage dom = new DiplomaticOfferMessage(player, neg);
                        neg.Listener.AddMessage(dom);
                    }
                }
                else
                {
                    // AIs can BS to hidden humans. How nasty!
                    neg.Message = String.Empty;
                    neg.OnOfferredInMP();
                    Orders.AddNegotiationOrder(player, neg, Response.ResponseType.Counter, false);
                    player.Relations.MadeNewProposal(neg.Listener);
                }
            }
            else // AI
            {
                NegotiateWithAI(neg);
            }
        }

        /// <summary>
        /// Blocks the calling thread, polling every 100 ms. It waits for the game screen, opens the
        /// negotiation, waits until the screen reports the offer resolved, and then waits for the
        /// game screen to return before it reads the result.
        /// </summary>
        private void OpenNegotiationDialogWithPlayer(Negotiation neg)
        {
            // Make OfferInitiator wait until the player has responded.           
            while (UIManager.CurrentScreen != UIManager.Screen.Game)
                System.Threading.Thread.Sleep(100);
            NegotiationScreen.OpenForThreadedAIOfferToPlayer(neg);
            while (!NegotiationScreen.AIOfferResolved)
                System.Threading.Thread.Sleep(100);
            while (UIManager.CurrentScreen != UIManager.Screen.Game)
                System.Threading.Thread.Sleep(100);
            // No response means the dialog closed without an answer. The offer is then kept as a
            // message in the listener's inbox, and no result is recorded.
            if (NegotiationScreen.LastResponse == null)
            {
                DiplomaticOfferMessage dom = new DiplomaticOfferMessage(player, neg);
                neg.Listener.AddMessage(dom);
                lastResponse = null;
                // Creating a message leads to a delay before the player gets to deal with the
                // message, but we should still see that it is constantly saying "their offer awaits you".
            }
            else
            {
                lastResponse = NegotiationScreen.LastResponse;
                lastNegotiation = NegotiationScreen.LastCompletedNegotiation;
            }
        }

        /// <summary>
        /// Runs on the main thread through AppController.InvokeOnMainThread. It unpacks the
        /// negotiation and the accepted flag, concludes the negotiation, and only then sets the
        /// flag that the waiting thread polls.
        /// </summary>
        private void ConcludeNegotiationOnMainThread(object param)
        {
            Pair<Negotiation, bool> nb = param as Pair<Negotiation, bool>;
            Negotiation neg = nb.first;
            neg.Conclude(nb.second);
            negotiationConcludedOnMainThread = true;
        }

        /// <summary>
        /// Alternates counter-offers between the listening AI and this AI until one side accepts or
        /// declines. An exchange that lasts too long is cut off as a decline. The final negotiation
        /// is concluded as accepted only when the last answer was Accept.
        /// </summary>
        private void NegotiateWithAI(Negotiation neg)
        {
            // overly complicated negotiating stuff
            Response resp;
            while (true)
            {
                resp = neg.Listener.AIPlayer.AIRelations.RespondToOffer(neg);
                if (resp.Answer != Response.ResponseType.Counter)
                    break;
                // The round limit is read from the negotiation currently in hand, which is
                // replaced by each counter-offer as the exchange goes on.
                if (neg.NumRounds > 3)
                {
                    // too many rounds; give up.
                    resp = new Response(Response.ResponseType.Decline, String.Empty);
                    break;
                }

                neg = resp.CounterOffer;
                // This AI now answers the listener's counter-offer. If it accepts, the loop ends
                // with neg set to that counter-offer, so the counter-offer is what gets concluded.
                resp = aiRelations.RespondToOffer(neg);
                if (resp.Answer != Response.ResponseType.Counter)
                    break;
                neg = resp.CounterOffer;
            }

            ConcludeNegotiationSafely(neg, (resp.Answer == Response.ResponseType.Accept));
            DipHelper.ShowContacted(neg.Proposer, neg.Listener);
            lastResponse = resp;
            lastNegotiation = neg;
        }

        /// <summary>
        /// A blocker created with 8 on turn T is still in force from T+1 to T+7 (Turns 7 down to
        /// 1). It is removed on T+8, when it reaches 0, as long as MakeOffers runs once per turn.
        /// </summary>
        private void UpdateBlockers()
        {
            foreach (OfferBlocker ob in blockers)
                ob.Turns--;
            blockers.RemoveAll(x => x.Turns <= 0);
        }

        private bool Blocked(OfferType t, Player p)
        {
            // Matches on offer type and player index only. Any position stored on the blocker is
            // ignored.
            return blockers.Exists(x => x.Type == t && x.PlayerIndex == p.Index);
        }

        private bool Blocked(OfferType t, Player p, SPos pos)
        {
            // Requires the stored position to match as well. A blocker made with the short
            // constructor holds (-1, -1), so it only matches that position.
            return blockers.Exists(x => x.Type == t && x.PlayerIndex == p.Index &&
                x.Pos == pos);
        }

        /// <summary>
        /// Queues the conclusion on the main thread and then sleeps in 10 ms steps until the flag
        /// is set. The flag is reset before the queue call, so a value left over from an earlier
        /// conclusion cannot end the wait early.
        /// </summary>
        private void ConcludeNegotiationSafely(Negotiation neg, bool accepted)
        {
            negotiationConcludedOnMainThread = false;
            Pair<Negotiation, bool> nb = new Pair<Negotiation, bool>(neg, accepted);
            AppController.InvokeOnMainThread(ConcludeNegotiationOnMainThread, nb);
            while (!negotiationConcludedOnMainThread)
                System.Threading.Thread.Sleep(10);
        }

        private void Monitor(string item, Player target)
        {
        }
    }
}
