using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>A rider on a mount: a soldier whose speeds and blows come from its element's actors, horse and man together.</summary>
	class CavalryController : SoldierController
	{
		public CavalryController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
		{
		}
	}
}
