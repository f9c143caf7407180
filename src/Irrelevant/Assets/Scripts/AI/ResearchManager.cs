using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Keeps every research branch busy: a branch with nothing under research gets the quickest
	/// technology that can be begun, the lower levels first.
	/// </summary>
	public class ResearchManager
	{
		[NonSerialized]
		AIPlayer aiPlayer;

		public ResearchManager(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		private ResearchManager() { }

		internal void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		public void DoTurn()
		{
			ChooseResearch();
		}

		/// <summary>
		/// A human who lets technology be managed gets the empty branches filled as the turn ends.
		/// </summary>
		public void SetResearchForPlayerEndTurn()
		{
			if (aiPlayer.Player.Automation.ManageTech)
				ChooseResearch();
		}

		void ChooseResearch()
		{
			Player p = aiPlayer.Player;
			if (p.Faction.Rules.NoTechnology) return;
			for (Technology.Branch b = Technology.Branch.First; b < Technology.Branch.Num; b++) {
				if (p.TechManager.GetCurrentItem(b) != null) continue;
				Technology t = ChooseTech(b);
				if (t != null)
					Orders.BeginTechResearch(p, t);
			}
		}

		/// <summary>
		/// The lowest level first, then the fewest turns; ties are broken at random.
		/// </summary>
		internal Technology ChooseTech(Technology.Branch b)
		{
			Player p = aiPlayer.Player;
			List<Technology> best = new List<Technology>();
			float bestScore = float.MaxValue;
			foreach (Technology t in Technology.Items) {
				if (t.TechBranch != b || !TechManager.CanBeginResearch(t, p)) continue;
				float score = t.Level * 1000 + p.TechManager.GetCurrentTurnsNeeded(t);
				if (score < bestScore) {
					bestScore = score;
					best.Clear();
				}
				if (score == bestScore)
					best.Add(t);
			}
			if (best.Count == 0) return null;
			return best[aiPlayer.Random.Range(best.Count)];
		}
	}
}
