using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Sets the level of capability Name to Level for FactionID, or for the executing script's faction.
	/// Level 0 takes the capability away.
	/// </summary>
	class SetCapabilityAction : ScriptAction {
		string factionID;
		string capabilityName;
		int level;

		public SetCapabilityAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			capabilityName = XmlHelper.GetAttributeValue(node, "Name");
			level = ReadDefaultZeroInt(node, "Level");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			CapabilityType ct = CapabilityType.StringToType(capabilityName);
			if (ct == null) {
				MyDebug.Error("Scripting", "Unknown capability " + capabilityName);
				return;
			}
			if (player == null) {
				return;
			}
			player.Capabilities.RemoveAll(x => x.Ability == ct);
			if (level > 0) {
				player.Capabilities.Add(new Capability(ct, level));
			}
		}
	}
}
