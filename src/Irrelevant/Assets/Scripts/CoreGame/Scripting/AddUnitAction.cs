/*
 * A script action that reads a faction, a hex, a unit type and a count from its XML node. On
 * Execute it creates the units one at a time through StackHelper.CreateUnit.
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
	/// Creates Count (at least one) units of type Type for FactionID, or the executing script's
	/// faction, at X/Y.
	/// </summary>
	class AddUnitAction : ScriptAction {
		string factionID;
		SPos hex;
		string typeName;
		int count;

		public AddUnitAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			hex = ReadHex(node);
			typeName = XmlHelper.GetAttributeValue(node, "Type");
			count = ReadDefaultZeroInt(node, "Count");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			UnitType ut = UnitType.GetFromID(typeName);
			// The unit type is checked before the player, so an unknown type is logged even when
			// the faction cannot be resolved.
			if (ut == null) {
				MyDebug.Error("Scripting", "Unknown unit type " + typeName);
				return;
			}
			if (player == null) {
				return;
			}
			// At least one unit is made: Count 3 creates three, and a zero or negative Count
			// creates one.
			for (int i = 0; i < System.Math.Max(count, 1); ++i) {
				StackHelper.CreateUnit(player, hex, ut, -1, 1);
			}
		}
	}
}
