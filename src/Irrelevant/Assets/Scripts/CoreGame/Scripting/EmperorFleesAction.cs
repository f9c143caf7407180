using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// The emperor flees from FactionID, or the executing script's faction, to the faction ToFactionID:
	/// the puppet emperor capability passes from one to the other.
	/// </summary>
	class EmperorFleesAction : ScriptAction {
		string factionID;
		string toFactionID;

		public EmperorFleesAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			toFactionID = XmlHelper.GetAttributeValue(node, "ToFactionID");
		}

		public override void Execute() {
			Player from = GetPlayer(factionID);
			Player to = GetPlayer(toFactionID);
			if (from == null || to == null) {
				return;
			}
			int level = from.Capabilities.Level(CapabilityType.PuppetEmperor);
			from.Capabilities.RemoveAll(x => x.Ability == CapabilityType.PuppetEmperor);
			if (level > 0) {
				to.Capabilities.Add(new Capability(CapabilityType.PuppetEmperor, level));
			}
		}
	}
}
