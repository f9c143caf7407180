/*
 * Kills a general found by first and last name when a scripted event runs. FactionID is read
 * directly rather than through ReadFactionID, so when it is absent the search covers every faction
 * instead of the script's own.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Kills the general named FirstName/LastName of FactionID (any faction when absent); the
	/// general's bodyguard unit goes with him.
	/// </summary>
	class KillCharacterAction : ScriptAction {
		string factionID;
		string firstName;
		string lastName;

		public KillCharacterAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = XmlHelper.GetAttributeValue(node, "FactionID");
			firstName = XmlHelper.GetAttributeValue(node, "FirstName");
			lastName = XmlHelper.GetAttributeValue(node, "LastName");
		}

		public override void Execute() {
			Leader leader;
			if (factionID != null) {
				Player player = GetPlayer(factionID);
				// A named faction without a player yields no leader, which ends in the error below
				// rather than a search of the other factions.
				leader = player != null ? Leader.FindLeaderWithName(player, firstName, lastName) : null;
			} else {
				leader = Leader.FindLeaderWithName(firstName, lastName);
			}
			if (leader == null) {
				MyDebug.Error("Scripting", "No character " + firstName + " " + lastName);
				return;
			}
			leader.Kill(true, Leader.DeathType.Other);
		}
	}
}
