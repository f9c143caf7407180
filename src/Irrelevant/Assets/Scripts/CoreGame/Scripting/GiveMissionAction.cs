using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Gives the executing faction script's player a mission and shows it at once. Condition names a
	/// PlayerMission.SuccessCondition; its target is Param (a faction, resource or character) or the
	/// X/Y hex. Turns, when above 0, is the number of turns from now the mission must be done in.
	/// </summary>
	class GiveMissionAction : ScriptAction {
		string missionID;
		string name;
		string text;
		string picture;
		PlayerMission.SuccessCondition condition;
		string param;
		SPos hex;
		int turns;

		public GiveMissionAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			missionID = XmlHelper.GetAttributeValue(node, "ID") ?? ev.ID;
			name = XmlHelper.GetAttributeValue(node, "Name");
			text = XmlHelper.GetAttributeValue(node, "Text");
			picture = XmlHelper.GetAttributeValue(node, "Picture");
			string cond = XmlHelper.GetAttributeValue(node, "Condition");
			if (cond != null) {
				condition = (PlayerMission.SuccessCondition)Enum.Parse(typeof(PlayerMission.SuccessCondition), cond);
			}
			param = XmlHelper.GetAttributeValue(node, "Param");
			hex = ReadHex(node);
			turns = ReadDefaultZeroInt(node, "Turns");
		}

		public override void Execute() {
			Player player = GetScriptPlayer();
			if (player == null) {
				return;
			}
			PlayerMission m = PlayerMission.CreateMission(player, missionID, TextManager.Translate(name), TextManager.Translate(text), picture);
			if (hex.X != -1) {
				m.SetCompletionCondition(condition, hex);
			} else {
				m.SetCompletionCondition(condition, param);
			}
			if (turns > 0) {
				m.SetTurnLimit(GameController.CurrentTurn + turns);
			}
			m.CreateMessage(true);
		}
	}
}
