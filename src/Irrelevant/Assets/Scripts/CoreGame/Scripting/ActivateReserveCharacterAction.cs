/*
 * A script action that reads a faction and a name from its XML node when it is built. On Execute
 * it looks up the matching reserve character of that faction, creates it in the player's court and
 * then adds its relationships.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Brings the reserve court character FirstName/LastName of FactionID, or of the executing script's
	/// faction, into that faction's court.
	/// </summary>
	class ActivateReserveCharacterAction : ScriptAction {
		string factionID;
		string firstName;
		string lastName;

		/// <summary>
		/// Attributes are read once, when the script is loaded; Execute uses only the stored
		/// values.
		/// </summary>
		public ActivateReserveCharacterAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			firstName = XmlHelper.GetAttributeValue(node, "FirstName");
			lastName = XmlHelper.GetAttributeValue(node, "LastName");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			// An unresolved faction ends the action without a log entry, unlike a missing reserve
			// character.
			if (player == null) {
				return;
			}
			Faction.FacCourtCharacter rc = ReserveCharacterManager.Find(player.Faction.ID, firstName, lastName);
			if (rc == null) {
				MyDebug.Error("Scripting", "No reserve character " + firstName + " " + lastName);
				return;
			}
			// The character is created first, so it exists before its relationships refer to it.
			CourtCharacter cc = rc.Create(player);
			ReserveCharacterManager.AddRelationships(cc, rc);
		}
	}
}
