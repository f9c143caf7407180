using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Shows a message from the faction leader of the faction (FactionID, or the executing script's).
	/// Title and Text are translation keys; the message translates them itself. Nothing is shown when
	/// the faction has no leader.
	/// </summary>
	class NewLeaderMsgAction : ScriptAction {
		string factionID;
		string title;
		string text;

		public NewLeaderMsgAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			title = XmlHelper.GetAttributeValue(node, "Title");
			text = XmlHelper.GetAttributeValue(node, "Text");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			if (player == null) {
				return;
			}
			Leader leader = Leader.GetFactionLeader(player);
			if (leader == null) {
				return;
			}
			LeaderMessageGoodNews m = new LeaderMessageGoodNews(leader, title, text);
			m.ID = Event.ID;
			player.AddMessage(m);
			m.AutoShow = true;
		}
	}
}
