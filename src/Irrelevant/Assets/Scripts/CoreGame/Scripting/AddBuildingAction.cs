/*
 * A script action that stores a hex and a building type name from its XML node. On Execute it
 * resolves the type, finds the settlement at the hex, adds the building when there is room and
 * then refreshes the settlement's unrest.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Builds the building type Type in the settlement at X/Y, where it has room for it.
	/// </summary>
	class AddBuildingAction : ScriptAction {
		SPos hex;
		string typeName;

		public AddBuildingAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			hex = ReadHex(node);
			typeName = XmlHelper.GetAttributeValue(node, "Type");
		}

		public override void Execute() {
			// The name is resolved at execution, so an unknown type is logged each time the action
			// runs.
			BuildingType bt = BuildingType.IDToType(typeName);
			if (bt == null) {
				MyDebug.Error("Scripting", "Unknown building type " + typeName);
				return;
			}
			Settlement s = AddPopulationAction.GetSettlementAt(hex);
			// With no settlement or no room, nothing is built and nothing is logged.
			if (s != null && s.HasSpaceForBuilding(bt, false)) {
				s.AddBuilding(bt);
				// Building effects on unrest are refreshed right after the building is added.
				s.Unrest.UpdateBuildingEffects();
			}
		}
	}
}
