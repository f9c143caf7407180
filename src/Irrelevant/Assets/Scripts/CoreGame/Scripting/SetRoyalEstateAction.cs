using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Makes the settlement at X/Y a royal estate: it passes to the faction FactionID, or the executing
	/// script's faction.
	/// </summary>
	class SetRoyalEstateAction : ScriptAction {
		string factionID;
		SPos hex;

		public SetRoyalEstateAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			hex = ReadHex(node);
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			Settlement s = AddPopulationAction.GetSettlementAt(hex);
			if (player != null && s != null && s.Owner != player) {
				s.ChangeOwner(player);
			}
		}
	}
}
