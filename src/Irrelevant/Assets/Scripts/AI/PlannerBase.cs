/*
 * Base for AI planners, holding the AI player and the game player it controls.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.AI
{
	public class PlannerBase
	{
		[System.NonSerialized]
		protected AIPlayer aiPlayer;
		[System.NonSerialized]
		protected Player player;

		public PlannerBase(AIPlayer ap)
		{
			aiPlayer = ap;
			player = ap.Player;
		}

		protected PlannerBase()
		{
		}

		/// <summary>
		/// Restores both references after loading, because the fields are excluded from
		/// serialization.
		/// </summary>
		internal virtual void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
			player = ap.Player;
		}
	}
}
