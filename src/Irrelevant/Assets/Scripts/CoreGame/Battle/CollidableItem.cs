using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// Anything on the battlefield that soldiers bump into and missiles hit: soldiers (elements)
    /// and the buildings and walls of a settlement.
    /// </summary>
    public abstract class CollidableItem
    {
        public float Facing;

        public abstract Vector3 Pos3 { get; }
        public abstract float ItemHeight { get; }
        public abstract float ItemTop { get; }
        public virtual bool IsElement
        {
            get { return this is ElementController; }
        }

        /// <summary>The soldier this item is, or null for a building.</summary>
        public ElementController GetElement()
        {
            return this as ElementController;
        }

        /// <summary>True when the missile is stopped by the item.</summary>
        internal virtual bool HitByMissile(ElementController firingElement, ProjectileType ammo, Vector3 hitPosition)
        {
            return false;
        }

        /// <summary>True when the item is harmed by an explosion at the position.</summary>
        internal virtual bool HitByExplosion(ElementController firingElement, ProjectileType ammo, Vector3 explosionPos)
        {
            return false;
        }
    }
}
