using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Hands the human player's control to the faction FactionID; the faction the human played before
	/// goes to the AI.
	/// </summary>
	class TakOverFactionAction : ScriptAction {
		string factionID;

		public TakOverFactionAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			if (player == null || player.IsHuman) {
				return;
			}
			foreach (Player p in Player.Players) {
				p.IsHuman = false;
			}
			player.IsHuman = true;
			if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
				GameController.SetUIPlayer(player);
			}
		}
	}
}
