/*
 * Answers the diplomacy questions the rest of the game asks about a pair of players: whether they
 * may fight, loot, block trade, trade, talk or make peace. It also applies a few relationship
 * changes to both sides at once, such as contact, mutual obligations and becoming known. Most
 * checks read each player's Relations, Faction rules and map Knowledge. The loot and
 * trade-blocking checks recurse up overlord chains, so a vassal's action is also tested against
 * its overlord. UpdateAllKnownPlayers drives the discovery step, which marks both players as known
 * and may start an automatic war.
 */
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    public static class DipHelper
    {
        /// <summary>
        /// Check order matters: war wins over alliance, and a defensive alliance forbids fighting.
        /// A non-aggression pact is not tested here, so in every other case, including peace, the
        /// result is true.
        /// </summary>
        public static bool CanFight(Player p1, Player p2)
        {
            if (p1 == p2)
                return false;

            if (p1.Relations.AtWar(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return false;

            return true;
        }

        /// <summary>
        /// Unlike the two-player overload, a non-aggression pact forbids fighting. Without war,
        /// fighting is allowed only on a hex that ControlMap assigns to p1. For example, two
        /// neutral players meeting on p2's or unowned land give false.
        /// </summary>
        public static bool CanFight(Player p1, Player p2, SPos hex)
        {
            if (p1 == p2)
                return false;

            if (p1.Relations.AtWar(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return false;

            if (p1.Relations.HasNonAggressionPact(p2))
                return false;

            if (ControlMap.OwnerIndex(hex) == p1.Index)
                return true;

            return false;
        }

        /// <summary>
        /// This is the hex rule with one more condition: without war, the moving stack must be
        /// heading for a stack that p2 owns. Only then is the hex checked for p1 control.
        /// </summary>
        public static bool CanFight(UnitStack movingStack, Player p2, SPos hex)
        {
            Player p1 = movingStack.Player;
            if (p1 == p2) return false;

            if (p1.Relations.AtWar(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return false;

            if (p1.Relations.HasNonAggressionPact(p2))
                return false;

            if (movingStack.TargetStack == null ||
                movingStack.TargetStack.Player != p2)
                return false;

            if (ControlMap.OwnerIndex(hex) == p1.Index)
                return true;

            return false;
        }

        // If p1 and p2 are allies would they be willing to fight together? Additional Stronger check than IsAlly()
        internal static bool CanFightTogether(Player p1, Player p2)
        {
            // A player can always fight alongside itself. Overlord or vassal ties in either
            // direction, at any depth, also count, as does a defensive alliance.
            if (p1 == p2) return true;

            if (p1.Relations.IsDirectOrIndirectOverlordOf(p2))
                return true;

            if (p1.Relations.IsDirectOrIndirectVassalOf(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return true;

            return false;
        }

        //See if testIsAlly is an ally of player
        internal static bool IsAlly(Player player, Player testIsAlly)
        {
            // This reads only player's own relation toward testIsAlly. Callers pass the arguments
            // in the order they need.
            if (player.Relations.IsAlliedDefensively(testIsAlly))
                return true;

            return false;
        }

        /// <summary>
        /// Each overlord chain is checked by recursion. The looter's overlord must itself be able
        /// to loot the owner, and the looter must be able to loot the owner's overlord. For
        /// example, if the looter's overlord is a defensive ally of the owner, looting is refused.
        /// The recursion stops where OverlordIndex is -1.
        /// </summary>
        internal static bool CanLootCountryside(Player owner, Player looter)
        {
            if (owner == looter)
                return false;

            if (IsAlly(owner, looter))
                return false;

            if (looter.Relations.ShouldKeepPeaceWith(owner))
                return false;

            if (looter.Relations.OverlordIndex != -1 &&
                CanLootCountryside(owner, looter.Relations.GetOverlord()) == false)
                return false;

            if (owner.Relations.OverlordIndex != -1 &&
                CanLootCountryside(owner.Relations.GetOverlord(), looter) == false)
                return false;

            // These are faction-wide rules on the owner that override every relation check above.
            if (owner.Faction.Rules.StateFrozen ||
                owner.Faction.Rules.CannotBeAttacked)
                return false;

            return true;
        }

        /// <summary>
        /// This has the same recursive overlord structure as CanLootCountryside, but with no
        /// faction-rule check at the end. The blocker's overlord must be able to block the owner,
        /// and the blocker must be able to block the owner's overlord.
        /// </summary>
        internal static bool CanBlockTrade(Player blocker, Player owner)
        {
            if (owner == blocker)
                return false;

            if (IsAlly(owner, blocker))
                return false;

            if (blocker.Relations.ShouldKeepPeaceWith(owner))
                return false;

            if (blocker.Relations.OverlordIndex != -1 &&
                CanBlockTrade(blocker.Relations.GetOverlord(), owner) == false)
                return false;

            if (owner.Relations.OverlordIndex != -1 &&
                CanBlockTrade(blocker, owner.Relations.GetOverlord()) == false)
                return false;

            return true;
        }

        internal static bool AtWar(Player p1, Player p2)
        {
            return p1.Relations.AtWar(p2);
        }

        internal static void SetToPeace(Player player1, Player player2)
        {
            // Only player1's Relations is called. Any change to player2's side happens inside
            // SetAtPeace.
            player1.Relations.SetAtPeace(player2, true);
        }

        internal static bool CanTrade(Player p1, Player p2)
        {
            if (p1.Relations.AtWar(p2))
                return false;

            // An embargo set by either side blocks trade, so the check runs both ways.
            if (p1.Relations.IsTradeEmbargoed(p2) ||
                p2.Relations.IsTradeEmbargoed(p1))
                return false;

            return true;
        }

        public static void ShowContacted(Player p1, Player p2)
        {
            // Contact is recorded on both sides so that each player's Relations agrees.
            p1.Relations.RememberWeHaveContacted(p2);
            p2.Relations.RememberWeHaveContacted(p1);
        }

        /// <summary>
        /// Walks up the vassal's overlord chain, not counting the vassal itself, and keeps the last
        /// overlord p has a pact with. The result is the highest one. For example, with vassal
        /// under A under B under C, and pacts with A and B, the result is B. The result is null if
        /// there is no pact or no overlord.
        /// </summary>
        public static Player GetHighestOverlordHaveNAPactWith(Player p, Player vassal)
        {
            Player prev = null;

            Player cur = vassal;
            while (true)
            {
                Player newOverlord = cur.Relations.GetOverlord();
                if (newOverlord == null)
                    break;

                if (p.Relations.HasNonAggressionPact(newOverlord))
                    prev = newOverlord;

                cur = newOverlord;
            }

            return prev;
        }

        public static bool HaveSameUltimateOverlord(Player p1, Player p2)
        {
            // A player with no ultimate overlord never matches, even a player whose own lookup
            // also returns null.
            Player p1Result = p1.Relations.GetUltimateOverlord();
            if (p1Result == null) return false;

            return p1Result == p2.Relations.GetUltimateOverlord();
        }

        /// <summary>
        /// The two players named in the news are skipped, and so are AI players and anyone who has
        /// not met every named player. p2 may be null for news about a single faction.
        /// </summary>
        public static void SendFactionNews(string untranslatedTitle, string untranslatedText, Player p1, Player p2, string picName = null)
        {
            string title = TextManager.Translate(untranslatedTitle);
            string text = TextManager.Translate(untranslatedText);

            FactionNewsMessage msg = null;
            foreach (Player p in Player.Players)
            {
                if (p == p1 || p == p2) continue;

                // Only human players can really see the news - otherwise they just take up memory
                if (p.IsHuman == false)
                    continue;

                // Only send if can see both players involved - note: DipNews must be sent after making contact
                if (p.Relations.Known(p1) == false) continue;
                if (p2 != null && p.Relations.Known(p2) == false) continue;

                // The message is built only once a recipient qualifies, and that single instance
                // is then given to every later recipient. The constructor overload is chosen by
                // whether p2 and picName are null.
                if (msg == null)
                {
                    if (p2 == null)
                    {
                        if (picName == null)
                            msg = new FactionNewsMessage(title, text, p1);
                        else
                            msg = new FactionNewsMessage(title, text, p1, picName);
                    }
                    else
                    {
                        if (picName == null)
                            msg = new FactionNewsMessage(title, text, p1, p2);
                        else
                            msg = new FactionNewsMessage(title, text, p1, p2, picName);
                    }
                }

                p.AddMessage(msg);                
            }
        }

        /// <summary>
        /// Builds one obligation for each direction and links them to each other, then stores each
        /// with the player it binds.
        /// </summary>
        public static void SetMutualNonAggressionObligation(Player p1, Player p2, int numTurns)
        {
            ObligationNonAggression oblg1 = new ObligationNonAggression(p1, p2, numTurns, null);
            ObligationNonAggression oblg2 = new ObligationNonAggression(p2, p1, numTurns, null);

            oblg1.RecipricalObligation = oblg2;
            oblg2.RecipricalObligation = oblg1;

            p1.Relations.AddObligation(oblg1);
            p2.Relations.AddObligation(oblg2);
        }

        /// <summary>
        /// This follows the same paired pattern as the non-aggression version, with
        /// defensive-alliance obligations.
        /// </summary>
        public static void SetMutualDefensiveObligation(Player p1, Player p2, int numTurns)
        {
            ObligationDefensiveAlliance oblg1 = new ObligationDefensiveAlliance(p1, p2, numTurns, null);
            ObligationDefensiveAlliance oblg2 = new ObligationDefensiveAlliance(p2, p1, numTurns, null);

            oblg1.RecipricalObligation = oblg2;
            oblg2.RecipricalObligation = oblg1;

            p1.Relations.AddObligation(oblg1);
            p2.Relations.AddObligation(oblg2);
        }

        public static bool CanTalkTo(Player p1, Player p2)
        {
            //Bandits and rebels can't talk to people
            //or be talked to
            if (p1.Faction.Rules.NoDiplomacy ||
                p2.Faction.Rules.NoDiplomacy)
                return false;

            // Players who have not met cannot talk.
            if (p1.Relations.Known(p2) == false)
                return false;

            // Allow peace if you can have it
            if (p1.Relations.AtWar(p2) && CanEverBePeace(p1, p2) == false)
                return false;

            // Peasant rebels can only talk to other peasant rebels, and everyone else only to
            // non-peasant-rebels.
            if (p1.Faction.IsPeasantRebel != p2.Faction.IsPeasantRebel)
                return false;

            // Only communicate with people you can communicate with
            if (HasContactPoint(p1, p2) == false)
                return false;

            // If there's already an unhandled message
            if (p1.GetDiplomaticOfferMsg(p2) != null)
                return false;

            // If in MP there's already an unhandled message, even if it's from the other player
            if (GameController.IsMultiPlayer && Orders.ExistsUnresolvedOffer(p1, p2))
                return false;
            
            return true;
        }

        /// <summary>
        /// Every check is symmetric in the pair, except that each of the two noble-rebel tests
        /// covers one direction.
        /// </summary>
        public static bool CanEverBePeace(Player giver, Player receiver)
        {
            // Bandits and rebels don't care about peace
            if (giver.Faction.IsBandit ||
                receiver.Faction.IsBandit)
                return false;

            // Peasants to cave come peace time!
            if (giver.Faction.IsPeasantRebel != receiver.Faction.IsPeasantRebel)
                return false;

            // Nobles don't make peace with their possesers - that would mean surrender
            if (giver.Faction.IsNobleRebel && giver.Faction.RebellionAgainst == receiver.Faction)
                return false;

            // Nobles don't make peace with their possesers - that would mean surrender
            if (receiver.Faction.IsNobleRebel && receiver.Faction.RebellionAgainst == giver.Faction)
                return false;

            return true;
        }

        /// <summary>
        /// Any settlement of p2 on a square p1 has explored is enough. Failing that, a field stack
        /// of p2, not in garrison, on an explored square must have a leader.
        /// </summary>
        public static bool HasContactPoint(Player p1, Player p2)
        {
            foreach (Settlement settlement in Settlement.OfPlayer(p2))
                if (p1.Knowledge.Explored(settlement.Square))
                    return true;

            foreach (UnitStack us in UnitStack.OfPlayer(p2))
            {
                if (us.InGarrison) continue;

                if (p1.Knowledge.Explored(us.LastMapPos) == false)
                    continue;

				if (Leader.StackLeader(us) != null)
					return true;
			}

            return false;
        }

        /// <summary>
        /// Every ordered pair not yet known is tested. A successful check marks both directions, so
        /// the reverse pair is skipped later in the loop.
        /// </summary>
        public static void UpdateAllKnownPlayers()
        {
            foreach (Player p1 in Player.Players)
                foreach (Player p2 in Player.Players)
                {
                    if (p1 == p2) continue;
                    if (p1.Relations.Known(p2)) continue;

                    CheckIfPlayerBecomesKnown(p1, p2);
                }
        }

        private static void CheckIfPlayerBecomesKnown(Player p1, Player p2)
        {
            // Only p2 stacks whose last position p1 has explored are considered. Then p1 must have
            // a stack within the default vision radius of that position.
            foreach (UnitStack us in UnitStack.OfPlayer(p2))
            {
                if (p1.Knowledge.Explored(us.LastMapPos) == false)
                    continue;

                if (UnitStack.Map.ExistsInRange(us.LastMapPos, MovementRules.DefaultStackVisionRadius, x => x.Player == p1))
                {
                    p1.Relations.SetKnown(p2, true);
                    p2.Relations.SetKnown(p1, true);

                    // Bandits and rebels are automatically at war on meeting each other
                    bool doWar = false;
                    // Despite its name, this is true when either player is a bandit. Auto war
                    // happens when exactly one of the two flags holds. For example, a bandit
                    // meeting an ordinary faction goes to war, but a bandit meeting a peasant
                    // rebel does not.
                    bool bothRebel = p1.Faction.IsBandit || p2.Faction.IsBandit;
                    bool isPeas = p1.Faction.IsPeasantRebel || p2.Faction.IsPeasantRebel;
                    if (bothRebel && !isPeas)
                        doWar = true;
                    else if (isPeas && !bothRebel)
                        doWar = true;

                    if (doWar)
                        p1.Relations.SetAutoWar(p2);

                    // Can have multiple units from the same player with the stack
                    // We are only dealing with an object reference here
                    break;
                }
            }
        }

        /// <summary>
        /// p is the player who would pass on the location. Noble rebels fighting p's faction are
        /// never disclosed, and nor are bandit or peasant-held settlements that p owned before.
        /// </summary>
        public static bool WillingToDiscloseLocation(Player p, Settlement set)
        {
            Faction owner = set.Owner.Faction;
            if (owner.IsNobleRebel && owner.RebellionAgainst == p.Faction)
                return false;

            if (owner.IsBandit || owner.IsPeasantRebel)
            {
                if (set.PreviousOwnerIndex == p.Index)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the settlements of the giver's enemies that the giver has explored and the
        /// receiver has not. These are then filtered by WillingToDiscloseLocation.
        /// </summary>
        public static List<Settlement> EnemyLocationsToDisclose(Player giver, Player receiver)
        {
            List<Settlement> ret = new List<Settlement>();
            List<Player> enemies = giver.Relations.GetEnemyList();
            foreach (Player enemy in enemies)
            {
                foreach (Settlement set in Settlement.OfPlayer(enemy))
                {
                    if (giver.Knowledge.Explored(set.Square) == false)
                        continue;

                    if (receiver.Knowledge.Explored(set.Square))
                        continue;

                    if (WillingToDiscloseLocation(giver, set))
                        ret.Add(set);
                }
            }

            return ret;
        }

        /// <summary>
        /// Every demanded and offered item must still be valid. An offer with no items counts as
        /// valid.
        /// </summary>
        public static bool OfferStillValid(Negotiation neg)
        {
            foreach (NegotiationItem oi in neg.ItemsDemanded)
                if (oi.StillValid() == false)
                    return false;

            foreach (NegotiationItem oi in neg.ItemsOffered)
                if (oi.StillValid() == false)
                    return false;

            return true;
        }
    }
}
