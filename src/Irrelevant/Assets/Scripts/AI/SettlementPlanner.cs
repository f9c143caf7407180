using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Gives the AI's settlements their roles: those that can recruit are recruitment centres, the
	/// best of them (the most unit types) the major ones, and each AI settlement's management
	/// setting follows its role and the strategic mode.
	/// </summary>
	public class SettlementPlanner
	{
		[NonSerialized]
		AIPlayer aiPlayer;

		// settlement unique IDs
		List<int> recruitmentCenters = new List<int>();
		List<int> majorRecruitmentCenters = new List<int>();

		public SettlementPlanner(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		private SettlementPlanner() { }

		internal void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		public bool IsRecruitmentCenter(Settlement set)
		{
			return recruitmentCenters.Contains(set.UniqueID);
		}

		public bool IsMajorRecruitmentCenter(Settlement set)
		{
			return majorRecruitmentCenters.Contains(set.UniqueID);
		}

		public void DoTurn()
		{
			Player p = aiPlayer.Player;
			recruitmentCenters.Clear();
			majorRecruitmentCenters.Clear();
			var counts = new List<KeyValuePair<Settlement, int>>();
			foreach (Settlement set in Settlement.OfPlayer(p)) {
				int n = set.CanRecruit(p) ? SettlementHelper.GetUnitTypesAvailable(set).Count : 0;
				if (n > 0) {
					recruitmentCenters.Add(set.UniqueID);
					counts.Add(new KeyValuePair<Settlement, int>(set, n));
				}
			}
			// the top third, at least one; the capital first among equals
			counts.Sort((x, y) => x.Value != y.Value ? y.Value - x.Value : (x.Key == p.Capital ? -1 : y.Key == p.Capital ? 1 : 0));
			int numMajor = Math.Max(1, counts.Count / 3);
			for (int i = 0; i < counts.Count && i < numMajor; i++)
				majorRecruitmentCenters.Add(counts[i].Key.UniqueID);

			if (!p.IsAI) return;   // a human's own settings are left alone
			bool war = aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival ||
				aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.AllOutWar;
			foreach (Settlement set in Settlement.OfPlayer(p)) {
				if (IsMajorRecruitmentCenter(set))
					set.AutoManagement = war ? AutoManageSetting.Military : AutoManageSetting.Growth;
				else if (war)
					set.AutoManagement = AutoManageSetting.Defense;
				else
					set.AutoManagement = set.PopManager.WarnOfOvercrowding ? AutoManageSetting.Income : AutoManageSetting.Growth;
			}
		}
	}
}
