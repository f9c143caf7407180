using UnityEngine;
using AnimAction = Irrelevant.Assets.Scripts.Animation.AnimSet.AnimAction;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>
	/// A list of steps one soldier carries out in turn: straight moves, curves round a pivot,
	/// waits, animations, and the steps of a firing sequence (FS_...).
	/// </summary>
	public class ActionPath
	{
		public enum SegmentType
		{
			Straight,
			Curve,
			Wait,
			RowWait,
			PlayAnimation,
			MoveToIndividualTarget,
			FS_TurnToTarget,	// turn until the target is inside the firing arc
			FS_WaitForUnit,		// wait until the whole unit is ready to fire
			FS_Reload,			// reload for Param1 seconds
			FS_Fire,			// fire animation; the missile leaves after Param1 seconds
		}

		public class Segment
		{
			public SegmentType Type;
			public Vector2 Target;
			public Vector2 Pivot;
			/// <summary>Wait time for waits and firing steps, the final facing for curves.</summary>
			public float Param1;
			public AnimAction Action;
		}

		readonly Segment[] segments;
		public int NumSegments { get; private set; }

		public ActionPath(int maxSegments)
		{
			segments = new Segment[maxSegments];
		}

		public Segment GetSegment(int index)
		{
			return segments[index];
		}

		Segment Add(SegmentType type)
		{
			Segment s = new Segment { Type = type };
			segments[NumSegments++] = s;
			return s;
		}

		public void AddStraightSegment(Vector2 target, AnimAction action)
		{
			Segment s = Add(SegmentType.Straight);
			s.Target = target;
			s.Action = action;
		}

		public void AddCurveSegment(Vector2 target, Vector2 pivot, float endFacing, AnimAction action)
		{
			Segment s = Add(SegmentType.Curve);
			s.Target = target;
			s.Pivot = pivot;
			s.Param1 = endFacing;
			s.Action = action;
		}

		public void AddWaitSegment(float time)
		{
			Add(SegmentType.Wait).Param1 = time;
		}

		public void AddAnimationSegment(AnimAction action)
		{
			Add(SegmentType.PlayAnimation).Action = action;
		}

		/// <summary>An animation played with regard to a position, such as the striker of a blow.</summary>
		public void AddAnimationSegment(AnimAction action, Vector2 target)
		{
			Segment s = Add(SegmentType.PlayAnimation);
			s.Action = action;
			s.Target = target;
		}

		public void AddFiringSegment(SegmentType type, float time)
		{
			Add(type).Param1 = time;
		}
	}
}
