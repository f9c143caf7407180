/*
 * Controls a special unit: logic Update takes no argument while GraphicUpdate takes deltaTime.
 * Firing starts at a GameUnit or a building, each with a SoldierGridManager, and ends through
 * StopFiring. NotifyElementDied reports each element that is lost.
 */
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	internal interface ISpecialUnitController
	{
		void Update();

		void GraphicUpdate(float deltaTime);

		void BeginFiring(GameUnit target, SoldierGridManager grid);

		void BeginFiringAtBuilding(BuildingCollisionObject target, SoldierGridManager grid);

		void StopFiring();

		void NotifyElementDied(ElementController el);
	}
}
