using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// A soldier shown as its model: a skeleton of its own that AnimationManager advances, from
    /// which bone positions (weapon, missile) are read. Far away (see SoldierModelManager) it is
    /// shown as a sprite instead.
    /// </summary>
    public class SoldierAvatar : AvatarBase
    {
        public readonly UnitType.Element Element;
        public readonly int Index;
        public readonly Animation.Skeleton Skeleton;
        public SoldierModel.Configuration Config { get; private set; }
        public CoreAnimation PlayingAnimation { get; private set; }
        public Animation.Skeleton.AnimMode PlayingMode { get; private set; }
        bool sprite;

        SoldierAvatar(int spritePage, SoldierModel.Configuration config, UnitType.Element element, int index) : base(spritePage)
        {
            Element = element;
            Index = index;
            Config = config;
            SoldierModel model = element.Actors[0].Model;
            if (model != null && model.Skeleton != null)
            {
                Skeleton = new Animation.Skeleton(model.Skeleton, null);
                AnimationManager.Register(Skeleton);
            }
            sprite = Skeleton == null;
        }

        public override bool IsSprite
        {
            get { return sprite; }
        }

        /// <summary>Models without a skeleton can only be sprites.</summary>
        public void ShowAsSprite(bool asSprite)
        {
            sprite = asSprite || Skeleton == null;
        }

        public static SoldierAvatar Allocate(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex, int spritePage,
            SoldierModel.Configuration config, UnitType.Element element, int index)
        {
            SoldierAvatar sa = new SoldierAvatar(spritePage, config, element, index);
            if (ssh != null)
                ssh.Avatars[spriteIndex] = sa;
            return sa;
        }

        /// <summary>Stops animating the soldier and hands back its sprite page.</summary>
        public static void Release(AvatarBase avatar, UnitType unitType, int elementIndex, int colorIndex)
        {
            SoldierAvatar sa = avatar as SoldierAvatar;
            if (sa != null && sa.Skeleton != null)
                AnimationManager.Unregister(sa.Skeleton);
            SoldierSpriteManager.ReleaseSpritePage(unitType, elementIndex, colorIndex);
        }

        public void SetConfig(SoldierModel.Configuration config)
        {
            Config = config;
        }

        public void PlayAnimation(CoreAnimation anim, Animation.Skeleton.AnimMode mode)
        {
            PlayingAnimation = anim;
            PlayingMode = mode;
            if (Skeleton != null && anim != null)
                Skeleton.StartAnimation(anim, mode);
        }

        /// <summary>World position of the named bone in the current pose; the soldier's position when it has no such bone.</summary>
        public Vector3 GetBonePosition(string boneName)
        {
            int bone = Skeleton != null ? Skeleton.CoreSkeleton.GetBoneIndex(boneName) : -1;
            if (bone == -1)
                return Pos;
            Skeleton.SetAllModelSpaceTransforms();
            return Pos + Quaternion.Euler(0f, Facing, 0f) * Skeleton.ModelSpaceBoneTranslations[bone];
        }

        public Quaternion GetBoneRotation(string boneName)
        {
            int bone = Skeleton != null ? Skeleton.CoreSkeleton.GetBoneIndex(boneName) : -1;
            Quaternion turn = Quaternion.Euler(0f, Facing, 0f);
            if (bone == -1)
                return turn;
            Skeleton.SetAllModelSpaceTransforms();
            return turn * Skeleton.ModelSpaceBoneRotations[bone];
        }

        /// <summary>A held missile sits at the weapon's attach bone.</summary>
        public override void PositionProjectile(ProjectileAvatar pa, int index)
        {
            string bone = Element.Projectile != null ? Element.Projectile.AttachBoneName : null;
            pa.SetPosition(GetBonePosition(bone));
            pa.SetRotation(GetBoneRotation(bone));
        }
    }
}
