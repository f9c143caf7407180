using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>What shows a missile in flight: its place, its turn, and whether it and its effects and trail are on.</summary>
    public class ProjectileAvatar
    {
        public readonly ProjectileType Ammo;
        public Vector3 Position { get; private set; }
        public Quaternion Rotation { get; private set; }
        public bool Active { get; private set; }
        public bool EffectsEnabled { get; private set; }
        public bool TrailEnabled { get; private set; }

        ProjectileAvatar(ProjectileType ammo)
        {
            Ammo = ammo;
            Rotation = Quaternion.identity;
            Active = true;
        }

        public static ProjectileAvatar Allocate(ProjectileType ammo)
        {
            return new ProjectileAvatar(ammo);
        }

        public void SetActive(bool active)
        {
            Active = active;
        }

        public void SetPosition(Vector3 pos)
        {
            Position = pos;
        }

        public void SetRotation(Quaternion rot)
        {
            Rotation = rot;
        }

        /// <summary>Turning the effects off takes the trail with them; the trail comes on a little after launch.</summary>
        public void EnableEffects(bool enable)
        {
            EffectsEnabled = enable;
            if (!enable)
                TrailEnabled = false;
        }

        public void EnableEffectsExceptTrail()
        {
            EffectsEnabled = true;
            TrailEnabled = false;
        }

        public void EnableTrailRenderer()
        {
            TrailEnabled = true;
        }
    }
}
