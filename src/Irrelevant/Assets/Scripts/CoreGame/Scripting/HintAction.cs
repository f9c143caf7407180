/*
 * Reads the title, text and list-name attributes when loaded; on execution it translates all three
 * and posts a hint message, tagged with the owning event's ID and set to show automatically, to
 * the player of the faction whose script is running. If no such player exists, nothing is posted.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	class HintAction : ScriptAction {
		string title;
		string message;
		string listName;

		public HintAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			title = XmlHelper.GetAttributeValue(node, "Title");
			message = XmlHelper.GetAttributeValue(node, "Text");
			listName = XmlHelper.GetAttributeValue(node, "ListName");
		}

		public override void Execute() {
			string trans_title = TextManager.Translate(title);
			string trans_message = TextManager.Translate(message);
			string trans_listName = TextManager.Translate(listName);

			HintMessage m = new HintMessage(trans_listName, trans_title, trans_message);
			m.ID = Event.ID;

			Player player = GetScriptPlayer();

			if (player != null) {
				player.AddMessage(m);
				m.AutoShow = true;
			}
		}
	}
}
