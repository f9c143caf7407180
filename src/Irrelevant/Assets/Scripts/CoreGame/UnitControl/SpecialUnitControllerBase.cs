/*
 * Gives every ISpecialUnitController member an empty virtual body, so a derived special controller
 * overrides only the hooks it needs and calls to the others do nothing. The constructor is
 * protected, so instances come only from subclasses.
 */
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Battle;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    abstract class SpecialUnitControllerBase : ISpecialUnitController
    {
        protected SpecialUnitControllerBase()
            : base()
        {
        }
        #region ISpecialUnitController Members

        public virtual void Update()
        {
        }

        public virtual void GraphicUpdate(float deltaTime)
        {
        }

        public virtual void BeginFiring(GameUnit target, SoldierGridManager grid)
        {
        }

        public virtual void BeginFiringAtBuilding(BuildingCollisionObject target, SoldierGridManager grid)
        {
        }

        public virtual void StopFiring()
        {
        }

        public virtual void NotifyElementDied(ElementController el)
        {
        }

        #endregion
    }
}
