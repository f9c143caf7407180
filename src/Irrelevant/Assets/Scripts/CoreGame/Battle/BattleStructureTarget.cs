/*
 * Wraps one settlement defence piece for missile plays: an attacking BattlePlayerController makes
 * one for each standing, destroyable, non-tower piece, and every property below reads the wrapped
 * object on each call instead of keeping a copy.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>A building or wall piece of a settlement that missile units may be ordered to shoot at.</summary>
    public class BattleStructureTarget
    {
        public readonly BuildingCollisionObject TargetObject;

        public BattleStructureTarget(BuildingCollisionObject target)
        {
            TargetObject = target;
        }

        /// <summary>
        /// Each getter from here down passes straight through, so the target always reports the
        /// piece's current values.
        /// </summary>
        public bool Burnable
        {
            get { return TargetObject.Burnable; }
        }

        public int InitialHitPoints
        {
            get { return TargetObject.InitialHitPoints; }
        }

        public string TargetName
        {
            get { return TargetObject.TargetName; }
        }

        public Vector3 WorldPos
        {
            get { return TargetObject.Pos3; }
        }

        public Vector2 WorldPos2
        {
            get { return TargetObject.Pos2; }
        }
    }
}
