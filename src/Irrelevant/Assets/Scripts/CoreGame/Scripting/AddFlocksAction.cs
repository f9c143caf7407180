/*
 * A script action that reads a hex and an amount from its XML node and adds that many flocks to
 * the settlement at the hex, doing nothing when no settlement is there.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Adds Amount flocks to the settlement at X/Y.
	/// </summary>
	class AddFlocksAction : ScriptAction {
		SPos hex;
		int amount;

		public AddFlocksAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			hex = ReadHex(node);
			// Read through ReadDefaultZeroInt and passed to AddFlocks unchanged.
			amount = ReadDefaultZeroInt(node, "Amount");
		}

		public override void Execute() {
			Settlement s = AddPopulationAction.GetSettlementAt(hex);
			if (s != null) {
				s.PopManager.AddFlocks(amount);
			}
		}
	}
}
