using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>A crewed vehicle (a chariot or a cart): moved and fought like a soldier by the element's actors.</summary>
	class VehicleController : SoldierController
	{
		public VehicleController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
		{
		}
	}
}
