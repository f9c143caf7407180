/*
 * Builds a general and its bodyguard from a script node. The constructor reads the faction, hex,
 * unit type, names, portrait and leader/heir flags once. Execute then creates a one-unit bodyguard
 * for the player at the hex and attaches a new leader to it. No leader is created if the unit
 * cannot be created. A missing player ends Execute without a message.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Creates a general, with a bodyguard unit of type Type, for FactionID or the executing script's
	/// faction at X/Y. FactionLeader and Heir make the general the faction's leader or heir.
	/// </summary>
	class AddLeaderAction : ScriptAction {
		string factionID;
		SPos hex;
		string typeName;
		string firstName;
		string lastName;
		int portrait;
		bool factionLeader;
		bool heir;

		public AddLeaderAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			hex = ReadHex(node);
			typeName = XmlHelper.GetAttributeValue(node, "Type");
			firstName = XmlHelper.GetAttributeValue(node, "FirstName");
			lastName = XmlHelper.GetAttributeValue(node, "LastName");
			portrait = ReadDefaultZeroInt(node, "Portrait");
			factionLeader = ReadDefaultFalseBool(node, "FactionLeader");
			heir = ReadDefaultFalseBool(node, "Heir");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			UnitType ut = UnitType.GetFromID(typeName);
			// The unit type is checked before the player, so an unknown type is logged even when
			// the faction is missing.
			if (ut == null) {
				MyDebug.Error("Scripting", "Unknown unit type " + typeName);
				return;
			}
			if (player == null) {
				return;
			}
			GameUnit bodyGuard = StackHelper.CreateUnit(player, hex, ut, -1, 1);
			// CreateUnit may return null, for example when no unit could be placed, and then the
			// leader step is skipped.
			if (bodyGuard != null) {
				Leader.CreateLeader(bodyGuard, firstName, lastName, portrait, factionLeader, heir, Leader.NewLeaderAbilities.General);
				bodyGuard.HasLeader = true;
			}
		}
	}
}
