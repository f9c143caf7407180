/*
 * Builds the candidate item lists for a diplomatic negotiation. GetOfferableableItems covers what
 * the proposer can give, and GetDemandableItems covers what the proposer can ask of the listener.
 * Both read Proposer and Listener from the Negotiation and run a series of Can… predicates that
 * check relations, map knowledge, faction rules and court state, adding one new item object for
 * each case that passes. The demand builder reuses the same predicates with the two players
 * swapped, so the listener becomes the giving side. Only the offer list then sets each item's
 * Enabled flag through EnableDisableItems; the demand list is returned without that pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    static class OfferHelper
    {

        #region helpers

        /// <summary>
        /// Matches the exact runtime type, so a subclass of the given type does not count. Returns
        /// true only when at least one matching item is also enabled, and false for an empty list.
        /// </summary>
        public static bool OfferListHasEnabledType(List<OfferItemBase> items, Type type)
        {
            var item = items.Find(x => x.GetType() == type && x.Enabled);
            return (item != null);
        }

        /// <summary>
        /// Overwrites every item's Enabled flag with the item's own ShouldBeEnabled verdict,
        /// passing isDemand through, so any earlier manual enabling is lost.
        /// </summary>
        public static void EnableDisableItems(List<OfferItemBase> items, Negotiation neg, bool isDemand)
        {
            foreach (var item in items)
            {
                item.Enabled = item.ShouldBeEnabled(neg, isDemand);
            }
        }

        #endregion

        #region get object lists

        /// <summary>
        /// Builds the proposer-gives list. With fullList false it keeps only payments, emperor
        /// recognition, capital and enemy information, settlements, military support, recruitment
        /// rights and prisoners. With fullList true it also adds peace, war, pacts, alliances,
        /// attack requests, vassalage, embargo items, special capabilities, troops and marriage.
        /// Items are created with the demand flag false, and the list ends by running the generic
        /// enable/disable pass.
        /// </summary>
        internal static List<OfferItemBase> GetOfferableableItems(Negotiation neg, bool fullList)
        {
            var giver = neg.Proposer;
            var receiver = neg.Listener;

            var items = new List<OfferItemBase>();
            
            // payments
            if (OfferHelper.CanOfferSinglePayment(giver, receiver))
                items.Add(new OfferSinglePayment(neg, false));
            // Regular payments come in three terms: short, medium, and int.MaxValue, which is
            // passed as the term of an open-ended payment.
            if (OfferHelper.CanOfferRegularPayment(giver, receiver))
            {
                items.Add(new OfferRegularPayment(neg, false, GeneralRules.PaymentTermShort));
                items.Add(new OfferRegularPayment(neg, false, GeneralRules.PaymentTermMedium));
                items.Add(new OfferRegularPayment(neg, false, int.MaxValue));
            }

            // agreements
            if (giver.Relations.AtWar(receiver))
            {
                // Peace is only listed while the two players are at war and the full list is
                // requested, with one short-term and one long-term variant.
                if (fullList && OfferHelper.CanOfferPeace(neg))
                {
                    items.Add(new OfferPeace(neg, false, GeneralRules.AgreementTermShort));
                    items.Add(new OfferPeace(neg, false, GeneralRules.AgreementTermLong));
                } 
            }
            else
            {
                if (fullList)
                {
                    // A war declaration is withheld when the giver is the receiver's overlord at
                    // any depth, when a vassal tie blocks attacking, or when either faction's
                    // rules forbid attacking or being attacked.
                    if (!giver.Relations.IsDirectOrIndirectOverlordOf(receiver) &&
                        !giver.Relations.VassalPreventedFromAttacking(receiver) &&
                        !giver.Faction.Rules.NoAttacking && !receiver.Faction.Rules.CannotBeAttacked)
                    {
                        items.Add(new OfferDeclareWar(neg, false));
                    }

                    if (OfferHelper.CanOfferNonAggression(giver, receiver))
                    {
                        items.Add(new OfferNonAggression(neg, false, GeneralRules.AgreementTermMedium));
                    }

                    if (OfferHelper.CanOfferDefensiveAlliance(giver, receiver))
                    {
                        items.Add(new OfferDefensiveAlliance(neg, false, GeneralRules.AgreementTermLong));
                    }

                    // Player.Players also contains the giver and the receiver, but
                    // CanOfferToAttack rejects both, so only third parties produce
                    // OfferAttackPlayer items.
                    foreach (var target in Player.Players)
                    {
                        if (OfferHelper.CanOfferToAttack(giver, receiver, target))
                        {
                            items.Add(new OfferAttackPlayer(neg, false, target.Index, GeneralRules.OffensiveAllianceTurns));
                        }
                    }
                }
            }

            // vassalage
            if (fullList && OfferHelper.CanOfferToBecomeVassal(giver, receiver))
                items.Add(new OfferBecomeVassal(neg, false));
            // Emperor recognition is checked whether or not fullList is set.
            if (OfferHelper.CanOfferToRecognizeEmperor(giver, receiver))
                items.Add(new OfferRecognizeEmperor(neg, false));

            // information
            if (fullList && !giver.Relations.AtWar(receiver))
            {
                // Both embargo items sit inside the not-at-war branch, and CanOfferTradeEmbargo
                // also rejects war on its own.
                if (OfferHelper.CanOfferTradeEmbargo(giver, receiver))
                    items.Add(new DeclareTradeEmbargo(neg, false));
                if (OfferHelper.CanOfferLiftEmbargo(giver, receiver))
                    items.Add(new LiftTradeEmbargo(neg, false, GeneralRules.AgreementTermLong));
            }
            if (OfferHelper.CanOfferCapitalLocation(giver, receiver))
                items.Add(new OfferRevealCapital(neg, false));
            if (OfferHelper.CanOfferEnemyInformation(giver, receiver))
                items.Add(new OfferRevealEnemyLocations(neg, false));

            // settlements
            foreach (Settlement set in Settlement.OfPlayer(giver))
            {
                // Each of the giver's settlements is tested on its own, so one OfferGiveSettlement
                // item is added per qualifying settlement.
                if (OfferHelper.CanOfferSettlement(giver, receiver, set, false))
                    items.Add(new OfferGiveSettlement(neg, false, set));
            }

            // military
            if (OfferHelper.CanOfferMilitarySupport(giver, receiver))
                items.Add(new OfferMilitarySupport(neg, false));

            // special abilities
            if (fullList)
            {
                // The capability item wraps the first capability whose Ability matches, found
                // through Find, and is added only after Has confirms one exists.
                if (giver.Capabilities.Has(CapabilityType.PuppetEmperor))
                    items.Add(new OfferCapabilityItem(neg, false, giver.Capabilities.Find(x => { return x.Ability == CapabilityType.PuppetEmperor; })));
                if (giver.Capabilities.Has(CapabilityType.ImperialJadeSeal))
                    items.Add(new OfferCapabilityItem(neg, false, giver.Capabilities.Find(x => { return x.Ability == CapabilityType.ImperialJadeSeal; })));
            }

            // stacks
            if (fullList)
            {
                foreach (UnitStack st in UnitStack.OfPlayer(giver))
                {
                    if (OfferHelper.CanOfferStack(st, receiver))
                        items.Add(new OfferTroops(neg, false, st));
                }
            }

            // royal court
            CourtCharacter playerChar, traderChar;
            // Because the && chain short-circuits, CanOfferMarriageAlliance only runs when the
            // full list is wanted and the royal court is in use. Its out values name the giver's
            // character first and the receiver's second.
            if (fullList && GameData.Current.UseRoyalCourt && OfferHelper.CanOfferMarriageAlliance(giver, receiver, out playerChar, out traderChar))
                items.Add(new OfferMarriageAlliance(neg, false, playerChar, traderChar));

            // recruitment
            int numSetsCanOffer = 0;
            // Each qualifying settlement gets its own recruitment-rights item and is counted,
            // because the combined item below is only worth adding when more than one settlement
            // qualifies.
            foreach (Settlement set in Settlement.OfPlayer(giver))
            {
                if (OfferHelper.CanOfferRecruitmentRights(set, receiver))
                {
                    items.Add(new OfferRecruitmentRights(neg, false, set, 10));
                    numSetsCanOffer++;
                }
            }
            // the offer all items has to be after the individual ones so that if there are no items 
            // the distill offers algorithm will know whether it's generally impossible or cannot do at the moment
            if (numSetsCanOffer > 1)
                items.Add(new OfferRecruitmentRights(neg, false, null, 10));

            // return prisoners
            if (GameData.Current.UseRoyalCourt && CharacterHelper.GetNumPrisonersHeld(giver, receiver) > 0)
                items.Add(new OfferReturnPrisoners(neg, false));

            // enable/disable based on generic rules
            OfferHelper.EnableDisableItems(items, neg, false);

            // finish
            return items;
        }

        /// <summary>
        /// Blocked when the giver is the receiver's vassal at any depth, or when the giver already
        /// gives the receiver military support.
        /// </summary>
        static bool CanOfferMilitarySupport(Player giver, Player receiver)
        {
            if (giver.Relations.IsDirectOrIndirectVassalOf(receiver))
                return false;
            if (giver.Relations.GivesMilitarySupport(receiver))
                return false;
            return true;
        }

        /// <summary>
        /// The owner of the settlement is the giving side. The receiver must have explored the
        /// settlement's square. If GetRecruitmentRightsAllowedFor returns 0 or 1 the settlement
        /// passes; if it returns 2 or more it is rejected.
        /// </summary>
        static bool CanOfferRecruitmentRights(Settlement set, Player receiver)
        {
            if (set.Owner.Relations.IsDirectOrIndirectVassalOf(receiver))
                return false;
            if (!receiver.Knowledge.Explored(set.Square))
                return false;
            if (set.Owner.Relations.GetRecruitmentRightsAllowedFor(receiver, set) > 1)
                return false;
            return true;
        }

        /// <summary>
        /// Tries a woman of the giver's court first, then one of the receiver's court. In the
        /// second call the out arguments are swapped, so giverChar still holds the giver's
        /// character and receiverChar the receiver's, whichever side supplies the bride.
        /// </summary>
        static bool CanOfferMarriageAlliance(Player giver, Player receiver, out CourtCharacter giverChar, out CourtCharacter receiverChar)
        {
            giverChar = receiverChar = null;
            if (CanOfferWomanForMarriageAlliance(giver, receiver, out giverChar, out receiverChar))
                return true;
            if (CanOfferWomanForMarriageAlliance(receiver, giver, out receiverChar, out giverChar))
                return true;
            return false;
        }

        /// <summary>
        /// Picks the receiver's groom: the faction leader if unmarried, otherwise the heir if
        /// unmarried. If neither qualifies, or the giver has no leader, nothing is searched. Brides
        /// are then sought among the giver leader's relationships, and the first one accepted by
        /// CharacterHelper.CanMarry wins.
        /// </summary>
        static bool CanOfferWomanForMarriageAlliance(Player giver, Player receiver, out CourtCharacter giverChar, out CourtCharacter receiverChar)
        {
            receiverChar = null;
            giverChar = null;

            // we need to have a male unmarried receiver who is either a leader or an heir
            CourtCharacter receiverLeader = CourtCharacter.GetFactionLeader(receiver);
            if (receiverLeader != null && !receiverLeader.IsMarried())
            {
                receiverChar = receiverLeader;
            }
            else
            {
                CourtCharacter receiverHeir = CourtCharacter.GetFactionHeir(receiver);
                if (receiverHeir != null && !receiverHeir.IsMarried())
                    receiverChar = receiverHeir;
            }
            if (receiverChar == null)
                return false;

            // find leader
            CourtCharacter giverLeader = CourtCharacter.GetFactionLeader(giver);
            if (giverLeader == null)
                return false;

            // find daughters
            foreach (var rel in giverLeader.Relationships)
            {
                // Daughters are tried before sisters. Age must lie between AgeOfMajorityInYears
                // and MaxChildbearingAgeYears minus 5, both bounds inclusive. For example, with a
                // majority of 16 and a maximum of 45, ages 16 to 40 pass.
                if (rel.Character.Gender == CourtCharacter.CharacterGender.Female && rel.RelationType == CourtCharacter.Relation.Child)
                {
                    CourtCharacter daug = rel.Character;

                    if (daug.AgeInYears < GeneralRules.AgeOfMajorityInYears)
                        continue;
                    if (daug.AgeInYears > (GeneralRules.MaxChildbearingAgeYears - 5))
                        continue;
                    if (daug.IsMarried())
                        continue;
                    var mother = daug.GetMother();
                    // A daughter whose mother was a concubine is always skipped; a daughter with
                    // no recorded mother is not.
                    if (mother != null && mother.WasConcubine())
                        continue;

                    // Relationships are scanned in their stored order, so the first eligible
                    // daughter accepted by CanMarry is chosen even if a later one would also
                    // qualify.
                    if (CharacterHelper.CanMarry(daug, receiverChar))
                    {
                        giverChar = daug;
                        return true;
                    }
                }
            }

            // if no luck find sisters
            foreach (var rel in giverLeader.Relationships)
            {
                // The sister search runs only if no daughter succeeded and applies the same age
                // and unmarried filters.
                if (rel.Character.Gender == CourtCharacter.CharacterGender.Female && rel.RelationType == CourtCharacter.Relation.Sibling)
                {
                    CourtCharacter sist = rel.Character;

                    if (sist.AgeInYears < GeneralRules.AgeOfMajorityInYears)
                        continue;
                    if (sist.AgeInYears > (GeneralRules.MaxChildbearingAgeYears - 5))
                        continue;
                    if (sist.IsMarried())
                        continue;
                    var mother = sist.GetMother();
                    if (mother != null && mother.WasConcubine())
                    {  // sisters only if their mothers are both concubines so that they are not married to a noble 
                        // A concubine-born sister passes only if the leader's own mother was a
                        // concubine too. A leader with no recorded mother therefore rejects her.
                        var giverLeaderMother = giverLeader.GetMother();
                        if (giverLeaderMother == null || !giverLeaderMother.WasConcubine())
                            continue;
                    }
                    if (CharacterHelper.CanMarry(sist, receiverChar))
                    {
                        giverChar = sist;
                        return true;
                    }
                }
            }

            // that's it
            return false;
        }

        /// <summary>
        /// Garrisoned, empty, ambushed and led stacks are excluded first. A remaining stack is
        /// offerable if its last map position is controlled by the receiver, or if any stack with a
        /// leader lies within range 4 of that position.
        /// </summary>
        static bool CanOfferStack(UnitStack st, Player receiver)
        {
            if (st.InGarrison || st.NumUnits == 0 || st.IsConcealedInAmbush())
                return false;
            if (st.HasLeader())
                return false;
            if (ControlMap.OwnerIndex(st.LastMapPos) == receiver.Index)
                return true;  // that's it
            if (UnitStack.Map.ExistsInRange(st.LastMapPos, 4, x => x.HasLeader()))
                return true; // that's also it
            return false;  // all other cases
        }

        /// <summary>
        /// Offering the capital's location only makes sense while the receiver has not explored its
        /// square; a giver without a capital has nothing to reveal.
        /// </summary>
        public static bool CanOfferCapitalLocation(Player giver, Player receiver)
        {
            Settlement cap = giver.Capital;
            if (cap == null)
                return false;
            if (receiver.Knowledge.Explored(cap.Square))
                return false;
            return true;
        }

        /// <summary>
        /// A vassal on either side blocks this. So does an existing recognition in either
        /// direction, or the receiver already recognising someone, where -1 marks no recognised
        /// emperor.
        /// </summary>
        public static bool CanOfferToRecognizeEmperor(Player giver, Player receiver)
        {
            if (receiver.Relations.IsVassal || giver.Relations.IsVassal)
                return false;
            if (giver.Relations.RecognizedEmperorIndex == receiver.Index)
                return false;
            if (receiver.Relations.RecognizedEmperorIndex == giver.Index)
                return false;
            if (receiver.Relations.RecognizedEmperorIndex != -1)
                return false;  // if player in our negotiation declared to be an emperor, he has no emperor. otherwise it would mean somebody recognized him as an emperor two turns ago (when we asked him for item options)
            return true;
        }

        /// <summary>
        /// Rejected when either side is already the other's overlord at any depth. A giver that is
        /// itself a vassal may only offer while at war with the receiver, and noble rebels may not
        /// submit to the faction they rebel against.
        /// </summary>
        public static bool CanOfferToBecomeVassal(Player giver, Player receiver)
        {
            if (giver.Relations.IsDirectOrIndirectOverlordOf(receiver))  // this is traded or it is a demand
                return false;
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))  // this is traded or it is a demand
                return false;
            if (giver.Relations.IsVassal && !giver.Relations.AtWar(receiver))
                return false;  // cannot offer to take vassal
            if (giver.Faction.IsNobleRebel && giver.Faction.RebellionAgainst == receiver.Faction)
                return false;  // cannot offer to join our enemy
            return true;
        }

        /// <summary>
        /// Any overlord link between the two, or either one being a vassal, blocks the alliance, as
        /// does an existing defensive alliance.
        /// </summary>
        public static bool CanOfferDefensiveAlliance(Player giver, Player receiver)
        {

            if (giver.Relations.IsDirectOrIndirectOverlordOf(receiver))
                return false;
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))
                return false;
            if (receiver.Relations.IsVassal || giver.Relations.IsVassal)
                return false;  // cannot I think

            if (giver.Relations.IsAlliedDefensively(receiver))
                return false;  // don't show if we already have it

            return true;
        }

        /// <summary>
        /// An existing pact with more than 2 turns of peace left hides the item. With, say, 5 turns
        /// left it returns false; with 2 left it falls through so the pact can be renewed.
        /// </summary>
        public static bool CanOfferNonAggression(Player giver, Player receiver)
        {

            if (giver.Relations.IsDirectOrIndirectOverlordOf(receiver))
                return false;
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))
                return false;

            if (giver.Relations.HasNonAggressionPact(receiver) && giver.Relations.TurnsToKeepPeace(receiver) > 2)
                return false;  // don't show for "almost" NAP agreement

            if (giver.Relations.VassalPreventedFromAttacking(receiver))
                return false;  // cannot if my vassal has a NAP with him
            if (receiver.Relations.VassalPreventedFromAttacking(giver))
                return false;

            return true;
        }

        /// <summary>
        /// Availability depends only on the giver holding more than zero money; the receiver does
        /// not affect the result.
        /// </summary>
        public static bool CanOfferSinglePayment(Player giver, Player receiver)
        {
            return giver.Money > 0;
        }
        /// <summary>
        /// The Negotiation overloads treat the proposer as the giver and the listener as the
        /// receiver.
        /// </summary>
        public static bool CanOfferSinglePayment(Negotiation neg)
        {
            return CanOfferSinglePayment(neg.Proposer, neg.Listener);
        }

        public static bool CanOfferRegularPayment(Player giver, Player receiver)
        {
            return giver.Money > 0;
        }
        public static bool CanOfferRegularPayment(Negotiation neg)
        {
            return CanOfferRegularPayment(neg.Proposer, neg.Listener);
        }

        public static bool CanOfferPeace(Negotiation neg)
        {
            return CanOfferPeace(neg.Proposer, neg.Listener);
        }
        /// <summary>
        /// Requires an existing war that DipHelper says can ever end in peace.
        /// </summary>
        internal static bool CanOfferPeace(Player giver, Player receiver)
        {
            if (!DipHelper.AtWar(giver, receiver))
                return false;
            if (!DipHelper.CanEverBePeace(giver, receiver))
                return false;

            // cannot offer peace if any of my enemies is an ally of my enemy
            List<Player> enemies = receiver.Relations.GetEnemyList();
            // Rejected if the giver is a vassal, at any depth, of one of the receiver's other
            // enemies. The giver itself is excluded from that check.
            foreach (var en in enemies)
            {
                if (en != giver && giver.Relations.IsDirectOrIndirectVassalOf(en))
                    return false;
            }
            // The mirror check: rejected if the receiver is a vassal of any of the giver's enemies
            // other than the receiver.
            List<Player> receiverEnemies = giver.Relations.GetEnemyList();
            foreach (var en in receiverEnemies)
            {
                if (en != receiver && receiver.Relations.IsDirectOrIndirectVassalOf(en))
                    return false;
            }

            // ok
            return true;
        }

        /// <summary>
        /// Not listed when the receiver is the giver's overlord, when an embargo is already in
        /// place, during war, or while the giver is obliged to allow trade with the receiver.
        /// </summary>
        public static bool CanOfferTradeEmbargo(Player giver, Player receiver)
        {
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))  // can receiver offer this?
                return false;
            if (giver.Relations.IsTradeEmbargoed(receiver))  // if already, we won't add this in the gui
                return false;
            if (giver.Relations.AtWar(receiver))  // we won't add this in the gui
                return false;
            if (giver.Relations.HasObligationToAllowTrade(receiver))
                return false;
            return true;
        }

        /// <summary>
        /// Lifting needs an embargo from the giver on the receiver and no war between them.
        /// </summary>
        public static bool CanOfferLiftEmbargo(Player giver, Player receiver)
        {
            if (!giver.Relations.IsTradeEmbargoed(receiver))
                return false;
            if (giver.Relations.AtWar(receiver))
                return false;
            return true;
        }

        /// <summary>
        /// Exclusions are checked before any acceptance, so a capital, a settlement with a capture
        /// action, one flagged OfferedInMP or a horde settlement is never offerable, even if it was
        /// founded by the receiver. After that the first matching acceptance returns true; a large
        /// settlement of a player at peace with no founder or rebel link falls through to false.
        /// </summary>
        public static bool CanOfferSettlement(Player giver, Player receiver, Settlement set, bool demand)
        {
            // we need to know he exists
            if (!receiver.Knowledge.Explored(set.Square))
                return false;
            // this is a capital
            if (giver.Capital == set)
                return false;
            // is set qualified for some special action?
            if (set.CaptureAction != CaptureAction.None)
                return false;
            // A settlement with OfferedInMP set is rejected at this point.
            if (set.OfferedInMP)
                return false;
            // horde setts are not offerable
            if (set.IsHordeSettlement)
                return false;
            // this was founded by the receiver
            if (set.Founder == receiver)
                return true;

            // this used to be owned by the receiver
            Player prev = Player.Players[set.PreviousOwnerIndex];
            // A settlement that the receiver previously owned may be handed back.
            if (prev == receiver)
                return true;

            // this is a real rebel settlement belonging to my rebels
            if (receiver.Faction.IsNobleRebel)
            {
                // For a noble-rebel receiver, settlements founded or previously held by the
                // faction it rebels against qualify.
                if (set.Founder.Faction == receiver.Faction.RebellionAgainst)
                    return true;
                if (prev.Faction == receiver.Faction.RebellionAgainst)
                    return true;
            }
            else
            {  // or I am creating noble rebels
                // For any other receiver, settlements founded or previously held by noble rebels
                // rising against the receiver's faction qualify.
                if (set.Founder.Faction.IsNobleRebel && set.Founder.Faction.RebellionAgainst == receiver.Faction)
                    return true;
                if (prev.Faction.IsNobleRebel && prev.Faction.RebellionAgainst == receiver.Faction)
                    return true;
            }

            // this is a small settlement
            if (set.PopManager.TotalPopulation <= SettlementRules.MaxPopForDisbandedSettlement)
            {
                // A settlement whose total population is at or below MaxPopForDisbandedSettlement
                // can always be given.
                return true;
            }

            // we are ar war, I can give him something
            if (giver.Relations.AtWar(receiver))
                return true;

            // can't do anything with this
            return false;
        }

        /// <summary>
        /// True only when DipHelper finds at least one enemy settlement location the giver can
        /// disclose to the receiver.
        /// </summary>
        static bool CanOfferEnemyInformation(Player giver, Player receiver)
        {
            List<Settlement> sett = DipHelper.EnemyLocationsToDisclose(giver, receiver);
            return (sett.Count != 0);
        }

        /// <summary>
        /// The target must be a third party that the giver is not already fighting, is not a bandit
        /// or peasant-rebel faction, and is known to both the giver and the receiver.
        /// </summary>
        static bool CanOfferToAttack(Player giver, Player receiver, Player target)
        {
            if (target == giver || target == receiver)
                return false;
            if (giver.Relations.AtWar(target))
                return false;
            if (target.Faction.IsBandit || target.Faction.IsPeasantRebel)
                return false;

            // An OverlordIndex of -1 means the giver has no overlord. Otherwise the target is
            // rejected if the overlord should keep peace with it.
            if (giver.Relations.OverlordIndex != -1)
            {
                Player lord = Player.Players[giver.Relations.OverlordIndex];
                if (lord.Relations.ShouldKeepPeaceWith(target))
                    return false;
            }

            if (!giver.Relations.Known(target))
                return false;
            if (!receiver.Relations.Known(target))
                return false;
            return true;
        }

        #endregion

        #region demand

        /// <summary>
        /// Builds what the proposer can demand. Predicates are called as (receiver, giver), so the
        /// listener is the one handing over. The three payment items are added without checking
        /// money, unlike in the offer list. Items carry the demand flag true, and no enable/disable
        /// pass is run here.
        /// </summary>
        internal static List<OfferItemBase> GetDemandableItems(Negotiation neg)
        {
            var giver = neg.Proposer;
            var receiver = neg.Listener;

            var items = new List<OfferItemBase>();
            
            // payments
            items.Add(new OfferSinglePayment(neg, true));
            items.Add(new OfferRegularPayment(neg, true, GeneralRules.PaymentTermShort));
            items.Add(new OfferRegularPayment(neg, true, GeneralRules.PaymentTermMedium));
            items.Add(new OfferRegularPayment(neg, true, int.MaxValue));

            // vassalage
            if (OfferHelper.CanOfferToBecomeVassal(receiver, giver))
                items.Add(new OfferBecomeVassal(neg, true));
            if (OfferHelper.CanOfferToRecognizeEmperor(receiver, giver))
                items.Add(new OfferRecognizeEmperor(neg, true));

            // information
            if (OfferHelper.CanOfferLiftEmbargo(receiver, giver))
                items.Add(new LiftTradeEmbargo(neg, true, GeneralRules.AgreementTermLong));
            // Mirrors CanOfferCapitalLocation with the roles swapped: the listener's capital must
            // exist and be unexplored by the proposer.
            Settlement cap = receiver.Capital;
            if (cap != null && !giver.Knowledge.Explored(cap.Square))
                items.Add(new OfferRevealCapital(neg, true));
            if (OfferHelper.CanOfferEnemyInformation(receiver, giver))
                items.Add(new OfferRevealEnemyLocations(neg, true));
            foreach (var target in Player.Players)
            {
                if (OfferHelper.CanOfferToAttack(receiver, giver, target))
                {
                    items.Add(new OfferAttackPlayer(neg, true, target.Index, GeneralRules.OffensiveAllianceTurns));
                }
            }

            // settlements
            foreach (Settlement set in Settlement.OfPlayer(receiver))
            {
                // Passes true for the demand argument, with the listener as the settlement giver
                // and the proposer as the receiver.
                if (CanOfferSettlement(receiver, giver, set, true))
                    items.Add(new OfferGiveSettlement(neg, true, set));
            }

            // military
            if (OfferHelper.CanOfferMilitarySupport(receiver, giver))
                items.Add(new OfferMilitarySupport(neg, true));

            // special abilities
            if (receiver.Capabilities.Has(CapabilityType.PuppetEmperor))
                items.Add(new OfferCapabilityItem(neg, true, receiver.Capabilities.Find(x => { return x.Ability == CapabilityType.PuppetEmperor; })));
            if (receiver.Capabilities.Has(CapabilityType.ImperialJadeSeal))
                items.Add(new OfferCapabilityItem(neg, true, receiver.Capabilities.Find(x => { return x.Ability == CapabilityType.ImperialJadeSeal; })));

            // stacks
            foreach (UnitStack st in UnitStack.OfPlayer(receiver))
            {
                if (CanOfferStack(st, giver))
                    items.Add(new OfferTroops(neg, true, st));
            }

            // recruitment
            int numSetsCanOffer = 0;
            foreach (Settlement set in Settlement.OfPlayer(receiver))
            {
                if (CanOfferRecruitmentRights(set, giver))
                {
                    items.Add(new OfferRecruitmentRights(neg, true, set, 10));
                    numSetsCanOffer++;
                }
            }
            // Unlike the offer list, the combined all-settlements recruitment item is added even
            // when no settlement, or only one, qualified individually.
            items.Add(new OfferRecruitmentRights(neg, true, null, 10));

            // orders that can be given only to AIs...
            if (!receiver.IsHuman)
            {
                // Only an AI listener can be told to stop attacking. One item is added for each of
                // its enemies that is also an AI and that DipHelper says the listener can talk to.
                var enemies = receiver.Relations.GetEnemyList();
                foreach (var enemy in enemies)
                {
                    if (DipHelper.CanTalkTo(receiver, enemy) && !enemy.IsHuman)
                        items.Add(new OfferStopAttacking(neg, true, enemy));
                } 
            }

            // can this AI attack? list places that he can attack (exist, attacker knows them, target is at war with me and receiver is allowed to attack him)
            if (!receiver.Relations.HasObligationdToAttackPlace(giver))
            {
                // Skipped entirely when the listener already owes the proposer an attack on a
                // place. Otherwise every settlement of a shared enemy (one at war with the
                // proposer) becomes a target, as long as both sides have explored it and the
                // listener is not already obligated to attack it.
                List<Player> enemies = receiver.Relations.GetEnemyList();
                List<Settlement> alreadyObligated = receiver.Relations.GetPlacesObligatedToAttack();
                foreach (Player enemy in enemies)
                {
                    if (DipHelper.AtWar(giver, enemy))
                    {
                        foreach (Settlement set in Settlement.OfPlayer(enemy))
                        {
                            // Both players must have explored the settlement's square, and places
                            // already on the listener's obligation list are left out so they are
                            // not listed twice.
                            if (giver.Knowledge.Explored(set.Square) && receiver.Knowledge.Explored(set.Square) && !alreadyObligated.Contains(set))
                                items.Add(new OfferAttackPlace(neg, true, set, 7));
                        }
                    }
                }
            }

            // prisoners
            if (GameData.Current.UseRoyalCourt && CharacterHelper.GetNumPrisonersHeld(receiver, giver) > 0)
                items.Add(new OfferReturnPrisoners(neg, true));

            // finish
            return items;
        }

        #endregion

    }

}
