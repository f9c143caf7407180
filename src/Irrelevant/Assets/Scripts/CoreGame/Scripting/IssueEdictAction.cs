/*
 * Issues a named edict to a faction's player when a scripted event runs. An unknown edict ID is
 * reported as a scripting error even when the faction has no player.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Issues the edict Edict for FactionID, or for the executing script's faction.
	/// </summary>
	class IssueEdictAction : ScriptAction {
		string factionID;
		string edictID;

		public IssueEdictAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			edictID = XmlHelper.GetAttributeValue(node, "Edict");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			// The edict is looked up on every run, not when the script is read.
			Edict ed = Edict.GetFromID(edictID);
			if (ed == null) {
				MyDebug.Error("Scripting", "Unknown edict " + edictID);
				return;
			}
			if (player != null) {
				player.Edicts.IssueEdict(ed);
			}
		}
	}
}
