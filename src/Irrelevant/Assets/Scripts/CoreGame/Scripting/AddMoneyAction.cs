using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Adds Amount (negative to take away) to the treasury of the faction FactionID, or of the executing
	/// script's faction.
	/// </summary>
	class AddMoneyAction : ScriptAction {
		string factionID;
		int amount;

		public AddMoneyAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			amount = ReadDefaultZeroInt(node, "Amount");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			if (player != null) {
				player.AddMoney(IncomeSummary.Source.Unknown, amount);
				if (player == GameController.CurrentPlayer)
					CreateHUD.UpdateMoneyDisplay(player);
			}
		}
	}
}
