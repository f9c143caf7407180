using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Changes the special rules (Faction.RuleSet fields such as StateFrozen or NoMovement) of FactionID,
	/// or of the executing script's faction; every attribute other than FactionID names one rule.
	/// </summary>
	class ChangeFactionRulesAction : ScriptAction {
		string factionID;
		XMLNode rules = new XMLNode(XMLNodeType.Element, "Rules", null);

		public ChangeFactionRulesAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			rules.Attributes = node.Attributes.FindAll(x => x.name != "FactionID");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			if (player != null) {
				player.Faction.Rules.Read(rules);
			}
		}
	}
}
