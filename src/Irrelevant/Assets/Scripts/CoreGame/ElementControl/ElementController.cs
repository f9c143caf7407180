using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;
using AnimAction = Irrelevant.Assets.Scripts.Animation.AnimSet.AnimAction;
using SpriteAnim = Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim;
using AnimMode = Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode;
using Actor = Irrelevant.Assets.Scripts.CoreTypes.UnitType.Actor;
using Element = Irrelevant.Assets.Scripts.CoreTypes.UnitType.Element;
using ProjectileInfo = Irrelevant.Assets.Scripts.CoreTypes.UnitType.ProjectileInfo;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	public abstract class ElementController : CollidableItem, IActorController
	{
		public const float turnRate = 1f / 180f;
		public const byte MaxFatigue = 200;

		public readonly GameUnit Unit;
		public readonly int Index;

		public Element Element;
		public float Radius;
		public Vector2 Position;
		public float GroundHeight;
		public Vector2 TargetPos;
		public float TargetFacing;

		// The speed at which we're moving. This is not the same as the MovementModel's speed,
		// since that's the speed without turning, so might be faster than we're going if that's not
		// our intended animation.
		public AnimAction MoveSpeed;
		public bool StillMovingLogically;
		public bool StillMovingGraphically;

		public AvatarBase Avatar;

		public byte FormationColumn;					// For positioning within the unit's formation.
		public byte FormationRow;
		public byte Fatigue;
		protected PositionAnimator posController = new PositionAnimator();

		protected byte currentPathSegment;		// The code checks the current segment is valid.
		protected byte finalPathSeg;
		protected float finalSegmentPosParam;	// Position override for the last segment of ap.
		protected ActionPath currentPath;
		protected float heightOffset;
		protected uint randomSeed;   // Private random number generator per element for variations in anims.


		// Have to store this, since the skeletal animation is reset when the soldier is disabled for consistency with other locomotive options and to shutoff effects.
		protected SpriteAnim currentSpriteAnim;
		protected bool  circularProxy;

		protected ElementController attackTarget;           // Null only if we're not attacking (can't look at in-combat flag)
		protected ElementController firstAttacker;          // Null if no-one has attacked us.
		protected ElementController targetsNextAttacker;    // Next element to attack our attack target.
		protected sbyte numAttackers;                       // Number with either attackTarget or firstAttacker as target.

		protected Projectile projectile;

		protected ElementAction _action;


		internal abstract void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex);
		internal abstract void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req);
		public abstract CoreAnimation GetBaseActorAnimation();
		public abstract CoreAnimation GetBlockAnim(AnimAction ac);

		internal abstract void CreateCollisionProxy(SoldierGridManager soldierGrid);
		internal abstract void RemoveCollisionProxy(SoldierGridManager soldierGrid);
		internal abstract void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking);
		internal abstract bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing);				// Tests whole element
		internal abstract void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos);

		protected abstract SoldierModel.Configuration GetBaseActorConfig();

		protected abstract void SetElementConfig(SoldierModel.Configuration newConfig);
		protected abstract void SetDefaultElementConfig();
		protected abstract void SetIdleAnimation(bool startingIdle);

		protected abstract void SetAnimation(AnimAction action, AnimMode mode);
		protected abstract CoreAnimation SetAttackAnimation(ElementController target, out bool highAttack);
		protected abstract void SetDieAnimation(Vector2 killedFrom);
		protected abstract void SetActionTestAnimation(AnimAction ac, uint variation);

		protected abstract bool KnockBackAllowed();
		protected abstract bool StepBackAllowed();
		protected abstract void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction, CoreAnimation hitAnim);
		protected abstract bool HitEnemyWhileMoving(ElementController hitElement);
		protected abstract CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf);


		protected ElementController(GameUnit gu, Element et, int index)
		{
			Unit = gu;
			Element = et;
			Radius = 0.4f;
			Index = index;
			// Each element starts its random sequence from its own index, so two elements with the
			// same index and history make the same rolls.
			randomSeed = (uint)index;
			SetActionAndConfig(ElementAction.Idle);
		}

		// IActorController


		void IActorController.SetMovingLogically(bool value)
		{
			this.StillMovingLogically = value;
		}

		Vector3 IActorController.GetShootingTargetPoint(ProjectileType pt)
		{
			float lvel = (pt == null) ? 0f : pt.LaunchVelocity;
			return Unit.GetShootingTargetPoint(this, lvel);
		}

		float IActorController.ActorFacing
		{
			get
			{
				return Facing;
			}
		}

		Vector3 IActorController.ActorPos3
		{
			get
			{
				return Pos3;
			}
		}

		Vector2 IActorController.ActorPos2
		{
			get
			{
				return Position;
			}
		}

		float IActorController.GetRandomFloat()
		{
			return FastRandom.NextFloat(ref randomSeed);
		}

		float IActorController.LogicalMoveProgress
		{
			get
			{
				return posController.LogicalMoveProgress;
			}
		}

		void IActorController.BeginWait(float time)
		{
			posController.BeginWait(time, Position, Facing);
		}

		void IActorController.ClearProgressTimer()
		{
			posController.Clear();
		}

		bool IActorController.IsUnitReadyToFire()
		{
			return Unit.AllReadyToFire;
		}

		void IActorController.BeginFiringAnimation(Vector3 target, AnimMode playMode)
		{
			SetActionAndConfig(ElementAction.Firing);
			SetAnimation(AnimAction.Fire, playMode);
		}

		void IActorController.BeginReloadAnimation(Vector3 targetPos, AnimMode playMode)
		{
			SetActionAndConfig(ElementAction.Reloading);
			SetAnimation(AnimAction.Reload, AnimMode.Once);
		}

		void IActorController.BeginLoopedReloadAnimation(Vector3 targetPos, AnimMode playMode, bool playEndAnim)
		{
			SetActionAndConfig(ElementAction.Reloading);
			if (playEndAnim)
			{
				SetAnimation(AnimAction.ReloadEnd, playMode);
			}
			else
			{
				SetAnimation(AnimAction.ReloadLoop, playMode);
			}
		}

		Element IActorController.ActorElement
		{
			get
			{
				return Element;
			}
		}

		Projectile IActorController.Projectile
		{
			get
			{
				return projectile;
			}
			set
			{
				projectile = value;
			}
		}

		ElementController IActorController.ElController
		{
			get
			{
				return this;
			}
		}

		Player IActorController.Player
		{
			get
			{
				return Unit.CreatingPlayer;
			}
		}

		Vector3 IActorController.FiringPoint
		{
			get
			{
				return Element.Actors[0].GetProjectileReleasePosition(Element);
			}
		}

		ProjectileType IActorController.SelectAmmo()
		{
			return Unit.SelectAmmo(this);
		}

		void IActorController.SetActionAndConfig(ElementAction newAc)
		{
			SetActionAndConfig(newAc);
		}

		// Returns true if the element has to turn to bring the target into its firing arc
		bool IActorController.TurnToFaceProjectileTarget()
		{
			ProjectileInfo pInfo = Element.Projectile;
			ProjectileType pType = ProjectileManager.ChooseAmmo(this.Unit.CreatingPlayer, pInfo, this.Unit.TargetUnit);

			var targetPos3 = Unit.GetShootingTargetPoint(this, pType.LaunchVelocity);
			var targetPos2 = GameUtils.ToPos2(targetPos3);
			Vector2 diff = targetPos2 - this.Position;
			float targetFacing = GameUtils.Vec2ToFacing(diff);

			if (GameUtils.UnsignedTurnAmount(this.Facing, targetFacing) <= pType.HalfFiringArcDegrees)
			{
				return false;
			}

			// Prefers the unit's facing when the target is also within the arc from it, keeping
			// elements aligned with the unit.
			float chosenFacing = targetFacing;
			if (GameUtils.UnsignedTurnAmount(this.Unit.Facing, targetFacing) <= pType.HalfFiringArcDegrees)
			{
				chosenFacing = this.Unit.Facing;
			}

			// No new turn is started if the animator is already turning to that facing.
			if (GameUtils.UnsignedTurnAmount(this.posController.TargetFacing, chosenFacing) != 0)
			{
				TurnToTargetFacing(chosenFacing);
			}

			return true;
		}

		#region API functions for other classes in this file


		/// <summary>
		/// Returns null for an unknown element type after logging it.
		/// </summary>
		public static ElementController Create(GameUnit gu, Element et, int index)
		{
			switch (et.Type)
			{
				case UnitType.ElementType.Infantry:
					if (gu.UnitType.Category == UnitType.UnitCategory.Naval)
					{
						return new CrewElementController(gu, et, index);
					}
					else
					{
						return new SoldierController(gu, et, index);
					}
				case UnitType.ElementType.Cavalry:
					return new CavalryController(gu, et, index);
				case UnitType.ElementType.Vehicle:
					return new VehicleController(gu, et, index);
				case UnitType.ElementType.ArtilleryEngine:
					return new SoldierController(gu, et, index);
				case UnitType.ElementType.Ship:
					return new ShipElementController(gu, et, index);
				default:
					MyDebug.Error("Soldiers", "Unknown element type " + et.Type);
					break;
			}
			return null;
		}

		public override float ItemHeight
		{
			get
			{
				return Element.Height;
			}
		}

		public override float ItemTop
		{
			get
			{
				return Element.Height + GroundHeight;
			}
		}


		public override Vector3 Pos3
		{
			get
			{
				return new Vector3(Position.x, GroundHeight, Position.y);
			}
		}

		public Vector2 Velocity
		{
			get
			{
				return posController.Velocity;
			}
		}

		public ElementAction Action
		{
			get
			{
				return _action;
			}
		}

		public bool Inactive
		{
			get
			{
				return (Action == ElementAction.Dead) || (Action == ElementAction.Dying);
			}
		}

		public bool Dead
		{
			get
			{
				return (Action == ElementAction.Dead) || (Action == ElementAction.Dying);
			}
		}

		public bool Alive
		{
			get
			{
				return (Action != ElementAction.Dead) && (Action != ElementAction.Dying);
			}
		}

		internal virtual void SetPosition(Vector3 pos)
		{
			Position = new Vector2(pos.x, pos.z);
			GroundHeight = pos.y;
			if (Avatar != null)
			{
				Avatar.SetPosition(pos);
			}
		}

		internal virtual void SetFacing(float dir)
		{
			Facing = dir;
			if (Avatar != null)
			{
				Avatar.SetFacing(dir);
			}
		}

		internal virtual void ReleaseAvatar()
		{
			ReleaseMovementEffects();
			Avatar = null;
		}

		public virtual bool GraphicsUpdate(float deltaTime)
		{
			if (Avatar != null)
			{
				StillMovingGraphically = !posController.UpdateGraphical(deltaTime);

				Vector2 gp  = posController.GraphicsPos;
				Vector3 gp3 = this.Avatar.Pos;

				if (gp.x != gp3.x || gp.y != gp3.z || this.GroundHeight + heightOffset != gp3.y)
				{
					float z = HeightMapManager.GetApparentWadingHeightAtPoint(gp.x, gp.y);
					Avatar.SetPosition(new Vector3(gp.x, z + heightOffset, gp.y));
				}

				float newFacing = posController.GraphicalFacing;
				Avatar.SetFacing(newFacing);
			}
			return StillMovingGraphically || StillMovingLogically;
		}

		public virtual bool LogicUpdate(float deltaTime, SoldierGridManager soldierGrid)
		{
			
			// A target is only valid in Fight; any other action drops it here so the attacker
			// lists stay consistent.
			if (attackTarget != null && Action != ElementAction.Fight)
			{
				// Why would this happen?
				StopAttackingTarget();
			}

			switch (Action)
			{
				case ElementAction.Moving:
				case ElementAction.Flee:
					UpdateMoving();
					break;

				case ElementAction.Idle:
					UpdateIdle();
					break;
				case ElementAction.ActionTest:
					UpdateActionTest();
					break;
				case ElementAction.ActionPath:
					UpdateActionPath();
					break;
				case ElementAction.Fight:
					UpdateFight(soldierGrid);
					break;
				case ElementAction.BlockedFromCombat:
					UpdateBlockedFromCombat();
					break;
				case ElementAction.Dying:
					UpdateDying();
					break;
				case ElementAction.Dead:
					return false;
				case ElementAction.FallingBack:
					UpdateFallingBack(soldierGrid);
					break;
				case ElementAction.Firing:
					UpdateFiring(soldierGrid);
					break;
				case ElementAction.Reloading:
					UpdateReloading(soldierGrid);
					break;
				case ElementAction.Wait:
					break;
			}

			posController.UpdateLogical(deltaTime);
			Vector2 nPos = posController.LogicalPos;
			float nf = posController.LogicalFacing;
			
			// A move that hits something returns before Position is updated, so the element stays
			// at its last clear position for this frame.
			if (nPos != Position)
			{
				bool checkForCollision = (Action == ElementAction.ActionPath || Action == ElementAction.Moving);
				if (soldierGrid != null && checkForCollision)
				{
					bool collision = TestCollision(soldierGrid, nPos, nf);
					// The action could change on collision (e.g. from Moving to BlockedFromCombat)
					if (collision)
					{
						return false;		// Hoped to get to nPos, but hit something.
					}
				}

				Vector2 oldPos = Position;
				Position = nPos;

				// The height under the element is refreshed only on even logic frames while
				// moving, halving height-map lookups; idle elements refresh every frame.
				bool waterTest = ((GameController.PhaseLogicFrame & 1) == 0) || Action == ElementAction.Idle;
				if (waterTest)
				{
					if (Element.Type != UnitType.ElementType.Ship)
					{
						float nfy = HeightMapManager.GetTrueWadingHeightAtPoint(nPos.x, nPos.y);
						GroundHeight = nfy;
					}
					else
					{
						GroundHeight = HeightMapManager.SeaLevel;
					}
				}
				SetFacingWithCheck(nf);

				if (soldierGrid != null && Action != ElementAction.Dying)
				{
					UpdateSoldierGrid(soldierGrid, oldPos);
				}
			}
			else if (nf != Facing) // the position didn't change, but the facing might have
			{
				SetFacingWithCheck(nf);

				// With a circular proxy a turn on the spot does not change the grid footprint, so
				// the grid update is skipped.
				if (!circularProxy && soldierGrid != null && Action != ElementAction.Dying)
				{ // this.Pos is the same
					UpdateSoldierGrid(soldierGrid, Position);
				}	
			}

			return StillMovingLogically;	// When false I can go back to 'client prediction'.
		}


		public virtual void UpdateSound()
		{
		}

		public void SetSpriteAnimation(SpriteAnim sa)
		{
			currentSpriteAnim = sa;

			if (Avatar != null)
			{
				Avatar.SetSpriteAnimation(sa);
			}
		}

		public void SetSpriteAnimation(AnimAction ac)
		{
			SpriteAnim sa = AnimSet.GetDefaultSpriteAnimForAction(ac);
			currentSpriteAnim = sa;
			if (Avatar != null)
			{
				Avatar.SetSpriteAnimation(sa);
			}
		}

		public void BeginMoveToAction(Vector2 targetPos, float targetFacing, AnimAction action)
		{
			SetActionAndConfig(ElementAction.Moving);
			SetMoveTo(targetPos, targetFacing, action);
		}

		public void BeginMoveToAction(Vector3 targetPos, float targetFacing, AnimAction action)
		{
			Vector2 targetPos2 = new Vector2(targetPos.x, targetPos.z);
			BeginMoveToAction(targetPos2, targetFacing, action);
		}

		public void BeginActionPath(ActionPath p, int finalSeg, float finalPosParam, bool skipFirstSegment = false)
		{
			currentPath = p;
			// 0xff means no segment started yet; UpdateActionPath sees it and begins segment 0,
			// while skipping the first segment sets 0 so the next step begins segment 1.
			currentPathSegment = 0xff;
			finalPathSeg = (byte)finalSeg;
			finalSegmentPosParam = finalPosParam;
			SetActionAndConfig(ElementAction.ActionPath);
			posController.Clear();
			if (skipFirstSegment)
			{
				currentPathSegment = 0;
			}
			UpdateActionPath();
		}

		public void BeginFlee(Vector2 targetPos, float targetFacing)
		{
			StopAttackingTarget();
			SetActionAndConfig(ElementAction.Flee);
			SetMoveTo(targetPos, targetFacing, AnimAction.Run);
		}

		public void ClearAction(bool clearCrewAction = false)
		{
			if ((Action != ElementAction.Dead) && (Action != ElementAction.Dying))
			{
				StillMovingLogically = StillMovingGraphically = false;
				if (clearCrewAction)
				{
					SetCrewToIdle();
				}
				// Clearing the action makes it change back to idle.
				_action = ElementAction.Num;
				BeginIdle();
			}
		}

		public virtual void SetCrewToIdle()
		{
		}

		internal virtual void BeginIdle()
		{
			// Read before the action changes, so the idle animation can tell a fresh start from a
			// repeat.
			bool startingIdle = (Action != ElementAction.Idle);
			SetActionAndConfig(ElementAction.Idle);
			EnableMovementEffects(false);
			SetIdleAnimation(startingIdle);
		}

		//Walking/Running Anim Setting
		internal virtual void BeginLocomotion(AnimAction speed)
		{
			if (speed == AnimAction.Walk)
			{
				SetSpriteAnimation(SpriteAnim.Walk);
			}
			else
			{
				SetSpriteAnimation(SpriteAnim.Run);
			}
		}

		internal void StartInPlaceAction(AnimAction action, AnimMode mode, ElementAction newAction, bool countMovingLogically = false)
		{
			SetActionAndConfig(newAction);
			SetAnimation(action, mode);
			StillMovingLogically = countMovingLogically;
			ReleaseMovementEffects();
		}

		internal void BeginGuardOrIdle()
		{
			if (Unit.GuardOnIdle())
			{
				SetActionAndConfig(ElementAction.BlockedFromCombat);
				SetAnimation(AnimAction.Guard, AnimMode.Once);
				StillMovingLogically = false;
				EnableMovementEffects(false);
			}
			else
			{
				posController.Clear();
				BeginIdle();
			}
		}

		internal void BeginFallBack(bool knockBack)
		{
			SetActionAndConfig(ElementAction.FallingBack);
			if (knockBack)
			{
				SetAnimation(AnimAction.KnockBack, AnimMode.Once);
			}
			else
			{
				SetAnimation(AnimAction.StepBack, AnimMode.Once);
			}
			StillMovingLogically = true;
		}

		internal void TurnToTargetFacing(float tFacing)
		{
			// turnRate is seconds per degree: a full 360 degree turn takes two seconds.
			float rotangle = GameUtils.UnsignedTurnAmount(this.Facing, tFacing);
			float time = rotangle * turnRate;

			//animate the actor, setting spriteanim for shuffle,as we rotate on the spot 
			SetAnimation(AnimAction.Shuffle, AnimMode.Loop);
			MoveSpeed = AnimAction.Shuffle;

			posController.BeginTurn(Facing, tFacing, time);
			StillMovingLogically = true;
			StillMovingGraphically = (Avatar != null);
		}

		internal void BeginShieldedMove(Vector2 targetPos, float targetFacing)
		{
			AnimAction sd = AnimAction.WalkShielded;
			SetElementConfig(SoldierModel.Configuration.Melee);

			if (!(this is SoldierController))
			{
				sd = AnimAction.Walk;
			}
			else if (!(Element.Actors[0].GetAnimSet(SoldierModel.Configuration.Melee).CanDo(AnimAction.WalkShielded)))
			{
				sd = AnimAction.Walk;
			}

			BeginMoveToAction(targetPos, targetFacing, sd);
		}

		internal void InitFightAction()
		{
			SetActionAndConfig(ElementAction.Fight);
			currentPath = null;
		}

		internal void DieImmediatelyNoNotification(Vector3 causeOfDeathPosition)
		{
			if (Action == ElementAction.Dying || Action == ElementAction.Dead)
			{
				return;     // Being killed twice (by stray projectiles/explosions?)
			}

			EnableMovementEffects(false);
			SetActionAndConfig(ElementAction.Dead);

			SetAnimation(AnimAction.DieBack, AnimMode.FinalFrame);
		}

		internal void BeginDyingImmediately(Vector3 causeOfDeathPosition, bool checkMorale = true)
		{
			if (Action == ElementAction.Dying || Action == ElementAction.Dead)
			{
				return;     // Being killed twice (by stray projectiles/explosions?)
			}

			StopAttackingTarget();
			EnableMovementEffects(false);
			currentPathSegment = 0;

			SetActionAndConfig(ElementAction.Dying);
			SetDieAnimation(GameUtils.ToPos2(causeOfDeathPosition));  // kills the actor client side

			StillMovingLogically = true;
			StillMovingGraphically = (Avatar != null);
			Unit.NotifyElementDied(this, null, checkMorale);
		}

		// Returns true if killed
		internal override bool HitByMissile(ElementController firingElement, ProjectileType ammo, Vector3 hitPosition)
		{
			bool killed = false;

			AddFatigue(CombatRules.HitByMissileFatigue);

			// Before pushing back a seed in the call to kill, which will do determining
			// if we've been killed.
			float chance = CombatRules.CalcBasicMissileKillChance(firingElement, ammo, this);
			// The kill roll consumes randomSeed, so the number and order of draws here must stay
			// the same everywhere the seed is kept in step.
			float check = FastRandom.NextFloat(ref randomSeed);
			if (check < chance)
			{
				BeginDyingImmediately(hitPosition, true);

				if (firingElement != null)
				{
					firingElement.Unit.NotifyMadeKill(this, false);
				}
				killed = true;

				if (Avatar != null)
				{
					ElementHelper.PlayDeathSound(this, 0.2f);

					// Play projectile hit sound
					if (Element.Type == UnitType.ElementType.Infantry || Element.Type == UnitType.ElementType.Cavalry)
					{
						SoundSet.Play("HitFlesh", Pos3);
					}
				}
			}
			else
			{

				// If firing at a soldier in melee config they may block the missile
				bool missileBlocked = false;
				// Only soldiers standing idle or blocked can block a missile that did not kill
				// them; others take it on armour.
				if (Action == ElementAction.Idle || Action == ElementAction.BlockedFromCombat)
				{
					if (this is SoldierController && Element.Type != UnitType.ElementType.ArtilleryEngine)
					{
						SetAnimation(AnimAction.BlockHigh, AnimMode.Once);
						missileBlocked = true;
					}
				}
				if (missileBlocked)
				{
					// Play shield hit sound
					PlayRandomHitSound(Element.ShieldClass.Metallic, 0f);
				}
				else
				{
					// Play armor hit sound
					PlayRandomHitSound(Element.ArmorClass.Metallic, 0f);
				}
			}
			return killed;
		}

		// Returns true if killed
		internal override bool HitByExplosion(ElementController firingElement, ProjectileType ammo, Vector3 missilePos)
		{
			bool killed = false;

			AddFatigue(CombatRules.HitByMissileFatigue);

			// Before pushing back a seed in the call to kill, which will do determining
			// if we've been killed.
			float chance = CombatRules.CalcBasicExplosionKillChance(ammo, this.Element);
			float check = FastRandom.NextFloat(ref randomSeed);

			if (check < chance)
			{
				BeginDyingImmediately(missilePos, true);
				killed = true;

				ElementHelper.PlayDeathSound(this, 0.2f);

				if (firingElement != null)
				{
					firingElement.Unit.NotifyMadeKill(this, false);
				}
			}
			return killed;
		}

		internal virtual void BeginShooting(ActionPath ap)
		{
			StillMovingLogically = true;
			StillMovingGraphically = (Avatar != null);

			currentPath = ap;
			currentPathSegment = 0;

			SetActionAndConfig(ElementAction.Reloading);
		}

		internal void SetMeleeConfig(ElementAction ac)
		{
			SetElementConfig(SoldierModel.Configuration.Melee);
			SetActionAndConfig(ac);
		}

		public virtual void UpdateSecondaryAction(SoldierGridManager soldierGrid) { }
		public virtual void CancelSecondaryAction() { }
		public virtual void StartSecondaryAction(SoldierGridManager soldierGrid) { }

		internal virtual void PostBattle(bool setIdle)
		{
			attackTarget = null;
			firstAttacker = null;
			targetsNextAttacker = null;
			numAttackers = 0;

			if (setIdle)
			{
				posController.Clear();
				StillMovingGraphically = StillMovingLogically = false;
				BeginIdle();
				heightOffset = 0f;
			}
		}

		//for artillery dislpaying "at the ready"
		internal bool IsWaitingForUnitToFire()
		{
			if (currentPath == null)
			{
				return true;
			}

			if (currentPathSegment >= currentPath.NumSegments)
			{
				return true;
			}

			return (currentPath.GetSegment(currentPathSegment).Type == ActionPath.SegmentType.FS_WaitForUnit);
		}

		// Direct access to underlying value so networked implementation can syncronise exactly.
		internal uint GetElementRandomSeed()
		{
			return randomSeed;
		}

		#endregion

		#region Random number functions

		// Should only have used up random numbers for action prediction in GameUnit.Update.
		public float GetRandomFloatForAnimation(int use)
		{
			return FastRandom.NextFloat(ref randomSeed);
		}

		// Should only have used up random numbers for action prediction in GameUnit.Update.
		public uint GetRandomIntForAnimation(int use)
		{
			return FastRandom.Next(ref randomSeed);
		}

		public int GetRandomIntForAnimation(int exclusiveMax, int use)
		{
			return FastRandom.Range(exclusiveMax, ref randomSeed);
		}


		public void AddFatigue(int amount)
		{
			// Added in int so a sum above 255 cannot wrap the byte before the cap of MaxFatigue.
			int newFatigue = Fatigue + amount;
			if (newFatigue > MaxFatigue)
			{
				newFatigue = MaxFatigue;
			}
			Fatigue = (byte)newFatigue;
		}

		public void SetRandomSeed(uint r)
		{
			randomSeed = r;
		}
		#endregion

		#region Static helper functions

		// If the given action/config is unavailable it returns the idle animation.
		public static CoreAnimation GetActionAnimOrIdle(Actor actor, AnimAction action, SoldierModel.Configuration config)
		{
			AnimSet actorSet = actor.GetAnimSet(config);
			CoreAnimation ca = actorSet.Animations[(int)action];
			if (ca == null)
			{
				ca = actorSet.IdlePose;
			}
			return ca;
		}

		// If the given action/config is unavailable it returns the idle animation.
		public static CoreAnimation GetActionAnimOrIdle(Actor actor, AnimAction action, uint variation, SoldierModel.Configuration config)
		{
			CoreAnimation ca;
			AnimSet actorSet = actor.GetAnimSet(config);
			if (actorSet.AnimationChoices[(int)action] != null)
			{
				// The variation picks among the choices by modulo, e.g. 7 with 3 choices gives
				// index 1.
				long index = variation % actorSet.AnimationChoices[(int)action].Count;
				ca = actorSet.AnimationChoices[(int)action][(int)index];
			}
			else
			{
				ca = actorSet.Animations[(int)action];
				if (ca == null)
				{
					ca = actorSet.IdlePose;
				}
			}

			return ca;
		}

		// If it is a fast walk or run and we don't have the animation, it falls back on the previous option
		// until we reach and return the idle pose.
		public static CoreAnimation GetBestMovementAnim(Actor actor, AnimAction speed,
			SoldierModel.Configuration config)
		{
			AnimSet actorSet = actor.GetAnimSet(config);
			CoreAnimation ca = actorSet.Animations[(int)speed];
			if (ca == null)
			{
				// Run falls back to Charge then Jog, and other missing speeds go straight to the
				// idle pose.
				if (speed == AnimAction.Run)
				{
					ca = actorSet.Animations[(int)AnimAction.Charge];
					if (ca == null)
					{
						ca = actorSet.Animations[(int)AnimAction.Jog];
					}
				}
				else if (speed == AnimAction.Jog)
				{
					ca = actorSet.Animations[(int)AnimAction.Jog];
				}
				if (ca == null)
				{
					ca = actorSet.IdlePose;
				}
			}
			return ca;
		}

		#endregion

		#region Protected instance functions (for implementing, not for games)

		internal void ActionTest(AnimAction ac, uint variation)
		{
			ReleaseMovementEffects();
			SetActionAndConfig(ElementAction.ActionTest);
			SetActionTestAnimation(ac, variation);
		}

		protected virtual void SetActionAndConfig(ElementAction newAc)
		{
			// Setting the same action again does nothing, so config and projectile are left as
			// they are.
			if (_action == newAc)
			{
				return;
			}

			_action = newAc;

			// Clear projectile if we're no longer preparing to fire.
			if (this.projectile != null && newAc != ElementAction.Firing && newAc != ElementAction.Reloading)
			{
				ProjectileManager.Free(this.projectile);
				this.projectile = null;
			}

			// Set the special weapon in case we're picking up ammo
			SoldierModel.Configuration newConfig = ElementHelper.SpecialConfigForAction(this._action);
			if (newConfig != SoldierModel.Configuration.Num)
			{
				SetElementConfig(newConfig);
			}
			else if (ElementHelper.UseDefaultActionForConfig(this._action))
			{
				// A guard soldier will use the melee config when idling
				if (_action == ElementAction.Idle && Unit.GuardOnIdle())
				{
					SetElementConfig(SoldierModel.Configuration.Melee);
				}
				else
				{
					SetDefaultElementConfig();
				}
			}
		}


		protected virtual void SetMoveTo(Vector2 targetPos, float targetFacing, AnimAction action)
		{
			// The requested pace can be raised to a faster one for this element before the timing
			// is worked out.
			action = ElementHelper.GetFasterSpeedUpTo(Element, action, GetBaseActorConfig());

			TargetPos = targetPos;
			TargetFacing = targetFacing;
			
			float ox = targetPos.x - Position.x;
			float oz = targetPos.y - Position.y;

			float tfacing = GameUtils.Vec2ToFacing(new Vector2(ox, oz));
			float distance = (new Vector2(ox, oz)).magnitude;
			// GetSpeed never returns 0, so the move time is always finite.
			float moveTime = distance / GetSpeed(action);
			float moveAngle = GameUtils.UnsignedTurnAmount(Facing, tfacing);
			float turnTime = moveAngle * turnRate;

			posController.BeginMove(Position, targetPos, moveTime);
			posController.BeginTurn(Facing, tfacing, turnTime);

			StillMovingLogically = true;
			if (Avatar != null)
			{
				StillMovingGraphically = true;
			}

			BeginLocomotion(action);

			// Recorded after locomotion starts and may be faster than asked for.
			this.MoveSpeed = action;
			EnableMovementEffects(true);
		}

		// Moves correctly over a given extended period, to minimise the sudden changes of animation.
		// Takes considerably (22%) longer if we're actually wheeling because the extra distance is taken into account for speed.
		protected virtual void SetWheelTo(Vector2 targetPos, Vector2 pivot, float targetFacing, AnimAction action)
		{
			this.TargetPos = targetPos;
			this.TargetFacing = targetFacing;

			Vector2 targetV = this.TargetPos - pivot;
			Vector2 posV = this.Position - pivot;

			// If the element or the target sits within 0.1 units of the pivot there is no radius
			// to wheel round, so it just turns.
			if (posV.sqrMagnitude < 0.01f || targetV.sqrMagnitude < 0.01f)
			{
				this.TurnToTargetFacing(targetFacing);		// Nowhere to wheel
				return;
			}

			// Find theta, by finding the cos.
			float cosTheta = Vector2.Dot(posV, targetV);
			cosTheta /= targetV.magnitude;
			cosTheta /= posV.magnitude;
			// Rounding can push the normalised dot product just past plus or minus 1, where Acos
			// gives NaN, so it is clamped.
			if (cosTheta > 1f)
			{
				cosTheta = 1f;
			}
			if (cosTheta < -1f)
			{
				cosTheta = -1f;
			}
			float theta = Mathf.Acos(cosTheta);
			// Arcs under 2 degrees are treated as a straight move keeping the current facing.
			if (theta * Mathf.Rad2Deg < 2f)
			{
				SetMoveTo(targetPos, Facing, action); // there's no moving to do really.
				return;
			}

			if (!GameUtils.IsClockwise(posV, targetV))
			{
				theta = -theta;
			}

			// Linear distance is r x c, find that then scale by action time.
			float radius = posV.magnitude;
			// The arc length is radius times angle in radians, e.g. radius 4 and 90 degrees gives
			// about 6.28 units against 5.66 in a straight line.
			float distanceRad = radius * Mathf.Abs(theta);
			float moveTime = distanceRad / GetSpeed(action);

			// We may actually need to change facing if we're wheeling about 90 degrees
			Vector2 posOnCircle = this.Position;

			posController.BeginWheel(posOnCircle, Facing, theta * Mathf.Rad2Deg, pivot, moveTime);

			StillMovingLogically = true;
			if (Avatar != null)
			{
				StillMovingGraphically = true;
			}

			BeginLocomotion(action);
		}

		protected void MoveToCombat(Vector2 targetPos, float moveFacing)
		{
			// Compared against 25, the squared form of 5 world units, so a charge starts only for
			// a target more than 5 units away.
			float distance = (this.Position - targetPos).sqrMagnitude;
			if (distance > 25f)
			{
				BeginMoveToAction(targetPos, moveFacing, AnimAction.Charge);
			}
			else if (!(this is SoldierController))
			{
				BeginMoveToAction(targetPos, moveFacing, AnimAction.Jog);
			}
			else
			{
				BeginShieldedMove(targetPos, moveFacing);
			}
		}


		protected CoreAnimation ChooseRandomAnim(Actor actor, AnimAction animAction, SoldierModel.Configuration config, int use)
		{
			CoreAnimation ca = null;
			AnimSet actorSet = actor.GetAnimSet(config);
			List<CoreAnimation> choice = actorSet.AnimationChoices[(int)animAction];
			if (choice != null)
			{
				ca = choice[this.GetRandomIntForAnimation(choice.Count, use)];
			}
			else
			{
				ca = actorSet.Animations[(int)animAction];
			}
			return ca;
		}

		#endregion

		#region Protected combat helper functions

		protected virtual void SetNewAttackTarget(ElementController newTarget, bool startImmediately)
		{
			if (newTarget == this.attackTarget)
			{
				Debug.LogError("Attacking existing target");
			}

			if (attackTarget != null)
			{
				StopAttackingTarget();
			}
			attackTarget = newTarget;

			// Registers with the target before entering Fight, because AttackerAdded can make the
			// target pick this element back as its own attackTarget.
			newTarget.AttackerAdded(this);
			Unit.NotifyAttacking(newTarget, true);

			// I need a call-back from an animation, if it's to start immediately.
			if (startImmediately)
			{
				InitFightAction();
				AttemptAttack();
				StillMovingLogically = false;
				EnableMovementEffects(false);
			}
			else
			{
				InitFightAction();
				SetAnimation(AnimAction.Guard, AnimMode.Once);
				StillMovingLogically = false;
				currentPath = null;
				EnableMovementEffects(false);
				posController.BeginWait(1f, Position, Facing);
			}
		}

		protected void AttackerStopsAttacking(ElementController attacker)
		{
			bool elementFound = false;

			if (firstAttacker == attacker)
			{
				elementFound = true;
				firstAttacker = attacker.targetsNextAttacker;
				attacker.targetsNextAttacker = null;
			}
			else
			{
				// Walks the target's attacker chain looking one node ahead, so the predecessor's
				// link can be spliced past the leaving attacker; numAttackers only changes when
				// the attacker was actually found.
				for (ElementController element = firstAttacker; element != null; element = element.targetsNextAttacker)
				{
					ElementController next = element.targetsNextAttacker;
					if (next == attacker)
					{
						element.targetsNextAttacker = next.targetsNextAttacker;
						next.targetsNextAttacker = null;
						elementFound = true;
						break;
					}
				}
			}

			if (elementFound)
			{
				numAttackers--;
				Unit.NotifyAttackedBy(attacker, false);
			}
		}

		protected void AttackerAdded(ElementController attacker)
		{
			// Refuses to add an attacker already in the chain, since a second append would make
			// the list circular and every walk of it would never end.
			for (ElementController element = firstAttacker; element != null; element = element.targetsNextAttacker)
			{
				if (element == attacker)
				{
					Debug.LogError("Loop in attacker list");
					return;
				}
			}

			if (firstAttacker == null)
			{
				firstAttacker = attacker;
			}
			else
			{
				// New attackers are appended at the tail, so firstAttacker stays the earliest one
				// still attacking.
				ElementController lastAttacker = firstAttacker;
				while (true)
				{
					if (lastAttacker.targetsNextAttacker == null)
					{
						lastAttacker.targetsNextAttacker = attacker;
						break;
					}
					lastAttacker = lastAttacker.targetsNextAttacker;
				}
			}
			numAttackers++;
			Unit.NotifyAttackedBy(attacker, true);

			// Start fighting if not attacking or blocked
			if (Action == ElementAction.BlockedFromCombat
			    || Action == ElementAction.Fight
			    || Action == ElementAction.Idle
			    || Action == ElementAction.Reloading
			    || Action == ElementAction.Firing)
			{
				// Only picks a fight back when it has no target of its own, so one attacker
				// joining never steals an element from its current opponent.
				if (attackTarget == null)
				{
					SetNewAttackTarget(attacker, false);
				}
			}
		}

		#endregion

		#region Private Methods and helpers

		private void StopAttackingTarget()
		{
			// The attacker list is singly linked through each attacker's targetsNextAttacker, so
			// an element can sit in only one target's list at a time; unlinking here must happen
			// before attackTarget is cleared or the old target keeps a stale link.
			if (attackTarget != null)
			{
				attackTarget.AttackerStopsAttacking(this);
				Unit.NotifyAttacking(attackTarget, false);
				attackTarget = null;
			}
		}

		protected static AttackDirs GetAllowedAttackDirs(ElementController target, Vector2 attackerPos, float attackerFacing)
		{
			float min, max;
			// The extra 0.1 widens the target slightly when measuring which attack arcs cover it.
			float radius = target.Radius + 0.1f;  // Need to allow a little to exclude adjacent soldiers from HitEachOther
			BattleUtils.GetTargetAngleCoverage(target.Position, radius, attackerPos, attackerFacing, out min, out max);

			AttackDirs ad = AttackDirs.None;
			// Each arc is about 20 degrees wide: centre within 10 degrees either side, right from
			// 40 to 50, left from -40 to -50, and a target may fall into several.
			if (min < 10f && max > -10f)
			{
				ad |= AttackDirs.Center;
			}
			if (min < 50f && max > 40f)
			{
				ad |= AttackDirs.Right;
			}
			if (min < -40f && max > -50f)
			{
				ad |= AttackDirs.Left;
			}
			return ad;
		}

		protected void NotifyStrike(ElementController striker, StrikeResult result, bool highAttack, DirBits direction, CoreAnimation hitAnim)
		{
			if (Action == ElementAction.Dead || Action == ElementAction.Dying)
			{
				return; // trying to kill a dead man us a bit wasteful
			}

			AddFatigue(CombatRules.DefendMeleeFatigue);

			if (result == StrikeResult.Kill)
			{
				// Notify striker that he killed us
				striker.Unit.NotifyMadeKill(this, true);

				// We're going to start dying when the incoming attack hits us (or at least plays the fake anim which lets the
				// killing attack whiff over us).
				AnimAction actionToUse = AnimAction.DieBack;
				// The death side is the mirror of the direction the blow comes from.
				if (direction == DirBits.Left)
				{
					actionToUse = AnimAction.DieRight;  // We die on the right
				}
				else if (direction == DirBits.Right)
				{
					actionToUse = AnimAction.DieLeft;   // We die on the left
				}
				else if (direction == DirBits.Rear)
				{
					actionToUse = AnimAction.DieForward;
				}

				float delayTime = 0f;
				// The dying animation waits until the strike's second trigger time so the fatal
				// blow lands before the body reacts; a zero or missing time is nudged to 0.001 so
				// the wait still finishes next frame.
				if (hitAnim.NumTriggerTimes >= 2)
				{
					delayTime = hitAnim.GetTriggerTime(1);
				}
				if (delayTime <= 0)
				{
					delayTime = 0.001f;     // Start next anim on next frame.
				}

				SetActionAndConfig(ElementAction.Dying);
				SetAnimation(AnimAction.Guard, AnimMode.Once);

				posController.BeginWait(delayTime, Position, Facing);
				EnableMovementEffects(false);
				StillMovingLogically = true;
				StillMovingGraphically = true;

				// A one-segment path holds the real death animation and the striker position;
				// currentPathSegment 0xff marks it as not started, and UpdateDying plays it once
				// the wait ends.
				ActionPath path = new ActionPath(1);
				path.AddAnimationSegment(actionToUse, striker.Position);
				currentPath = path;
				currentPathSegment = 0xff;

				if (Avatar != null)
				{
					SoundSet.PlayDelayed("HitFlesh", Pos3, delayTime, 1f);
				}
				StopAttackingTarget();
				Unit.NotifyElementDied(this, striker, true);
			}
			else if (result == StrikeResult.KnockBack)
			{
				StopAttackingTarget();
				if (Action != ElementAction.Flee)
				{
					BeginFallBack(true);
				}
			}
			else if (result == StrikeResult.None)
			{
				if (Action != ElementAction.Flee && Action != ElementAction.FallingBack)
				{
					ReactToNonFatalAttack(striker, highAttack, direction, hitAnim);
				}
			}
		}

		protected float StartDelayedBlock(bool highAttack, CoreAnimation hitAnim)
		{
			AnimAction aa = highAttack ? AnimAction.BlockHigh : AnimAction.BlockLow;

			float anticipationTime = 0f;

			CoreAnimation blockAnim = GetBlockAnim(aa);
			if (blockAnim != null)
			{
				if (blockAnim.NumTriggerTimes > 0)
				{
					// Index 1 is read whenever there is at least one trigger time.
					anticipationTime = blockAnim.GetTriggerTime(1);
				}
			}

			// The block is timed so its own first trigger lines up with the incoming strike's
			// third trigger; if the block needs longer than the strike allows, it starts next
			// frame instead.
			float deltaTime = hitAnim.GetTriggerTime(2) - anticipationTime;
			if (deltaTime <= 0)
			{
				deltaTime = 0.001f;     // Start next anim on next frame.
			}

			SetAnimation(AnimAction.Guard, AnimMode.Once);

			posController.BeginWait(deltaTime, Position, Facing);

			ActionPath path = new ActionPath(1);
			path.AddAnimationSegment(aa);
			currentPath = path;
			currentPathSegment = 0xff;

			return deltaTime;
		}

		protected virtual void ReleaseMovementEffects()
		{
			if (Avatar != null && Avatar.ParticleEffect != null)
			{
				GameObject emitter = Avatar.ParticleEffect;
				Avatar.ParticleEffect = null;
				DustAndSprayManager.Free(emitter);
			}
		}

		protected void BeginDustIfActionRequiresIt()
		{
			if (Avatar == null)
			{
				return;
			}

			switch (Action)
			{
				case ElementAction.Moving:
				case ElementAction.Flee:
				case ElementAction.ActionPath:
					EnableMovementEffects(true);
					break;
			}
		}

		protected virtual void EnableMovementEffects(bool enable)
		{
			if (Avatar == null)
			{
				return;
			}

			// Apart from vehicles, only elements whose row plus column is a multiple of eight show dust.
			if (!(this is VehicleController) && ((FormationColumn + FormationRow) & 7) != 0)
			{
				return;
			}

			if (enable)
			{
				// Dust needs both the player's dust setting and medium quality or better; an
				// existing emitter is reused rather than allocated again.
				if (!PlayerSettings.Instance.Dust || QualityManager.CurrentLevel < QualityManager.QualityLevel.Good)
				{
					return;
				}

				if (Avatar.ParticleEffect == null)
				{
					// The breeze seems to be at right angles to the facing direction.
					Quaternion rotate = Quaternion.AngleAxis(Facing, Vector3.up);
					GameObject emitter = DustAndSprayManager.AllocateEmitter(DustAndSprayManager.EmitterTypes.Dust, Pos3, rotate);
					Avatar.ParticleEffect = emitter;
				}
				else
				{
					DustAndSprayManager.SetEmitting(Avatar.ParticleEffect, true);
				}
			}
			else
			{
				if (Avatar.ParticleEffect != null)
				{
					DustAndSprayManager.SetEmitting(Avatar.ParticleEffect, false);
				}
			}
		}

		protected void PlayHitSound(ElementController striker, bool block, float delayTime)
		{
			if (Avatar == null)
			{
				return;
			}

			float chance;
			if (block)
			{
				chance = CombatRules.MetallicBlockSoundChance(striker.Element, this.Element);
			}
			else
			{
				chance = CombatRules.MetallicHitSoundChance(striker.Element, this.Element);
			}
			PlayRandomHitSound(chance, delayTime);
		}
		protected void PlayRandomHitSound(float metalChance, float delay)
		{
			if (Avatar == null)
			{
				return;
			}

			// Hit sounds also draw from the local random source, keeping randomSeed reserved for
			// outcomes that must match on every machine.
			if (GameController.LocalRandom.NextFloat() < metalChance)
			{
				if (delay == 0f)
				{
					SoundSet.Play("MetallicSwordClang", Pos3);
				}
				else
				{
					SoundSet.PlayDelayed("MetallicSwordClang", Pos3, delay, 1f);
				}
			}
			else
			{
				if (delay == 0f)
				{
					SoundSet.Play("NonMetallicSwordHit", Pos3);
				}
				else
				{
					SoundSet.PlayDelayed("NonMetallicSwordHit", Pos3, delay, 1f);
				}
			}
		}

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		protected void ValidateNewAction(ElementAction newAc)
		{
			if (_action == ElementAction.Dead)
			{
				MyDebug.Error("Soldiers", "New action given to dead soldier " + newAc);
			}
			else if ((_action == ElementAction.Dying) && (newAc != ElementAction.Dead))
			{
				MyDebug.Error("Soldiers", "New action given to dying soldier " + newAc);
			}
		}

		protected float GetSpeed(AnimAction action)
		{
			float speed = Element.GetSpeed(action);
			if (speed != 0f)
			{
				return speed;
			}

			// An action with no set speed moves at 1 unit per second rather than dividing by zero.
			return 1f;
		}

		private void SetFacingWithCheck(float nf)
		{
			Facing = nf;
		}

		protected void UpdateIdle()
		{
			if (posController.DoneLogical)
			{
				BeginIdle();    // reset anim
			}
		}

		private void UpdateMoving()
		{
			StillMovingLogically = !posController.DoneLogical;
			if (!StillMovingLogically)
			{
				FindOpponentOrIdle();
			}
		}



		private void TurnToFaceOrIdle()
		{
			float currentFacing = posController.LogicalFacing;
			if (!Mathfx.ApproxDegrees(TargetFacing, currentFacing, 1f))
			{
				SetActionAndConfig(ElementAction.Moving);
				TurnToTargetFacing(TargetFacing);
			}
			else
			{
				BeginIdle();    // general resettings of anims to idle, spriteanim also
			}
		}

		private void FindOpponentOrIdle()
		{
			if (Unit.CurrentAction == UnitAction.Charge)
			{
				ElementController target = Unit.FindNewTargetForElement(this);
				if (target == null || !BeginMoveToAttack(target, Unit.SoldierGrid))
				{
					BeginGuardOrIdle();
				}
			}
			else
			{
				TurnToFaceOrIdle();
			}
		}

		private void UpdateActionPath()
		{
			if (currentPathSegment == 255)
			{
				StartNewPathSegment();
			}
			else
			{
				StillMovingLogically = !posController.DoneLogical;
				if (!StillMovingLogically)
				{
					StartNewPathSegment();
				}
			}
		}



		private void StartNewPathSegment()
		{
			// 255 wraps to segment 0; any other value moves on by one, and reaching NumSegments
			// ends the path.
			if (currentPathSegment == 255)
			{
				currentPathSegment = 0;
			}
			else
			{
				currentPathSegment++;
			}
			if (currentPathSegment == currentPath.NumSegments)
			{
				StillMovingLogically = false;
				FindOpponentOrIdle();
				return;
			}

			ActionPath.Segment seg = currentPath.GetSegment(currentPathSegment);
			switch (seg.Type)
			{
				case ActionPath.SegmentType.Straight:
				case ActionPath.SegmentType.Curve:
					{
						Vector2 target = seg.Target;

						Vector2 diff = target - Position;
						// Targets under 0.2 units away are skipped by recursing into the next
						// segment, so a path of many such short segments recurses once per
						// segment.
						if (diff.magnitude < 0.2f)
						{
							// Skip segment altogether - avoid stops and pops.
							StartNewPathSegment();
							return;
						}

						float newFacing = GameUtils.Vec2ToFacing(diff);

						// On the final linked segment the target is pulled back along the approach
						// line, e.g. a param of 0.75 stops three quarters of the way from the
						// current position to the segment target.
						if (currentPathSegment == finalPathSeg && finalSegmentPosParam != 1f)
						{
							// Hack - the linked last segment overrides the params.
							Vector2 newTarget = new Vector2(target.x, target.y);

							// Stop short of the target by the remaining fraction
							newTarget -= diff*(1f - finalSegmentPosParam);

							target = newTarget;
						}

						if (seg.Type == ActionPath.SegmentType.Curve)
						{
							SetWheelTo(target, seg.Pivot, seg.Param1, seg.Action);
						}
						else
						{
							SetMoveTo(target, newFacing, seg.Action);
						}
					}
					break;
				case ActionPath.SegmentType.PlayAnimation:
					SetAnimation(seg.Action, AnimMode.Once);
					break;
				case ActionPath.SegmentType.MoveToIndividualTarget:
					SetMoveTo(TargetPos, TargetFacing, seg.Action);
					break;
				case ActionPath.SegmentType.Wait:
					posController.BeginWait(seg.Param1, Position, Facing);
					break;
				case ActionPath.SegmentType.RowWait:
					// Rows wait longer one after another, 0.08 s per row, plus a small 0.004 s
					// step from (row+column) mod 11 so elements in the same row do not move in
					// lockstep; e.g. row 2, column 3 with Param1 1 gives 1 + 0.16 + 0.02 = 1.18 s.
					float waitTime = seg.Param1 + FormationRow * 0.08f + ((FormationRow + FormationColumn) % 11) * 0.004f;

					if (posController.DoneLogical ||  posController.StartPos == posController.Destination)
					{
						posController.BeginWait(waitTime, Position, Facing);
					}
					else
					{
						// Wheel round the destination.
						Vector2 radius = posController.Destination - Position;
						radius.Normalize();
						// Moves one second's jog distance toward the destination over the wait
						// time instead of standing still.
						Vector2 wheelStart = Position + radius * GetSpeed(AnimAction.Jog);		// Will come out anti-clockwise

						posController.BeginMove(Position, wheelStart, waitTime);
						posController.BeginTurn(Facing, Facing, waitTime);
					}

					break;
			}

			StillMovingLogically = true;
			StillMovingGraphically = (Avatar != null);

		}

		private void UpdateActionTest()
		{
			StillMovingLogically = !posController.DoneLogical;
		}

		protected virtual void UpdateReloading(SoldierGridManager grid)
		{
			if (currentPath == null || Element.Projectile == null || Element.Type == UnitType.ElementType.ArtilleryEngine)
			{
				StillMovingLogically = !posController.DoneLogical;
			}
			else
			{
				currentPathSegment = FiringHelper.ProcessFiringSequence(currentPath, currentPathSegment, grid, this);
			}
		}

		protected virtual void UpdateFiring(SoldierGridManager soldierGrid)
		{
			if (currentPath == null || Element.Projectile == null || Element.Type == UnitType.ElementType.ArtilleryEngine)
			{
				StillMovingLogically = !posController.DoneLogical;
			}
			else
			{
				currentPathSegment = FiringHelper.ProcessFiringSequence(currentPath, currentPathSegment, soldierGrid, this);
			}
		}

		private void UpdateFight(SoldierGridManager soldierGrid)
		{
			StillMovingLogically = false;

			if (posController.DoneLogical)
			{
				// Ignore the target and turn to face it if we can't see it.

				// Step towards/backwards/sideways when our target moves out of range but no rival targets are
				// closer.

				if (currentPath != null)
				{
					// Go back to guard/attacking after performing an attack
					ActionPath.Segment seg = currentPath.GetSegment(0);
					SetAnimation(seg.Action, AnimMode.Once);
					currentPath = null;
				}
				else
				{
					// The above says only attack when we stop, but this way we basically instantly keep attacking forever.
					if (attackTarget != null)
					{
						if (attackTarget.Action == ElementAction.Dying || attackTarget.Action == ElementAction.Dead)
						{
							StopAttackingTarget();
						}
						else
						{
							float distance = (attackTarget.Position - Position).sqrMagnitude;
							// Distances here are squared: beyond 2 world units the target is
							// dropped, and under about 0.71 units (0.5 squared) both sides are too
							// close and this one steps back.
							if (distance > 2.0f * 2.0f)
							{
								StopAttackingTarget();
							}
							else if (distance < 0.5f)
							{
								// Too close, can't swing an axe for toffee at someone two microns away simultaneously with them
								// stabbing or blocking, so the fight is diffused.

								StopAttackingTarget();
								BeginFallBack(false);
								return;
							}
						}
					}

					if (attackTarget == null)
					{
						if (firstAttacker != null)
						{
							// Some other soldier is trying to attack us. (Probably BlockedFromCombat)
							ElementController target = FindMostStraightAheadOpponent();
							MyDebug.Assert(target != null, "Soldiers", "Null straight ahead opponenet");
							if (target != null)
							{
								float distance = (target.Position - this.Position).sqrMagnitude;
								if (distance <= (2.0f*2.0f))
								{
									SetNewAttackTarget(target, false);
									TurnToFaceTarget();
								}
								else
								{
									Vector2 movePos = target.Position;
									float moveFacing = GameUtils.Vec2ToFacing(movePos - this.Position);
									if (target.Unit.CurrentAction == UnitAction.Flee)
									{
										BeginMoveToAction(movePos, moveFacing, AnimAction.Charge);
									}
									else
									{
										MoveToCombat(movePos, moveFacing);
									}
								}
							}
						}
						else
						{
							// If there is a new target present right away, we don't go to idle.
							if (attackTarget == null)
							{
								ElementController target = Unit.FindNewTargetForElement(this);
								if (target == null || !BeginMoveToAttack(target, soldierGrid))
								{
									BeginGuardOrIdle();
								}
							}
						}
					}
					else
					{
						// This controls how often we change our attack skills.

						int attackTest = FastRandom.Range(3, ref randomSeed);	// Introduce some variation into quick fire
						if (attackTest == 0 && attackTarget != null)
						{
							// May return false if target is out of reach - increase the chance of
							// returning true here when he's up close to make sure we do attack.
							bool attacked = AttemptAttack();
							if (!attacked)
							{
								// Otherwise rotate in place looking for a result
								ElementController target = FindMostStraightAheadOpponent();
								if (attackTarget != target && target != null)
								{
									SetNewAttackTarget(target, false);
								}
								TurnToFaceTarget();
							}
						}
						else
						{
							SetAnimation(AnimAction.Guard, AnimMode.Once);
						}
					}
				}
			}
		}

		private bool BeginMoveToAttack(ElementController opp, SoldierGridManager soldierGrid)
		{
			Vector2 targetPos = opp.Position;
			Vector2 diff = targetPos - Position;
			diff.Normalize();

			float moveFacing = GameUtils.Vec2ToFacing(diff);

			CollidableItem collisionItem = soldierGrid.GetCollidingEnemyOrBlocker(this, targetPos, Radius, true);

			// If an allied soldier is trying to block us, try moving round him. Only look in a
			// 90 degree cone though, find something else to attack properly.
			bool inTheWay = false;
			if (collisionItem != null)
			{
				// Buildings and allied elements count as in the way; an enemy does not, so the
				// charge goes straight at it.
				if (!collisionItem.IsElement || collisionItem.GetElement().Unit.BattleAlliance == Unit.BattleAlliance)
				{
					inTheWay = true;
				}
			}

			if (inTheWay)
			{
				// Tries a one-unit sidestep 45 degrees right first, then left; if both are blocked
				// it reports failure so the caller picks a guard or idle stance.
				float angleOffset = -45f;	// Turn towards right
				float newFacing = GameUtils.AdjustFacing(Facing, angleOffset);
				Vector2 newDir = Position + GameUtils.FacingToVec2(newFacing) * 1;

				if (IsPositionClear(soldierGrid, newDir, newFacing))
				{
					targetPos = newDir;
					moveFacing = newFacing;		// Even if we end up continuing charging instead we don't want to go
												// straight ahead into the soldier we're by-passing, we want to end
												// up facing at something we're going to fight.
				}
				else
				{
					// If that didn't work, try again the other direction
					angleOffset = 45f;	// Turn towards left
					newFacing = GameUtils.AdjustFacing(Facing, angleOffset);
					newDir = Position + GameUtils.FacingToVec2(newFacing) * 1;

					if (IsPositionClear(soldierGrid, newDir, newFacing))
					{
						targetPos = newDir;
						moveFacing = newFacing;
					}
					else
					{
						// Nowhere to go - find something else to fight.
						return false;
					}
				}
			}
			MoveToCombat(targetPos, moveFacing);
			return true;
		}

		private void UpdateBlockedFromCombat()
		{
			// Picking a new target happens inside this, so some soldiers might change state right away.

			// We only need to repeatedly try changing state if we're not engaged with anyone
			if ((GameController.PhaseLogicFrame & Index) == 0)
			{
				if (!Unit.AnyInCombat)
				{
					Unit.OrderElementToFormationPos(this, 0.5f);
				}

				// Either this, test was wrong, or the .Unit disagreed, either way leave active action
				if (_action == ElementAction.BlockedFromCombat)
				{
					StillMovingLogically = false;
				}
			}
			else
			{
				StillMovingLogically = false;
			}
		}

		protected void UpdateDying()
		{
			// Don't need to check if the main anim is finished, because the fake anims did all that was needed.
			if ((currentPathSegment == 255) && posController.DoneLogical)
			{
				// Play main animation.
				SetActionAndConfig(ElementAction.Dying);
				StillMovingGraphically = StillMovingLogically = true;
				SetDieAnimation(currentPath.GetSegment(0).Target);
				ElementHelper.PlayDeathSound(this, 0f);
				currentPathSegment = 0;
			}

			UpdateAnimatedHeight();

			// Don't quit logical updates until avatar has died
			if (posController.DoneLogical)
			{
				SetActionAndConfig(ElementAction.Dead);
				StillMovingLogically = false;
			}
			else
			{
				StillMovingGraphically = StillMovingLogically = true;
			}
		}

		private void UpdateFallingBack(SoldierGridManager soldierGrid)
		{
			if (posController.DoneLogical)
			{
				StillMovingLogically = false;
				BeginGuardOrIdle();
			}
			else
			{
				// This code checks for collisions - if someone is immediately behind us
				// we should stop setting the path target, so we don't move infinitely
				// far away from them.

				CollidableItem collisionItem = soldierGrid.GetCollidingEnemyOrBlocker(this, Position, Radius, true);
				if (collisionItem != null)
				{
					if (collisionItem.IsElement)
					{
						ElementController enemy = collisionItem.GetElement();
						Vector2 away = enemy.Position - Position;
						Vector2 forward = GameUtils.FacingToVec2(Facing);
						float dot = Vector2.Dot(away, forward);
						dot /= away.magnitude;
						// Only collisions more than 60 degrees behind the facing stop or push the
						// fall back; anything ahead or to the side is ignored.
						if (dot < -0.5f)
						{
							if (enemy.Unit.OwningPlayer != Unit.OwningPlayer)
							{
								StillMovingLogically = false;
								BeginGuardOrIdle();
								return;
							}
							else
							{
								// Allies pile up if they fall back onto each other, so we click over to fallingback and force
								// the one in the way to fallback too - fleeing elements are forced to stay fleeing.
								bool canForceBackOff = (enemy.Action == ElementAction.Idle || enemy.Action == ElementAction.BlockedFromCombat);
								if (canForceBackOff)
								{
									enemy.BeginFallBack(false);
								}
								else
								{
									StillMovingLogically = false;
									BeginGuardOrIdle();
									return;
								}
							}
						}
					}
					else
					{
						// There's a building in the way
						StillMovingLogically = false;
						BeginGuardOrIdle();
						return;
					}
				}
				StillMovingLogically = true;
			}
		}

		public virtual void PositionProjectile(ProjectileAvatar pa)
		{
			if (Avatar != null && !GameController.IsMultiPlayer)
			{
				Avatar.PositionProjectile(pa, 0);
			}
			else
			{
				// They don't see the same soldier animation
				pa.SetPosition(Pos3);
				pa.SetRotation(Quaternion.identity);
			}
		}

		private bool AttemptAttack()
		{
			bool highAttack;
			CoreAnimation hitAnim = SetAttackAnimation(attackTarget, out highAttack);
			bool attacked = (hitAnim != null);

			if (attacked)
			{
				// Work out kill probability
				DirBits defenderDirection = ElementHelper.GetAttackDirectionRelativeToDefender(this, attackTarget);

				float killChance = CombatRules.CalcBasicKillChance(Element, attackTarget.Element);
				killChance *= KillChanceSituatuinAdjustments(attackTarget, defenderDirection);
				killChance *= CombatRules.KillChanceAdjustmentsForUnits(Unit, attackTarget.Unit);
				killChance *= CombatRules.KillChanceModifierForElementTypes(Element, Unit.OwningPlayer, attackTarget.Element, attackTarget.Unit.OwningPlayer);

				// From here killChance is a percentage, and knockBackChance is scaled from it and
				// capped before the roll.
				killChance *= 100f;		// convert it to a percentage
				float knockBackChance = CombatRules.KnockBackChance * killChance;

				if (knockBackChance > CombatRules.MaxKnockBackChance)
				{
					knockBackChance = CombatRules.MaxKnockBackChance;
				}

				// Both thresholds are compared with the same roll of 0 to 99, so a kill chance of
				// 30 and a knock-back chance of 45 give Kill on 0-29, KnockBack on 30-44 and None
				// on 45-99; a knock-back chance at or below the kill chance can never produce
				// KnockBack.
				int test = FastRandom.Range(100, ref randomSeed);
				StrikeResult result = (test < killChance) ? StrikeResult.Kill : ((test < knockBackChance) ? StrikeResult.KnockBack : StrikeResult.None);

				// Knock back isn't allowed for civilians and such
				if (result == StrikeResult.KnockBack && !attackTarget.KnockBackAllowed())
				{
					result = StrikeResult.None;
				}
				// The defender reacts first, and only then does the striker drop the target on
				// Kill or KnockBack, so the defender's own StopAttackingTarget runs while both
				// links still exist.
				attackTarget.NotifyStrike(this, result, highAttack, defenderDirection, hitAnim);

				if (result == StrikeResult.Kill)
				{
					StopAttackingTarget();
				}
				else if (result == StrikeResult.KnockBack)
				{
					StopAttackingTarget();
				}
					
				// Maybe play battle cry
				if (Avatar != null)
				{
					// Uses the shared local random source rather than randomSeed, so whether a
					// shout plays never shifts the per-element sequence that decides combat
					// results.
					int shout = GameController.LocalRandom.Range(100);
					if (shout < 50) // they should all seem to shout one time in 2 when attacking
					{
						SoundSet.Play("BattleCry", Pos3);
					}
				}

				AddFatigue(CombatRules.MeleeAtackFatigue);
			}

			return attacked;
		}


		protected float KillChanceSituatuinAdjustments(ElementController target, DirBits attackDirection)
		{
			float adjustment = 1f;

			// Terrain effect on attacker's chance of killing
			SPos square = SMap.WorldToSquare(target.Position.x, target.Position.y);
			if (SMap.Current.OnMap(square))
			{
				TerrainType terrain = SMap.Current.GetTerrain(square);
				adjustment *= CombatRules.KillChanceAdjustmentForTerrain(Unit.OwningPlayer, Element, target.Unit.OwningPlayer, target.Element, terrain);

				// Elevation adjustments
				SPos ourSquare = SMap.WorldToSquare(Position.x, Position.y);
				if (SMap.Current.OnMap(ourSquare))
				{
					float ourHeight = HeightMapManager.GetTrueWadingHeightAtPoint(Position.x, Position.y);
					float otherHeight = HeightMapManager.GetTrueWadingHeightAtPoint(target.Position.x, target.Position.y);
					adjustment *= CombatRules.KillChanceAdjustmentForHight(ourHeight - otherHeight, this);
				}
			}
			// Weapon Direction
			adjustment *= CombatRules.KillChanceAdjustmentForAttackDirection(attackDirection, target.Element);
			return adjustment;
		}

		private void TurnToFaceTarget()
		{
			float minTurnToFace = BattleUtils.MinTurnToFace(attackTarget.Position, attackTarget.Radius, Position, Facing);

			if (minTurnToFace == 0f)
			{
				return;
			}

			// avoids turn on the spot when we turn to face, turning twice both directions.
			if (Mathf.Abs(minTurnToFace) < 1f)
			{
				minTurnToFace = 1f*Mathf.Sign(minTurnToFace);
			}

			TargetFacing = GameUtils.AdjustFacing(Facing, minTurnToFace);
			TurnToTargetFacing(TargetFacing);
		}

		private ElementController FindMostStraightAheadOpponent()
		{
			ElementController found = null;
			float bestAngle = float.MaxValue;

			if (attackTarget != null)
			{
				found = attackTarget;
				float angNeeded = BattleUtils.MinTurnToFace(attackTarget.Position, attackTarget.Radius, Position, Facing);

				bestAngle = Mathf.Abs(angNeeded);
			}

			for (ElementController element = firstAttacker; element != null; element = element.targetsNextAttacker)
			{
				if (element != found)
				{
					float ang = BattleUtils.MinTurnToFace(element.Position, element.Radius, Position, Facing);
					ang = Mathf.Abs(ang);
					// The current target is the starting best; an attacker wins only with a
					// strictly smaller turn.
					if (bestAngle == float.MaxValue || ang < bestAngle)
					{
						found = element;
						bestAngle = ang;
					}
				}
			}

			return found;
		}

		private bool TestCollision(SoldierGridManager soldierGrid, Vector2 pos2, float nf)
		{
			CollidableItem collisionItem = GetFirstItemAheadOfMove(soldierGrid, pos2, nf);

			if (collisionItem != null)
			{
				if (collisionItem.IsElement)
				{
					ElementController hitElement = collisionItem.GetElement();
					if (hitElement.Unit.BattleAlliance != Unit.BattleAlliance)
					{
						// A dead enemy still in the grid is taken out of it and the move goes on.
						if (hitElement.Action == ElementAction.Dead || hitElement.Action == ElementAction.Dying)
						{
							MyDebug.Error("Battle", "Dead soldier still in collision grid");
							hitElement.RemoveCollisionProxy(soldierGrid);
							return false;
						}
						// This also enables proxies when attacking from a static position
						UpdateCollisionProxy(soldierGrid, true);

						return HitEnemyWhileMoving(hitElement);
					}
					else
					{
						if (hitElement.Unit == Unit || hitElement.Unit.AnyInCombat)
						{
							// This also enables proxies when attacking from a charge
							UpdateCollisionProxy(soldierGrid, true);
						}

						// Test if hitting an element behind me
						Vector2 toHitItem = pos2 - Position;
						toHitItem.Normalize();
						Vector2 away = hitElement.Position - Position;
						// A friendly element blocks only when it lies ahead along the move
						// direction; one behind is passed through.
						if (Vector2.Dot(away, toHitItem) >= 0)
						{
							StopOnHittingBlockingFriend();
							return true;
						}
					}
				}
				else
				{
					StopOnHittingBuilding();
					return true;
				}
			}
			return false;
		}

		protected void StopOnHittingBlockingFriend()
		{
			StopAttackingTarget();
			SetActionAndConfig(ElementAction.BlockedFromCombat);
			SetAnimation(AnimAction.Guard, AnimMode.Once);

			StillMovingLogically = false;
			EnableMovementEffects(false);
		}

		protected void StopOnHittingBuilding()
		{
			StopAttackingTarget();
			SetActionAndConfig(ElementAction.BlockedFromCombat);
			SetAnimation(AnimAction.Guard, AnimMode.Once);

			StillMovingLogically = false;
			EnableMovementEffects(false);
		}

		private void UpdateAnimatedHeight()
		{
			heightOffset = GetAnimatedHeight(posController.LogicalMoveProgress);
			if (Element.Type != UnitType.ElementType.Ship)
			{
				float z = HeightMapManager.GetTrueWadingHeightAtPoint(Position.x, Position.y);
				GroundHeight = z;
			}
			else
			{
				GroundHeight = HeightMapManager.SeaLevel;
			}
		}

		private float GetAnimatedHeight(float progress)
		{
			float ht = 0f;
			CoreAnimation ca = GetBaseActorAnimation();
			// Height offset grows with progress along the root translation, e.g. 0.5 progress over
			// a 1 unit rise gives 0.5.
			ht = ca.RootLinearTranslation.y * progress;
			return ht;
		}

		#endregion

		#region Private Debug helpers

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void CheckFacingInRange()
		{
			if (Facing > 360f || Facing < -360f)
			{
				MyDebug.Error("Soldiers", "Facing out of range " + Facing);
			}
		}

		#endregion
	}
}
