using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Map;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles
{
    //this is a simulated projectile. Its projected path is passed to the graphical representation UNLESS you provide a position callback that
    //will overwrite it
    public class Projectile
    {
        //these delegates can take control of the projectile animation as well as requesting explosion avatars etc
        public delegate void PositionAvatar(ProjectileAvatar pa);
        
        /// <summary>
        /// Half of gravity's acceleration, so y = y0 + vy*t + HalfGravity*t^2. Effective gravity is
        /// 10.
        /// </summary>
        public const float HalfGravity = -5.0f;

        public float LogicalTime;
        public float GraphicalTime;
        public Vector3 StartPos;
        public Vector3 InitialVelocity;
        public ProjectileAvatar Avatar;
        public ProjectileType Ammo;
        public SoldierGridManager SoldierGrid;
        public ElementController FiringElement; //may be null
        public CollidableItem ItemToIgnore; //some firing things can ignore themselves
        PositionAvatar PositionCallback;// + if this is not null then it will take control of the projectile position function

        public Projectile()
        {
        }

        //LogicalUpdate returns true for a hit
        public bool LogicalUpdate(float time)
        {
            if (PositionCallback != null)
                return false;
            
            Vector3 start = CalculatePosition(LogicalTime);
            LogicalTime += time;
            Vector3 end = CalculatePosition(LogicalTime);
            bool hit = TestCollision(start, end);
            if (hit)
                return true;
            return false;
        }

        public void GraphicalUpdate(float time)
        {
            if (Avatar == null)
                return;
            if (PositionCallback != null)
            {
                PositionCallback(Avatar);
                return;
            }
            float oldTime = GraphicalTime;
            GraphicalTime += time;
            if (Avatar != null)
            {
                Vector3 pos = CalculatePosition(GraphicalTime);
                Avatar.SetPosition(pos);
                //set the rotation
                Vector3 posBeforeNow = CalculatePosition(GraphicalTime - 0.1f);
                Vector3 direction = pos - posBeforeNow;
                direction.Normalize();
                // Angle from straight up: 0 points up, 90 level, 180 straight down.
                float angleSinedDown = Mathf.PI / 2 - Mathf.Asin(direction.y);

                angleSinedDown *= 180 / Mathf.PI;//convert to degrees

                Vector3 rightDirection = new Vector3(direction.x, 0, direction.z);
                rightDirection.Normalize();
                Vector3 axis = Vector3.Cross(Vector3.up, rightDirection);
                Quaternion rotation = Quaternion.AngleAxis(angleSinedDown, axis);
                Avatar.SetRotation(rotation);

                // Fires once, on the frame the graphical clock crosses 0.5 s.
                if (GraphicalTime > 0.5f && oldTime <= 0.5f)
                {
                    //time to turn trails on after some delay
                    Avatar.EnableTrailRenderer();
                }
            }
        }

        internal void Initialize(PositionAvatar callback, ProjectileType pt, SoldierGridManager grid, ElementController firingElement)
        {
            PositionCallback = callback;
            Ammo = pt;
            ItemToIgnore = null;
            SoldierGrid = grid;
            FiringElement = firingElement;
            if(SoldierGrid == null)
                MyDebug.Error("Battle", "Projectile created without grid");
        }

        internal void Launch(Vector3 firingPoint, Vector3 launchVelocity)
        {

            // Logical and graphical clocks both start from zero but advance independently.
            LogicalTime = GraphicalTime = 0; //logical and graphical timelines are handled separately
            StartPos = firingPoint;
            InitialVelocity = launchVelocity;
            PositionCallback = null; //CORE-ARTILLERY used for horsearcher attacks back to the centre
            if (Avatar != null)
            {
                Avatar.SetActive(true);
                Avatar.EnableEffects(true);
            }
        }

        public void CreateAvatar()
        {
            Avatar = ProjectileAvatar.Allocate(Ammo);
            Avatar.EnableEffects(false);
            GraphicalUpdate(0); //forces initialization of position etc
        }

        public void EnableEffectsExceptTrail()
        {
            if (Avatar != null)
            {
                Avatar.EnableEffectsExceptTrail();
            }
        }

        internal static float GetFiringAngleRadians(Vector3 firingPoint, Vector3 targetPoint, ProjectileType projType, float velocityModifier)
        {
            return GetFiringAngleRadians(firingPoint, targetPoint, projType.MinLaunchAngle, projType.MaxLaunchAngle, projType.LaunchVelocity * velocityModifier);
        }

        
        /// <summary>
        /// Solves the ballistic launch angle: tan(theta) = (v^2 +- sqrt(v^4 - g(g*x^2 + 2*y*v^2)))
        /// / (g*x). Example: v=10, g=10, target 10 away and level gives r=0, so both roots are 45
        /// degrees.
        /// </summary>
        internal static float GetFiringAngleRadians(Vector3 firingPoint, Vector3 targetPoint,float minLaunchAngle,float maxLaunchAngle,float launchVelocity)
        {
            Vector3 displacement = (targetPoint - firingPoint);
            float displacementY = displacement.y;
            // Implicitly converts to Vector3 with z = 0, so its magnitude is the horizontal
            // distance.
            Vector3 displacementXZ = new Vector2(displacement.x, displacement.z);
            float displacementZ = displacementXZ.magnitude;
            float gravity = -2 * HalfGravity;

            float velocitySquared = launchVelocity * launchVelocity;
            float r = velocitySquared * velocitySquared - gravity * (gravity * displacementZ * displacementZ + 2 * displacementY * velocitySquared);
            // A negative discriminant makes Sqrt return NaN; the range checks then fail and
            // float.MaxValue is returned.
            r = Mathf.Sqrt(r);
            float denom = gravity * displacementZ;
            float theta1 = (velocitySquared + r) / denom;
            float theta2 = (velocitySquared - r) / denom;

            float ang1 = Mathf.Atan(theta1);
            float ang2 = Mathf.Atan(theta2);

            float smallAng = ang1;
            float bigAng = ang2;
            //order by which is bigger
            if (ang1 > ang2)
            {
                smallAng = ang2;
                bigAng = ang1;
            }

            //try smaller angle first where that makes sense
            if(smallAng >=minLaunchAngle*Mathf.Deg2Rad && smallAng <=maxLaunchAngle*Mathf.Deg2Rad)
            {
                return smallAng;
            }

            //if smaller angle doesn't make sense try bigger angle
            if(bigAng >=minLaunchAngle*Mathf.Deg2Rad && bigAng <=maxLaunchAngle*Mathf.Deg2Rad)
            {
                return bigAng; //use whichever angle the mortar can use in play

            }

            // Callers must check for float.MaxValue, the value for an unreachable target.
            return float.MaxValue; //error value - target unreachable

        }

        private Vector3 CalculatePosition(float time)
        {
            // Horizontal motion is linear; y is then recomputed with the gravity term.
            Vector3 offset = InitialVelocity * time;
            Vector3 pos = StartPos + offset;
            pos.y = StartPos.y + InitialVelocity.y * time +  HalfGravity * time * time;
            return pos;
        }

        /// <summary>
        /// Soldiers or buildings take priority over the ground; returns true when the projectile
        /// should stop.
        /// </summary>
        bool TestCollision(Vector3 oldPos, Vector3 newPos)
        {
            GameUnit firingUnit = FiringElement != null?FiringElement.Unit:null;
            CollidableItem hitElement = SoldierGrid.GetFirstIntersectionOnLine(oldPos, newPos,firingUnit);

            //first check for ignore item (so others in the same body can be hit cf. firing from behind)
            if (hitElement == ItemToIgnore)
            {
                hitElement = null;
            }

            if (hitElement != null)
            {
                if (Ammo.SoldierPiercing)
                {
                    //special handling for pierce-capability missiles that should go through soldiers
                    return TestCollisionPiercingAmmo(oldPos, newPos);
                }

                HitElement(hitElement, oldPos, newPos);
            }

            //note ground collision is the lowest priority and is calculated only if there is no 
            //other collision. If there is non-soldier intersection that will be chosen first

            if (hitElement == null)
            {
                // The ground is tested only at the segment's end point, so a steep rise mid-step
                // can be passed through within one step.
                float trueHeightAtPoint = HeightMapManager.GetTrueLimitedHeightAtPoint(newPos.x, newPos.z, 16);

                if (trueHeightAtPoint >= newPos.y)
                {
                    // Non-explosive ammo that hits the ground just stops, with no effect.
                    if (Ammo.ExplosionRadius > 0.0f)
                    {
                        ExplodeOnGround(newPos);
                    }
                    return true;
                }
            }
            else
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Goes through soldiers in line order until one stops it; any non-element such as a
        /// building always stops it.
        /// </summary>
        private bool TestCollisionPiercingAmmo(Vector3 oldPos, Vector3 newPos)
        {
            bool hit = false;
            GameUnit firingUnit = FiringElement != null?FiringElement.Unit:null;
            List<CollidableItem> itemsIntersected = SoldierGrid.GetAllIntersectedByLine(oldPos, newPos,firingUnit);
            if (itemsIntersected == null)
            {
                //internal logic error
                MyDebug.Error("Projectiles","No intersections found in GetAllIntersectedByLine " +oldPos+" to "+newPos);
                return false;
            }

            foreach (CollidableItem item in itemsIntersected)
            {
                bool continueProjectile = item.HitByMissile(FiringElement, Ammo, oldPos);
                //add effect
                if (!item.IsElement)
                {
                    Vector3 effectPos = newPos;
                    if (Avatar != null)
                    {
                        if (!string.IsNullOrEmpty(Ammo.HitBuildingEffectPrefabName))
                        {
                            OneShotEffectManager.PlayEffect(Ammo.HitBuildingEffectPrefabName, effectPos, Quaternion.identity);
                        }

                        if (!string.IsNullOrEmpty(Ammo.HitBuildingSound))
                        {
                            SoundSet.Play(Ammo.HitBuildingSound, effectPos);
                        }
                    }
                }

                //stop at the first non-element we hit
                if (!continueProjectile || !item.IsElement)
                {
                    hit = true;
                    break;
                }
            }

            return hit;
        }

        private void HitElement(CollidableItem hitElement, Vector3 oldPos, Vector3 newPos)
        {
            //register hit and explosion from projectile 
            hitElement.HitByMissile(FiringElement, Ammo, oldPos);
            
            //explode on the ground with its effects
            if (hitElement.IsElement)
            {
                if (Ammo.ExplosionRadius > 0.0f)
                {
                    // Explosions on soldier hits are centred on the soldier's position, not the
                    // impact point.
                    ExplodeOnGround(hitElement.Pos3);
                }
            }
            else
            {
                if (Avatar != null)
                {
                    Vector3 effectPos = newPos;
                    if (!string.IsNullOrEmpty(Ammo.HitBuildingEffectPrefabName))
                    {
                        OneShotEffectManager.PlayEffect(Ammo.HitBuildingEffectPrefabName, effectPos, Quaternion.identity);
                    }

                    if (!string.IsNullOrEmpty(Ammo.HitBuildingSound))
                    {
                        SoundSet.Play(Ammo.HitBuildingSound, effectPos);
                    }
                }

            }
        }

        /// <summary>
        /// Damages every collidable item within ExplosionRadius, including the firer's own side.
        /// Effects play only when an avatar exists, so headless simulation has no visuals.
        /// </summary>
        private void ExplodeOnGround(Vector3 exPos)
        {
            //ignore involvement of formation, so might well affect any trees in the way
            List<CollidableItem> hitItems = SoldierGrid.GetAllInRadius(new Vector2(exPos.x, exPos.z), Ammo.ExplosionRadius);
            foreach (CollidableItem item in hitItems)
            {
                item.HitByExplosion(FiringElement, Ammo, exPos);
            }

            if (Avatar != null)
            {
                if (!string.IsNullOrEmpty(Ammo.ExplosionPrefabName))
                {
                    OneShotEffectManager.PlayEffect(Ammo.ExplosionPrefabName, exPos, Quaternion.identity);
                }

                if (!string.IsNullOrEmpty(Ammo.ExplosionSound))
                {
                    SoundSet.Play(Ammo.ExplosionSound, exPos);
                }
            }
        }
    }
}
