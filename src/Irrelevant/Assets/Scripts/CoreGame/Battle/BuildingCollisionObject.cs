/*
 * A building or wall piece that takes part in battle collision, with structural and fire hit
 * points. A constructor places it at its bounds' footprint centre and derives its facing.
 * AddToSoldierGrid registers its rectangle and keeps the grid for later removal. HitByMissile
 * applies damage from enemy projectiles; on the killing hit it plays effects and calls Destroy,
 * either at once or through a coroutine that waits 15 logic frames. Destroy notifies the
 * BattleInstance and clears any passable sub-area from the grid.
 */
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Environment.Effects;
using static Irrelevant.Assets.Scripts.Models.WallProxy;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using System.Collections;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    public class BuildingCollisionObject : CollidableItem
    {
        // Public stuff
        public int InitialHitPoints;
        /// <summary>
        /// A value of int.MaxValue marks a piece that missiles cannot damage.
        /// </summary>
        public int CurrentHitPoints;
        public int InitialFireHitPoints;
        public int FireHitPoints;
        public bool Burnable;
        public string TargetName;
        public readonly bool IsWall;
        public readonly bool IsGate;
        public readonly bool IsTower;
        public readonly float ItemLength;
        public readonly float ItemWidth;
        public readonly float GroundHeightAtPos;

        public int Index;

        // Private stuff
        private Vector3 position;
        public Quaternion rotation;
        private float height;
        private SoldierGridManager soldierGrid;
        private BattleInstance battleInstance;
        private string destructionEffectName;
        private string destructionSoundName;
        private bool hasPartialPassableArea;
        private Vector2 passableAreaPos;
        private float passableAreaFacing;
        private float passableAreaLength;
        private float passableAreaWidth;
        private int willBeDestroyedOnFrame;

        /// <summary>
        /// This builds an indestructible piece. Hit points are int.MaxValue, fire hit points stay
        /// 0, and it is neither burnable nor a wall, gate or tower.
        /// </summary>
        public BuildingCollisionObject(BattleInstance bi, int index, Vector3 pos, Quaternion rot, Bounds b)
        {
            battleInstance = bi;
            Index = index;
            position = pos;
            rotation = rot;
            // The top of the bounds above the local origin. ItemTop adds ground height to get a
            // world height.
            height = b.extents.y + b.center.y;
            ItemLength = b.extents.x * 2.0f;
            ItemWidth = b.extents.z * 2.0f;


            // Adjust for origin
            var offset = new Vector3(b.center.x, 0, b.center.z);
            // The bounds centre is local, so it is rotated before being added. Position then sits
            // at the footprint centre rather than the model origin.
            offset = rot * offset;
            position += offset;

            GroundHeightAtPos = HeightMapManager.GetTrueHeightAtPoint(position.x, position.z);

            // Facing adjustment
            float rotY = rot.eulerAngles.y;
            Facing = -GameUtils.AngleToFacing(rotY);
            Facing = GameUtils.AdjustFacing(Facing, 90);

            InitialHitPoints = CurrentHitPoints = int.MaxValue;
            Burnable = false;
            TargetName = "Unamed Building";
        }

        public BuildingCollisionObject(BattleInstance bi, int index, Vector3 pos, Quaternion rot, Bounds b, ReplacementInfo wp)
        {
            battleInstance = bi;
            Index = index;
            position = pos;
            rotation = rot;
            height = b.extents.y + b.center.y;
            ItemLength = b.extents.x * 2.0f;
            ItemWidth = b.extents.z * 2.0f;
            destructionEffectName = wp.DestructionEffectName;
            destructionSoundName = wp.DestructionSoundName;


            // Adjust for origin
            Vector3 offset = new Vector3(b.center.x, 0, b.center.z);
            offset = rot * offset;
            position += offset;

            // Facing adjustment
            float rotY = rot.eulerAngles.y;
            Facing = -GameUtils.AngleToFacing(rotY);
            Facing = GameUtils.AdjustFacing(Facing, 90);

            GroundHeightAtPos = HeightMapManager.GetTrueHeightAtPoint(position.x, position.z);

            var forward = GameUtils.FacingToVec2(Facing);
            var v = GameUtils.ToPos2(position - bi.Settlement.WorldPos);
            // The facing is flipped when it points toward the settlement's position, so it always
            // points away from the settlement.
            if (Vector2.Dot(v, forward) < 0)
                Facing = GameUtils.ReverseFacing(Facing);

            if (wp != null)
            {
                CurrentHitPoints = InitialHitPoints = wp.HitPoints;
                InitialFireHitPoints = FireHitPoints = wp.FireHitPoints;
            }
            else
                InitialHitPoints = CurrentHitPoints = InitialFireHitPoints = FireHitPoints = int.MaxValue;
            Burnable = wp.IsBurnable;
            IsWall = wp.WallType == WallPieceType.Wall;
            IsGate = wp.WallType == WallPieceType.Gate;
            IsTower = wp.WallType == WallPieceType.Tower;
            TargetName = wp.PrefabName + " : " + index;
        }

        /// <summary>
        /// True only when hit points came from replacement info rather than the int.MaxValue
        /// default.
        /// </summary>
        public bool IsDestroyable
        {
            get
            {
                return InitialHitPoints != int.MaxValue;
            }
        }

        public override Vector3 Pos3
        {
            get { return position; }
        }

        public Vector2 Pos2
        {
            get { return new Vector2(position.x, position.z); }
        }

        public override float ItemHeight
        {
            get { return height; }
        }

        public override float ItemTop
        {
            get { return height + GroundHeightAtPos; }
        }

        public override bool IsElement
        {
            get
            {
                return false;
            }
        }

        public bool IsDestroyed
        {
            get;
            private set;
        }

        internal override bool HitByExplosion(ElementController FiringElement, ProjectileType Ammo, Vector3 exPos)
        {
            if (IsDestroyed) return false;
            return false;
        }

        internal override bool HitByMissile(ElementController FiringElement, ProjectileType Ammo, Vector3 oldPos)
        {
            // Indestructible pieces and pieces already destroyed ignore further hits. IsDestroyed
            // is set on the killing hit, so later missiles return false.
            if (IsDestroyed || CurrentHitPoints == int.MaxValue) return false;

            // Shots with no firing element, or from the settlement owner's side, do nothing. Other
            // shots are reported to the battle instance before any damage is applied.
            if (FiringElement == null || FiringElement.Unit.ControllingPlayer == battleInstance.Settlement.Owner) return false;
            else
                battleInstance.SettlementHitByProjectile(FiringElement, Ammo);

            // Structural damage applies only if the ammo can damage a piece this strong. For
            // example, MaxHPCanDamage 500 against 800 initial hit points deals only fire damage,
            // and only if the piece is burnable.
            if (Ammo.MaxHPCanDamage >= InitialHitPoints)
                CurrentHitPoints -= Ammo.BuildingDamage; // Structural damage
            if (Burnable)
                FireHitPoints -= Ammo.FireDamage; // Fire damage

            // If hp less than or equal to zero, destroy the unit and stop applying further damage
            if (CurrentHitPoints <= 0 || FireHitPoints <= 0)
            {
                IsDestroyed = true;
                if (!string.IsNullOrEmpty(destructionEffectName))
                {
                    var ePos = Pos3;
                    OneShotEffectManager.PlayEffect(destructionEffectName, ePos, Quaternion.identity);
                }
                if (!string.IsNullOrEmpty(destructionSoundName))
                    Sound.SoundSet.Play(destructionSoundName, Pos3);
                // mp delay fix
                if (GameController.MultiplayerType != GameController.GameType.LAN)
                {
                    // Destruction is deferred 15 logic frames. The coroutine is hosted on
                    // UIManager's MonoBehaviour because this class cannot run one itself.
                    willBeDestroyedOnFrame = GameController.PhaseLogicFrame + 15;
                    UIManager.Instance.StartCoroutine(DelayedDestruction());
                }
                else
                    Destroy();
                return true;
            }
            return false;
        }

        /// <summary>
        /// This must run before any destruction, because RemovePassableArea uses the grid stored
        /// here.
        /// </summary>
        internal void AddToSoldierGrid(SoldierGridManager grid)
        {
            soldierGrid = grid;
            grid.AddLargeRectangularItem(new Vector2(position.x, position.z), this, ItemLength, ItemWidth, Facing);
        }

        /// <summary>
        /// Records a sub-rectangle, scaled and oriented like the building. That area is taken out
        /// of the soldier grid when the piece is destroyed, so troops can pass through it.
        /// </summary>
        internal void SetPassableAreaIfDestroyed(Bounds b, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            hasPartialPassableArea = true;
            passableAreaPos = GameUtils.ToPos2(pos);
            passableAreaLength = b.extents.x * 2.0f * scale.x;
            passableAreaWidth = b.extents.z * 2.0f * scale.z;
            float rotY = rot.eulerAngles.y;
            passableAreaFacing = -GameUtils.AngleToFacing(rotY);
            passableAreaFacing = GameUtils.AdjustFacing(passableAreaFacing, 90);
        }

        internal void RemovePassableArea()
        {
            if (hasPartialPassableArea)
                soldierGrid.RemoveLargeRectangularItemPart(passableAreaPos, this, passableAreaLength, passableAreaWidth, passableAreaFacing);
        }

        /// <summary>
        /// Scales the current fire hit points, not the initial ones. Calling this after damage or
        /// more than once compounds the change.
        /// </summary>
        public void SetCaps(CapabilityList ownerCaps)
        {
            if (ownerCaps.Level(CapabilityType.RoofTiles) != 0 && Burnable)
            {
                InitialFireHitPoints = (int)(FireHitPoints *
                    Rules.SettlementRules.RoofTileFlameDamageModifier);
                FireHitPoints = InitialFireHitPoints;
            }
        }

        /// <summary>
        /// Waits frame by frame until the phase logic frame reaches the target set in HitByMissile,
        /// then runs the same Destroy path as the immediate branch.
        /// </summary>
        IEnumerator DelayedDestruction()
        {
            // The coroutine yields every frame until the target logic frame has been reached.
            while (GameController.PhaseLogicFrame < willBeDestroyedOnFrame)
            {
                yield return new WaitForEndOfFrame();
            }
            Destroy();
        }

        void Destroy()
        {
            battleInstance.BuildingOrWallDestroyed(this);
            RemovePassableArea();
        }

        /// <summary>
        /// Returns the larger of the structural and fire damage fractions. For example, 600/800
        /// structural gives 0.25 and 50/100 fire gives 0.5, so the result is 0.5.
        /// </summary>
        public float GetProportionDamaged()
        {
            float structDamage = 0, fireDamage = 0;
            if (InitialFireHitPoints < int.MaxValue)
                structDamage = 1 - ((float)CurrentHitPoints / InitialHitPoints);
            if (Burnable)
                fireDamage = 1 - ((float)FireHitPoints / InitialFireHitPoints);
            return Mathf.Max(fireDamage, structDamage);
        }
    }
}
