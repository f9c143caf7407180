/*
 * Three checks on the shipped animation data, each starting with ShippedData.Load. The first plays
 * the Missile set's Fire animation on a Human skeleton, once and then looped, reading the weapon
 * bone's turn with DegreesFromRest. The second has two skeletons fill one shared matrix buffer.
 * The third reads the Infantry set's speeds, trigger times, start poses and set lookups.
 */
using Irrelevant.Assets.Scripts.Animation;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// The soldiers' skeletons and animations as the game loads them at start (AnimationManager
	/// and AnimSet read Resources/XML/Animations and AnimSets), played on a Skeleton.
	/// </summary>
	public class AnimationTests
	{
		/// <summary>
		/// Quaternion.Angle gives an unsigned angle in degrees, so a key of -30 degrees reads as 30
		/// and only the size of the turn is checked, never its direction.
		/// </summary>
		static float DegreesFromRest(Irrelevant.Assets.Scripts.Animation.Skeleton skel, int bone)
		{
			return Quaternion.Angle(skel.LocalBoneRotations[bone], Quaternion.identity);
		}

		[Fact]
		public void AFiringSoldiersWeaponFollowsItsKeysOncePinnedAtTheEndAndWrapsWhenLooped()
		{
			ShippedData.Load();
			AnimSet missile = AnimSet.GetSet("Missile");
			CoreAnimation fire = missile.Animations[(int)AnimSet.AnimAction.Fire];
			CoreSkeleton human = CoreSkeleton.GetSkeleton("Human");
			int weapon = human.GetBoneIndex("bone_Weapon");

			// Built with null for the palette buffer, unlike the second test's skeletons, which
			// are given one shared array.
			var skel = new Irrelevant.Assets.Scripts.Animation.Skeleton(human, null);
			skel.SetSoleAnimation(fire, Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode.Once);
			skel.UpdateAndApplyAnimations(0.25f);
			// Keys 0 and -30 degrees at 0 and 0.5 s: half way is 15 degrees.
			Assert.Equal(15f, DegreesFromRest(skel, weapon), 1);
			// Two more seconds runs well past the keys; in Once mode the pose then holds the final
			// key, which is back at rest.
			skel.UpdateAndApplyAnimations(2f);
			Assert.True(skel.RunningAnimation.IsFinished());
			Assert.Equal(0f, DegreesFromRest(skel, weapon), 1);

			// Looping the same animation means 1.5 s does not finish it, and the pose it reaches
			// reads as 30 degrees from rest.
			skel.SetSoleAnimation(fire, Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode.Loop);
			skel.UpdateAndApplyAnimations(1.5f);
			Assert.False(skel.RunningAnimation.IsFinished());
			Assert.Equal(30f, DegreesFromRest(skel, weapon), 1);
		}

		[Fact]
		public void TwoSkeletonsSharingOnePaletteBufferEachFillItWithTheirOwnPose()
		{
			ShippedData.Load();
			CoreSkeleton human = CoreSkeleton.GetSkeleton("Human");
			int weapon = human.GetBoneIndex("bone_Weapon");
			var shared = new Matrix4x4[Irrelevant.Assets.Scripts.Animation.Skeleton.MaxBones];

			var firing = new Irrelevant.Assets.Scripts.Animation.Skeleton(human, shared);
			firing.SetSoleAnimation(AnimSet.GetSet("Missile").Animations[(int)AnimSet.AnimAction.Fire], Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode.Once);
			firing.UpdateAndApplyAnimations(0.25f);
			// No animation is set, so its weapon bone keeps the skeleton's rest pose.
			var resting = new Irrelevant.Assets.Scripts.Animation.Skeleton(human, shared);

			// MultiplyVector applies only the matrix's rotation and scale, not its translation, so
			// the comparison is between the weapon's directions.
			Vector3 aimed = firing.GetSkinningMatrices()[weapon].MultiplyVector(Vector3.up);
			Assert.NotEqual(aimed, resting.GetSkinningMatrices()[weapon].MultiplyVector(Vector3.up));
			// The resting skeleton filled the buffer last: asked again, the firing one fills it again.
			Assert.Equal(aimed, firing.GetSkinningMatrices()[weapon].MultiplyVector(Vector3.up));
		}

		[Fact]
		public void SpeedsEventsAndPosesComeFromTheAnimationData()
		{
			ShippedData.Load();
			AnimSet infantry = AnimSet.GetSet("Infantry");
			CoreAnimation walk = infantry.Animations[(int)AnimSet.AnimAction.Walk];
			CoreAnimation attack = infantry.Animations[(int)AnimSet.AnimAction.AttackCenter];

			Assert.Equal(1.4f, walk.RootLinearTranslationRate.z, 3);
			Assert.False(infantry.IdlePose.HasRootLinearTranslation);
			// Events count from 1; asking past the last gives the end of the animation.
			Assert.Equal(2, attack.NumTriggerTimes);
			Assert.Equal(0.6f, attack.GetTriggerTime(2), 3);
			Assert.Equal(attack.Duration, attack.GetTriggerTime(3));
			Assert.True(walk.IsStartPose(infantry.IdlePose));
			Assert.False(infantry.Animations[(int)AnimSet.AnimAction.Charge].IsStartPose(infantry.IdlePose));
			Assert.False(infantry.CanDo(AnimSet.AnimAction.Fire));
			Assert.True(AnimSet.GetSet("Missile").CanDo(AnimSet.AnimAction.Fire));
			Assert.Null(AnimSet.GetSetWithFacialAnims("Infantry"));
			// An unknown set name gives null rather than throwing.
			Assert.Null(AnimSet.GetSet("NoSuchSet"));
		}
	}
}
