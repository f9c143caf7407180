using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Joins the AI's settlements by road: each settlement with no road work under way extends
	/// its roads by one hex toward its nearest neighbouring settlement.
	/// </summary>
	public class RoadPlanner
	{
		// settlements further apart than this are not joined
		const int MaxRoadDistance = 12;

		[NonSerialized]
		AIPlayer aiPlayer;

		public RoadPlanner(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		private RoadPlanner() { }

		internal void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		public void DoTurn()
		{
			if (aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival) return;
			Player p = aiPlayer.Player;
			List<Settlement> own = new List<Settlement>(Settlement.OfPlayer(p));
			foreach (Settlement set in own) {
				if (set.RoadImprovementQueue.Items.Count > 0 || !set.CanImproveTerrain(p)) continue;
				Settlement other = null;
				foreach (Settlement s in own)
					if (s != set && s.Square.Distance(set.Square) <= MaxRoadDistance &&
						(other == null || s.Square.Distance(set.Square) < other.Square.Distance(set.Square)))
						other = s;
				if (other == null) continue;

				SPos? best = null;
				int bestDist = int.MaxValue;
				foreach (SPos pos in RoadNetwork.GetPossibleRoadHexes(set, null)) {
					int d = pos.Distance(other.Square);
					if (d >= bestDist || d >= set.Square.Distance(other.Square)) continue;
					if (TerrainImprovement.GetImprovementAllowed(pos, p, TerrainImprovement.Type.Road, set) == null) continue;
					best = pos;
					bestDist = d;
				}
				if (best != null)
					Orders.ImproveHex(p, best.Value, TerrainType.ImprovementPotential.RoadImprovement, set);
			}
		}
	}
}
