/*
 * Sets the relation between two factions' players when a scripted event runs. War and peace go
 * straight through the first player's relations. The treaty kinds instead build a Negotiation
 * between the two players that holds a single item and conclude it at once. The Type attribute
 * must name a Kind exactly, or Enum.Parse throws while the script is read.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Changes the relation of FactionID (or the executing script's faction) with OtherFactionID. Type is
	/// War, Peace, NonAggression, DefensiveAlliance, Vassal (the first becomes the other's vassal) or
	/// RecognizeEmperor (the first recognizes the other as emperor).
	/// </summary>
	class DiplomacyAction : ScriptAction {
		enum Kind {
			War,
			Peace,
			NonAggression,
			DefensiveAlliance,
			Vassal,
			RecognizeEmperor
		}

		string factionID;
		string otherFactionID;
		Kind kind;

		public DiplomacyAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			otherFactionID = XmlHelper.GetAttributeValue(node, "OtherFactionID");
			kind = (Kind)Enum.Parse(typeof(Kind), XmlHelper.GetAttributeValue(node, "Type"));
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			Player other = GetPlayer(otherFactionID);
			// Either faction may have no player in the game, and then the action does nothing.
			if (player == null || other == null) {
				return;
			}
			if (kind == Kind.War) {
				player.Relations.DeclareWar(other, null, WarRecord.Reason.Scenario);
				return;
			}
			if (kind == Kind.Peace) {
				player.Relations.SetAtPeace(other, true);
				return;
			}
			// The remaining kinds each add exactly one item, and the negotiation is concluded
			// straight away.
			Negotiation neg = new Negotiation(player, other);
			switch (kind) {
			case Kind.NonAggression:
				neg.AddOfferItem(new NegotiationNonAggression(GeneralRules.AgreementTermLong, player, other));
				break;
			case Kind.DefensiveAlliance:
				// The alliance is added as a demand, while the other treaty kinds are added as
				// offers.
				neg.AddDemandItem(new NegotiationDefensiveAlliance(player, other, GeneralRules.AgreementTermLong));
				break;
			case Kind.Vassal:
				neg.AddOfferItem(new NegotiationBecomeVassal(player, other, false));
				break;
			case Kind.RecognizeEmperor:
				neg.AddOfferItem(new NegotiationRecognizeEmperor(player, other, false));
				break;
			}
			neg.Conclude(true);
		}
	}
}
