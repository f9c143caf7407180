using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Shows a scenario message, translated, to the player of the executing faction script. The
	/// message takes the event's ID.
	/// </summary>
	class ScenarioMessageAction : ScriptAction {
		string title;
		string text;
		string picture;

		public ScenarioMessageAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			title = XmlHelper.GetAttributeValue(node, "Title");
			text = XmlHelper.GetAttributeValue(node, "Text");
			picture = XmlHelper.GetAttributeValue(node, "Picture");
		}

		public override void Execute() {
			Player player = GetScriptPlayer();
			if (player == null) {
				return;
			}
			string translatedTitle = TextManager.Translate(title);
			PlayerEventMessage m = new PlayerEventMessage(translatedTitle, translatedTitle, TextManager.Translate(text), picture, true);
			m.ID = Event.ID;
			player.AddMessage(m);
			m.AutoShow = true;
		}
	}
}
