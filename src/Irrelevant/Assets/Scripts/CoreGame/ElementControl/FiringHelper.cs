using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;
using AnimMode = Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>
	/// Steps a soldier through its firing sequence (see ElementHelper.GetFiringSequenceForElement).
	/// Each step is begun when the sequence reaches it and finished when its time is up; after the
	/// last step the sequence starts again, for as long as the soldier keeps shooting.
	/// </summary>
	public static class FiringHelper
	{
		/// <summary>Segment 255 means the sequence has not begun. Returns the segment the soldier is now on.</summary>
		public static byte ProcessFiringSequence(ActionPath path, byte segment, SoldierGridManager grid, IActorController actor)
		{
			if (segment == 255 || segment >= path.NumSegments)
			{
				BeginSegment(path.GetSegment(0), actor);
				return 0;
			}
			ActionPath.Segment seg = path.GetSegment(segment);
			switch (seg.Type)
			{
				case ActionPath.SegmentType.FS_TurnToTarget:
					if (actor.LogicalMoveProgress < 1f || actor.TurnToFaceProjectileTarget())
						return segment;
					break;
				case ActionPath.SegmentType.FS_WaitForUnit:
					if (!actor.IsUnitReadyToFire())
					{
						actor.SetMovingLogically(false);
						return segment;
					}
					break;
				default:
					if (actor.LogicalMoveProgress < 1f)
						return segment;
					if (seg.Type == ActionPath.SegmentType.FS_Fire)
						Launch(grid, actor);
					break;
			}
			byte next = (byte)((segment + 1) % path.NumSegments);
			BeginSegment(path.GetSegment(next), actor);
			return next;
		}

		static void BeginSegment(ActionPath.Segment seg, IActorController actor)
		{
			actor.SetMovingLogically(true);
			Vector3 target = actor.GetShootingTargetPoint(null);
			switch (seg.Type)
			{
				case ActionPath.SegmentType.FS_Fire:
					actor.SetActionAndConfig(ElementAction.Firing);
					actor.BeginFiringAnimation(target, AnimMode.Once);
					break;
				case ActionPath.SegmentType.FS_Reload:
					actor.SetActionAndConfig(ElementAction.Reloading);
					actor.BeginReloadAnimation(target, AnimMode.Once);
					break;
			}
			actor.BeginWait(seg.Param1);
		}

		/// <summary>
		/// Sends a missile of the chosen ammunition from the soldier's release point on the arc
		/// that reaches the aim point, spread by the ammunition's accuracy. Nothing leaves when the
		/// aim point is out of reach.
		/// </summary>
		static void Launch(SoldierGridManager grid, IActorController actor)
		{
			ProjectileType ammo = actor.SelectAmmo();
			if (ammo == null || grid == null)
				return;
			Vector3 firingPoint = actor.ActorPos3 + Quaternion.Euler(0f, actor.ActorFacing, 0f) * actor.FiringPoint;
			Vector3 velocity;
			if (!CalculateLaunchVelocity(firingPoint, actor.GetShootingTargetPoint(ammo), ammo, actor.GetRandomFloat(), actor.GetRandomFloat(), out velocity))
				return;
			Projectile p = ProjectileManager.Allocate(null, ammo, grid, actor.ElController);
			p.ItemToIgnore = actor.ElController;
			p.Launch(firingPoint, velocity);
			actor.Projectile = null;
		}

		/// <summary>
		/// Launch velocity for a missile from firingPoint to land on target. The two random values
		/// in [0, 1) spread the shot: the range by up to AccuracyRange percent either way, the direction by
		/// up to (90 - AccuracyAngle) degrees either way. False when the target is out of reach.
		/// </summary>
		public static bool CalculateLaunchVelocity(Vector3 firingPoint, Vector3 target, ProjectileType ammo, float rangeRandom, float angleRandom, out Vector3 velocity)
		{
			Vector3 flat = new Vector3(target.x - firingPoint.x, 0f, target.z - firingPoint.z);
			float spreadAngle = (90f - ammo.AccuracyAngle) * (angleRandom * 2f - 1f);
			flat = Quaternion.Euler(0f, spreadAngle, 0f) * flat;
			float dist = flat.magnitude * (1f + ammo.AccuracyRange / 100f * (rangeRandom * 2f - 1f));
			Vector3 aim = firingPoint + flat.normalized * Mathf.Max(0f, dist);
			aim.y = target.y;
			float angle = Projectile.GetFiringAngleRadians(firingPoint, aim, ammo, 1f);
			if (angle == float.MaxValue || float.IsNaN(angle))
			{
				velocity = Vector3.zero;
				return false;
			}
			velocity = flat.normalized * Mathf.Cos(angle) * ammo.LaunchVelocity + Vector3.up * Mathf.Sin(angle) * ammo.LaunchVelocity;
			return true;
		}
	}
}
