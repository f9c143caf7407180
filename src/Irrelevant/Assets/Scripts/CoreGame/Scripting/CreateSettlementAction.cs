using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Models;
using System.Linq;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Founds a settlement of description Type (the first description when absent or unknown) for FactionID, or
	/// the executing script's faction, at X/Y, with an optional Name and Population.
	/// </summary>
	class CreateSettlementAction : ScriptAction {
		string factionID;
		SPos hex;
		string descriptionID;
		string name;
		int population;

		public CreateSettlementAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			factionID = ReadFactionID(node);
			hex = ReadHex(node);
			descriptionID = XmlHelper.GetAttributeValue(node, "Type");
			name = XmlHelper.GetAttributeValue(node, "Name");
			population = ReadDefaultZeroInt(node, "Population");
		}

		public override void Execute() {
			Player player = GetPlayer(factionID);
			if (player == null) {
				return;
			}
			SettlementDescription sd = SettlementDescription.FindFromID(descriptionID) ?? SettlementDescription.Models.Values.First();
			Settlement s = SettlementHelper.PlaceSettlementAt(sd, hex, player);
			if (!string.IsNullOrEmpty(name)) {
				s.Name = name;
			}
			if (population > 0) {
				s.PopManager.SetPopulation(population);
			}
			SettlementHelper.CreateAvatarIfVisible(s);
		}
	}
}
