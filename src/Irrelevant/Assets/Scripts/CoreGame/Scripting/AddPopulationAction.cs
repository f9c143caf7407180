using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Adds Amount people to the settlement at X/Y.
	/// </summary>
	class AddPopulationAction : ScriptAction {
		SPos hex;
		int amount;

		public AddPopulationAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			hex = ReadHex(node);
			amount = ReadDefaultZeroInt(node, "Amount");
		}

		public override void Execute() {
			Settlement s = GetSettlementAt(hex);
			if (s != null) {
				s.PopManager.AddPopulation(amount);
				s.Unrest.UpdateForPopulation();
			}
		}

		/// <summary>
		/// The settlement at the hex, or null after logging an error.
		/// </summary>
		internal static Settlement GetSettlementAt(SPos hex) {
			Settlement s = Settlement.Map.Get(hex);
			if (s == null) {
				MyDebug.Error("Scripting", "No settlement at " + hex.X + "," + hex.Y);
			}
			return s;
		}
	}
}
