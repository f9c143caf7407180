/*
 * Chooses the line an AI faction speaks in diplomacy by picking a text key and passing it to
 * TextManager. Fixed replies go through Translate, while greetings, counter-offers, war
 * declarations and responses to declarations use GetRandomTranslated. Only GetGreetings and
 * RespondToDeclaration look at the game state: relations, stance, liking, trust, relative strength
 * and the peace terms in force. The other methods ignore their parameters and always return the
 * same key.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.AI
{
	public static class DipSpeech
	{
		public static string AcceptOffer(Player player, Negotiation neg)
		{
			string key = "DR Accept Offer Neutral01";
			return TextManager.Translate(key);
		}
		public static string DeclineOffer(Player player, Negotiation neg)
		{
			string key = "DR Decline Offer Neutral01";
			return TextManager.Translate(key);
		}
		public static string CounterOffer(Player player, Negotiation neg)
		{
			string key = "DR Counter Offer Neutral";
			return TextManager.GetRandomTranslated(key);
		}
		/// <summary>
		/// Translates the base key with "01" appended. DeclineOfferOfNoValue and
		/// RequireNonAggression build their keys the same way.
		/// </summary>
		public static string KeyItemNotIncluded(Player p)
		{
			string text = "DR Insist on key items";
			return TextManager.Translate(text + "01");
		}
		public static string DeclineThreat(Player player, Negotiation origNeg)
		{
			string key = "DR Reject Threat01";
			return TextManager.Translate(key);
		}
		public static string DeclineOfferOfNoValue(Player player, Negotiation origNeg)
		{
			string text = "DR Reject Valueless Offer";
			return TextManager.Translate(text + "01");
		}
		public static string DontWantToBeConstrained(Player player, Negotiation origNeg)
		{
			string key = "DR No Constraint Neutral01";
			return TextManager.Translate(key);
		}
		public static string RequireNonAggression(Player player)
		{
			string text = "DR Require Non Aggression";
			return TextManager.Translate(text + "01");
		}
		/// <summary>
		/// When at war, a stance of offering equal peace, seeking terms or offering terms gives the
		/// neutral greeting, and any other stance gives a hostile one. At peace, the checks run in
		/// order: the speaker is a direct or indirect vassal of the visitor, the speaker is the
		/// recognized emperor, liking is at least 0.3, then both liking and trust are above -0.3.
		/// For example, liking 0.1 with trust -0.5 falls through to hostile, and liking of exactly
		/// -0.3 is also hostile.
		/// </summary>
		public static string GetGreetings(Player player, Player visitor)
		{
			string text = null;
			if (player.Relations.AtWar(visitor))
			{
				var p = player.AIPlayer.AIRelations;
				DiplomaticStance stance = p.GetStance(visitor);
				if (stance == DiplomaticStance.OfferEqualPeace || stance == DiplomaticStance.SeekTerms || stance == DiplomaticStance.OfferTerms)
				{
					text = "DR Greetings Neutral";
				}
				else
				{
					// The hostile greeting has a separate CB key when the speaker's architecture
					// is Chinese and the visitor's is not. The same rule applies in the peacetime
					// branch.
					if (IsChinese(player) && !IsChinese(visitor))
					{
						text = "DR Greetings Hostile CB";
					}
					else
					{
						text = "DR Greetings Hostile";
					}
				}
			}
			else
			{
				var p = player.AIPlayer.AIRelations;
				if (player.Relations.IsDirectOrIndirectVassalOf(visitor))
				{
					text = "DR Greetings Vassal";
				}
				else if (player.Relations.RecognizedEmperorIndex == player.Index)
				{
					text = "DR Greetings Emperor";
				}
				else if (p.GetLiking(visitor) >= 0.3f)
				{
					text = "DR Greetings Friendly";
				}
				else if (p.GetLiking(visitor) > -0.3f && p.GetTrust(visitor) > -0.3f)
				{
					text = "DR Greetings Neutral";
				}
				else if (IsChinese(player) && !IsChinese(visitor))
				{
					text = "DR Greetings Hostile CB";
				}
				else
				{
					text = "DR Greetings Hostile";
				}
			}
			return TextManager.GetRandomTranslated(text);
		}

		internal static string GetNewOfferText(Player nonPlayerFaction, Player player)
		{
			return TextManager.Translate("DR Anything Else");
		}

		/// <summary>
		/// Starts from the default reply, which is kept when the offer holds neither a war
		/// declaration nor a trade embargo. A war declaration takes priority over an embargo.
		/// </summary>
		internal static string RespondToDeclaration(Player player, Negotiation neg)
		{
			string text = TextManager.Translate("DR Default Declaration Reply");
			if (neg.OfferExists((NegotiationItem x) => x is NegotiationDeclareWar))
			{
				// taunts differ when the listener is stronger or when the proposer breaks a peace
				int listener = IntellManager.GetMilitaryStrength(neg.Listener) + IntellManager.GetEconomicStrength(neg.Listener);
				int proposer = IntellManager.GetMilitaryStrength(neg.Proposer) + IntellManager.GetEconomicStrength(neg.Proposer);
				// Each side's strength is its military strength plus its economic strength. When
				// the listener is stronger, it answers with the powerful reply. Otherwise, if the
				// proposer still owes turns of peace to the listener, the listener answers as
				// betrayed.
				if (listener > proposer)
				{
					text = TextManager.GetRandomTranslated("DR Powerful Receive War");
				}
				else
				{
					if (neg.Proposer.Relations.TurnsToKeepPeace(neg.Listener) > 0)
						text = TextManager.GetRandomTranslated("DR Betrayed Receive War");
					else
						text = TextManager.GetRandomTranslated("DR Default Receive War");
				} 
			}
			else if (neg.OfferExists((NegotiationItem x) => x is NegotiationTradeEmbargo))
			{
				text = TextManager.GetRandomTranslated("DR Default Receive Trade Embargo");
			}
			return text;
		}
		internal static string DeclineGift(Player player, Negotiation neg)
		{
			string text = "DR Decline Gift";
			return TextManager.Translate(text);
		}
		internal static string DeclineGiftInsulted(Player player, Negotiation neg)
		{
			string text = "DR Decline Gift Insulted";
			return TextManager.Translate(text);
		}
		internal static string AcceptGift(Player player)
		{
			string text = "DR Accept Gift";
			return TextManager.Translate(text);
		}
		internal static string OfferToAttackAlly(Player player)
		{
			string text = "DR Decline Offer Attack Ally";
			return TextManager.Translate(text);
		}
		internal static string OfferToFriend(Player player)
		{
			string text = "DR Decline Offer Attack Friend";
			return TextManager.Translate(text);
		}
		internal static string RejectOfferToBecomeOurVassal(Player player)
		{
			string text = "DR Decline Offer to Become Vassal";
			return TextManager.Translate(text);
		}
		internal static string OfferToAttackVassal(Player player)
		{
			string text = "DR Decline Offer Attack Vassal";
			return TextManager.Translate(text);
		}
		internal static string ThreatToOterAllies(Player player, Negotiation neg)
		{
			string text = "DR Threat To Other Allies";
			return TextManager.Translate(text);
		}
		internal static string RejectBecasueDislike(Player player, Player player_2)
		{
			string text = "DR Reject due to Dislike";
			return TextManager.GetRandomTranslated(text);
		}
		internal static string CannotAttackAtThisTime(Player player)
		{
			string text = "DR Cannot Attack Now";
			return TextManager.Translate(text);
		}
		internal static string TooFarAwayToAttack(Player player)
		{
			string text = "DR Too Far Away To Attack";
			return TextManager.Translate(text);
		}
		internal static string DoesntWantToTrade(Player player)
		{
			string text = "DR Dont Want To Trade";
			return TextManager.Translate(text);
		}
		internal static string WillNotAttackVassal(Player player)
		{
			string text = "DR Will not attack own vassal";
			return TextManager.Translate(text);
		}
		internal static string DeclareWarSpeech(Player Player, Player target)
		{
			string key = "DIP Declare War";
			return TextManager.GetRandomTranslated(key);
		}
		internal static string ResponseToAcceptedOff(Negotiation currentNegotiation)
		{
			string key = "DO Offer Accepted";
			return TextManager.GetRandomTranslated(key);
		}
		internal static string ResponseToDeclinedOffer(Negotiation currentNegotiation)
		{
			string key = "DO Offer Rejected";
			return TextManager.GetRandomTranslated(key);
		}
		internal static string WillNotBecomeVassal()
		{
			string key = "DO Will Not Become Vassal";
			return TextManager.Translate(key);
		}

		/// <summary>
		/// Compares the faction's architecture ID with an exact, case-sensitive string match.
		/// </summary>
		private static bool IsChinese(Player p)
		{
			return p.Faction.Architecture.ID == "Chinese";
		}
	}
}
