using UnityEngine;
using SpriteAnim = Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// What shows one soldier: where it stands and faces, the pose it has as a sprite, the sprite
    /// page it is drawn from and the dust or spray emitter that follows it. Nothing is drawn; the
    /// state is kept for the engine stand-in and the readers.
    /// </summary>
    public class AvatarBase
    {
        public Vector3 Pos { get; private set; }
        public float Facing { get; private set; }
        public SpriteAnim SpriteAnimation { get; private set; }
        public int SpritePage { get; private set; }
        public GameObject ParticleEffect { get; set; }

        protected AvatarBase(int spritePage)
        {
            SpritePage = spritePage;
        }

        /// <summary>True while the soldier is shown as a sprite rather than as a model.</summary>
        public virtual bool IsSprite
        {
            get { return true; }
        }

        public virtual void SetPosition(Vector3 pos)
        {
            Pos = pos;
            if (ParticleEffect != null)
                ParticleEffect.transform.position = pos;
        }

        public virtual void SetFacing(float facing)
        {
            Facing = facing;
        }

        public void SetSpriteAnimation(SpriteAnim anim)
        {
            SpriteAnimation = anim;
        }

        public void ChangeSpritePage(int page)
        {
            SpritePage = page;
        }

        /// <summary>A missile held by the soldier sits at its position, pointing the way it faces.</summary>
        public virtual void PositionProjectile(ProjectileAvatar pa, int index)
        {
            pa.SetPosition(Pos);
            pa.SetRotation(Quaternion.Euler(0f, Facing, 0f));
        }
    }
}
