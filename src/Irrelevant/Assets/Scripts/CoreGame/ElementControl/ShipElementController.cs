using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>The hull of a ship: an element that its crew stand on, with a battle state of its own.</summary>
	class ShipElementController : SoldierController
	{
		public bool InBattle { get; private set; }

		public ShipElementController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
		{
		}

		public void OnJoinedBattle()
		{
			InBattle = true;
			StillMovingGraphically = Avatar != null;
		}

		public void OnFinishedBattle()
		{
			InBattle = false;
			StillMovingGraphically = Avatar != null;
		}

		/// <summary>Arrows kill the crew, not the hull that they stand on.</summary>
		internal override bool HitByMissile(ElementController firingElement, ProjectileType ammo, UnityEngine.Vector3 hitPosition)
		{
			return false;
		}
	}
}
