using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// The faction FactionID, or the executing script's faction, takes the settlement at X/Y and makes
	/// it its capital.
	/// </summary>
	class TakOverCapitaAction : ScriptAction {
		string factionID;
		SPos hex;

		public TakOverCapitaAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			hex = ReadHex(node);
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			Settlement s = AddPopulationAction.GetSettlementAt(hex);
			if (player == null || s == null) {
				return;
			}
			if (s.Owner != player) {
				s.ChangeOwner(player);
			}
			player.ChangeCapital(s);
		}
	}
}
