/*
 * Sends one event message to every human player except the player of the faction whose script is
 * running. When GetScriptPlayer returns null, every human player gets it.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Sends a message to every human player other than the one the executing faction script is for.
	/// </summary>
	class MessageOthersAction : ScriptAction {
		string title;
		string text;
		string picture;
		bool goodNews;

		public MessageOthersAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			title = XmlHelper.GetAttributeValue(node, "Title");
			text = XmlHelper.GetAttributeValue(node, "Text");
			picture = XmlHelper.GetAttributeValue(node, "Picture");
			goodNews = ReadDefaultFalseBool(node, "GoodNews");
		}

		public override void Execute() {
			Player scriptPlayer = GetScriptPlayer();
			foreach (Player p in Player.Players) {
				if (p == scriptPlayer || !p.IsHuman) {
					continue;
				}
				// A new message is built for each recipient, so no two players share a message
				// object.
				string translatedTitle = TextManager.Translate(title);
				PlayerEventMessage m = new PlayerEventMessage(translatedTitle, translatedTitle, TextManager.Translate(text), picture, goodNews);
				m.ID = Event.ID;
				p.AddMessage(m);
				m.AutoShow = true;
			}
		}
	}
}
