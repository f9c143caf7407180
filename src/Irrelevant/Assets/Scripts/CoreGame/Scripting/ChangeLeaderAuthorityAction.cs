using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Changes the authority of the faction leader of FactionID, or of the executing script's faction,
	/// by Amount.
	/// </summary>
	class ChangeLeaderAuthorityAction : ScriptAction {
		string factionID;
		int amount;

		public ChangeLeaderAuthorityAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			amount = ReadDefaultZeroInt(node, "Amount");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			if (player == null) {
				return;
			}
			Leader leader = Leader.GetFactionLeader(player);
			if (leader != null) {
				leader.Authority += amount;
			}
		}
	}
}
