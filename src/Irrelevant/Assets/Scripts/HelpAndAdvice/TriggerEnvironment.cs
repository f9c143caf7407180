using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// What a trigger happened to: the player, and where it applies, the position, stack,
	/// settlement or message. Conditions read their parameters from it.
	/// </summary>
	internal class TriggerEnvironment
	{
		public readonly Player Player;
		public SPos Pos = new SPos(-1, -1);
		public UnitStack Stack;
		public Settlement Settlement;
		public EventMessage Message;
		public PlayerMission Mission;

		public TriggerEnvironment(Player player)
		{
			Player = player;
		}

		/// <summary>
		/// Tells apart instances of one advice item: per position.
		/// </summary>
		public string GetKey()
		{
			return Pos.X + "," + Pos.Y;
		}
	}
}
