/*
 * Gives code a way to drive one soldier element without knowing its concrete type. It exposes the
 * element's player, its unit element data, its 2D and 3D positions, its facing and its logical
 * move progress. Its ranged-attack members cover choosing ammo, finding and facing a target point,
 * checking readiness, and starting firing or reload animations. Projectile is the only member a
 * caller can set, so it is the one piece of state stored on the actor from outside.
 */
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	public interface IActorController
	{
		Player Player
		{
			get;
		}

		UnitType.Element ActorElement
		{
			get;
		}

		Projectile Projectile
		{
			get;
			set;
		}

		Vector3 FiringPoint
		{
			get;
		}

		void SetActionAndConfig(ElementAction action);

		void SetMovingLogically(bool value);

		void PositionProjectile(ProjectileAvatar pa);

		/// <summary>
		/// proj defaults to null, so a caller can ask for a target point without naming a
		/// projectile type.
		/// </summary>
		Vector3 GetShootingTargetPoint(ProjectileType proj = null);

		bool TurnToFaceProjectileTarget();

		bool IsUnitReadyToFire();

		void BeginFiringAnimation(Vector3 targetPos, AnimMode playMode);

		void BeginReloadAnimation(Vector3 targetPos, AnimMode playMode);

		void BeginLoopedReloadAnimation(Vector3 targetPos, AnimMode playMode, bool playEndAnim);

		float GetRandomFloat();

		ProjectileType SelectAmmo();

		ElementController ElController
		{
			get;
		}

		float ActorFacing
		{
			get;
		}

		Vector3 ActorPos3
		{
			get;
		}

		Vector2 ActorPos2
		{
			get;
		}

		float LogicalMoveProgress
		{
			get;
		}

		void BeginWait(float time);

		void ClearProgressTimer();
	}
}
