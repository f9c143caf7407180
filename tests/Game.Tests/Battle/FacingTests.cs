using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// The facing rules all battle geometry rests on: a facing is a compass bearing (0 along +z,
	/// 90 along +x, as the engine's yaw), and rotating by a facing brings that facing onto +y.
	/// </summary>
	public class FacingTests
	{
		static void Near(Vector2 expected, Vector2 actual)
		{
			Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);
		}

		[Fact]
		public void FacingsAreCompassBearingsThatWrapAndTurnTheShortWay()
		{
			Near(new Vector2(1f, 0f), GameUtils.FacingToVec2(90f));
			Near(new Vector2(0f, -1f), GameUtils.FacingToRightVec2(90f));
			Assert.Equal(135f, GameUtils.Vec2ToFacing(new Vector2(1f, -1f)), 3);
			Assert.Equal(270f, GameUtils.Vec3ToFacing(new Vector3(-2f, 5f, 0f)), 3);
			Assert.Equal(10f, GameUtils.AdjustFacing(350f, 20f), 3);
			Assert.Equal(340f, GameUtils.ReverseFacing(160f), 3);
			Assert.Equal(20f, GameUtils.UnsignedTurnAmount(350f, 10f), 3);
			// A building's yaw of 30 is a math angle of 60.
			Assert.Equal(60f, GameUtils.FacingToAngle(30f), 3);
			Assert.Equal(30f, GameUtils.AngleToFacing(60f), 3);
			Assert.Equal(330f, GameUtils.GetNearestHex2HexFacing(345f), 3);
			Assert.Equal(30f, GameUtils.GetNearestHex2HexFacing(5f), 3);
		}

		[Fact]
		public void RotatingByAFacingBringsItOntoTheUnitsForwardAxis()
		{
			const float facing = 120f;
			Vector2 forward = GameUtils.FacingToVec2(facing);
			Near(new Vector2(0f, 1f), GameUtils.RotateAboutOrigin2DDegrees(forward, facing));
			Near(forward, GameUtils.RotateAboutOrigin2DDegrees(new Vector2(0f, 1f), -facing));
			Vector2 pivot = new Vector2(10f, 10f);
			Near(pivot + new Vector2(0f, 1f), GameUtils.RotateAboutPoint2DDegrees(pivot + forward, pivot, facing));
			// Turning from north to east is clockwise.
			Assert.True(GameUtils.IsClockwise(new Vector2(0f, 1f), new Vector2(1f, 0f)));
			Assert.False(GameUtils.IsClockwise(new Vector2(1f, 0f), new Vector2(0f, 1f)));
		}

		[Fact]
		public void AMissileIsAimedWhereAMovingTargetWillBe()
		{
			// Shooter at the origin, target 30 ahead walking sideways at 2 a second, missile 30 a second.
			Vector3 aim = GameUtils.AdjustTargetPosForLeading(Vector2.zero, new Vector2(0f, 30f), 30f, new Vector2(2f, 0f));
			float flight = new Vector2(aim.x, aim.y).magnitude / 30f;
			Assert.Equal(aim.z, flight, 2);
			Assert.Equal(2f * flight, aim.x, 2);
			Assert.Equal(30f, aim.y, 3);
		}
	}
}
