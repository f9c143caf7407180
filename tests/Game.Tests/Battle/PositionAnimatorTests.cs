using Irrelevant.Assets.Scripts.Animation;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// How a soldier's position and facing move over time (the PositionAnimator each element and
	/// stack steps through): straight moves with a turn, wheels round a pivot and turns on the spot.
	/// </summary>
	public class PositionAnimatorTests
	{
		static void Near(Vector2 expected, Vector2 actual)
		{
			Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);
		}

		[Fact]
		public void MovesWheelsAndTurnsOnTheSpotEndWhereTheyShouldAndGraphicsNeverRunAhead()
		{
			var pa = new PositionAnimator();
			Assert.True(pa.DoneLogical);

			// Walk 10 north in 4 s while turning from north to east in 1 s.
			pa.BeginMove(Vector2.zero, new Vector2(0f, 10f), 4f);
			pa.BeginTurn(0f, 90f, 1f);
			Assert.False(pa.UpdateLogical(1f));
			Near(new Vector2(0f, 2.5f), pa.LogicalPos);
			Assert.Equal(90f, pa.LogicalFacing, 3);
			Near(new Vector2(0f, 2.5f), pa.Velocity);
			pa.UpdateGraphical(5f);
			Near(pa.LogicalPos, pa.GraphicsPos);
			Assert.True(pa.UpdateLogical(3f));
			Near(new Vector2(0f, 10f), pa.LogicalPos);

			// A turn started afterwards happens where the soldier stands.
			pa.BeginTurn(90f, 180f, 1f);
			pa.UpdateLogical(0.5f);
			Near(new Vector2(0f, 10f), pa.LogicalPos);
			Assert.Equal(135f, pa.LogicalFacing, 3);

			// A quarter wheel clockwise round a pivot 10 to the east: from north of it to east of it.
			pa.BeginWheel(new Vector2(10f, 10f), 0f, 90f, new Vector2(10f, 0f), 2f);
			pa.UpdateLogical(2f);
			Near(new Vector2(20f, 0f), pa.LogicalPos);
			Assert.Equal(90f, pa.LogicalFacing, 3);
			Assert.True(pa.DoneLogical);
			Near(Vector2.zero, pa.Velocity);
		}
	}
}
