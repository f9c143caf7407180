using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;
using AnimAction = Irrelevant.Assets.Scripts.Animation.AnimSet.AnimAction;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>Rules shared by all kinds of soldier: paces, configurations, firing sequences, blows and their sounds.</summary>
	public static class ElementHelper
	{
		/// <summary>Paces from slowest to fastest.</summary>
		static readonly AnimAction[] paces = { AnimAction.Walk, AnimAction.Jog, AnimAction.Run, AnimAction.Charge };

		/// <summary>
		/// The side of the defender that the attacker stands on: Front within 45 degrees of the
		/// defender's facing, Rear within 45 degrees of its back, else Left or Right.
		/// </summary>
		public static DirBits GetAttackDirectionRelativeToDefender(ElementController attacker, ElementController defender)
		{
			Vector2 rel = GameUtils.RotateAboutOrigin2DDegrees(attacker.Position - defender.Position, defender.Facing);
			float angle = Mathf.Atan2(rel.x, rel.y) * Mathf.Rad2Deg;
			if (Mathf.Abs(angle) <= 45f)
				return DirBits.Front;
			if (Mathf.Abs(angle) >= 135f)
				return DirBits.Rear;
			return angle > 0f ? DirBits.Right : DirBits.Left;
		}

		/// <summary>A pace the element has no animation speed for becomes the next faster one it has.</summary>
		public static AnimAction GetFasterSpeedUpTo(UnitType.Element element, AnimAction action, SoldierModel.Configuration config)
		{
			int i = System.Array.IndexOf(paces, action);
			if (i < 0)
				return action;
			for (; i < paces.Length; i++)
			{
				if (element.GetSpeed(paces[i]) > 0f)
					return paces[i];
			}
			return action;
		}

		/// <summary>How often an idle animation of this length may repeat within maxSeconds, at least once.</summary>
		public static uint GetMaxIdleRepeats(float duration, int maxSeconds)
		{
			if (duration <= 0f)
				return 1;
			return (uint)Mathf.Max(1, Mathf.FloorToInt(maxSeconds / duration));
		}

		/// <summary>Firing and reloading need the missile weapon in hand; other actions have no special configuration (Num).</summary>
		public static SoldierModel.Configuration SpecialConfigForAction(ElementAction action)
		{
			switch (action)
			{
				case ElementAction.Firing:
					return SoldierModel.Configuration.Firing;
				case ElementAction.Reloading:
					return SoldierModel.Configuration.Reloading;
			}
			return SoldierModel.Configuration.Num;
		}

		/// <summary>Resting and moving soldiers go back to their default configuration; fighting and dying ones keep theirs.</summary>
		public static bool UseDefaultActionForConfig(ElementAction action)
		{
			switch (action)
			{
				case ElementAction.Idle:
				case ElementAction.Wait:
				case ElementAction.Moving:
				case ElementAction.ActionPath:
				case ElementAction.Flee:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Turn to the target, wait for the unit, then fire the ammunition's number of shots (each
		/// leaving after its fire delay) and reload for the reload animation's length times the
		/// ammunition's reload loops.
		/// </summary>
		public static ActionPath GetFiringSequenceForElement(UnitType.Element element, ProjectileType ammo)
		{
			int shots = Mathf.Max(1, ammo.NumShots);
			ActionPath path = new ActionPath(3 + shots);
			path.AddFiringSegment(ActionPath.SegmentType.FS_TurnToTarget, 0f);
			path.AddFiringSegment(ActionPath.SegmentType.FS_WaitForUnit, 0f);
			AnimSet set = element.Soldier != null ? element.Soldier.GetAnimSet(SoldierModel.Configuration.Firing) : null;
			CoreAnimation fire = set != null ? set.Animations[(int)AnimAction.Fire] : null;
			float fireDelay = ammo.FireDelay > 0f ? ammo.FireDelay : fire != null ? fire.GetTriggerTime(1) : 0.5f;
			for (int i = 0; i < shots; i++)
				path.AddFiringSegment(ActionPath.SegmentType.FS_Fire, fireDelay);
			AnimSet reloadSet = element.Soldier != null ? element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading) : null;
			CoreAnimation reload = reloadSet != null ? reloadSet.Animations[(int)AnimAction.Reload] : null;
			float reloadTime = (reload != null ? reload.Duration : 2f) * Mathf.Max(1, ammo.NumReloadLoops);
			path.AddFiringSegment(ActionPath.SegmentType.FS_Reload, reloadTime);
			return path;
		}

		public static void PlayDeathSound(ElementController el, float delay)
		{
			if (el.Avatar != null)
				SoundSet.PlayDelayed(el.Element.Type == UnitType.ElementType.Cavalry ? "DeathHorse" : "Death", el.Pos3, delay, 1f);
		}

		/// <summary>Animations with a sound set of their own name are heard where the soldier stands.</summary>
		public static void PlaySoundForAnim(AvatarBase avatar, CoreAnimation anim)
		{
			if (avatar != null && anim != null)
				SoundSet.Play(anim.Name, avatar.Pos);
		}
	}
}
