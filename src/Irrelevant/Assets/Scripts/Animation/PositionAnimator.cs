using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Animation
{
    /// <summary>
    /// Moves a position and a facing over time: a straight move and a turn (each with its own
    /// length), a wheel round a pivot, a wait, or the root motion of an animation. The logical
    /// track is what the game rules read; the graphical track follows it for display and may lag.
    /// </summary>
    public class PositionAnimator
    {
        enum Kind { Straight, Wheel }

        Kind kind;
        public Vector2 StartPos { get; private set; }
        public Vector2 Destination { get; private set; }
        float startFacing;
        public float TargetFacing { get; private set; }
        Vector2 pivot;
        float wheelAngle;
        float moveTime;
        float turnTime;
        float logicalTime;
        float graphicalTime;

        public Vector2 LogicalPos { get; private set; }
        public float LogicalFacing { get; private set; }
        public Vector2 GraphicsPos { get; private set; }
        public float GraphicalFacing { get; private set; }
        public bool DoneLogical { get; private set; }

        public PositionAnimator()
        {
            DoneLogical = true;
        }

        float Duration
        {
            get { return Mathf.Max(moveTime, turnTime); }
        }

        /// <summary>How far through the move the logical track is, 0 to 1.</summary>
        public float LogicalMoveProgress
        {
            get { return moveTime > 0f ? Mathf.Clamp01(logicalTime / moveTime) : 1f; }
        }

        public Vector2 Velocity
        {
            get
            {
                if (DoneLogical || moveTime <= 0f || logicalTime >= moveTime)
                    return Vector2.zero;
                if (kind == Kind.Wheel)
                {
                    Vector2 r = LogicalPos - pivot;
                    float rate = -wheelAngle * Mathf.Deg2Rad / moveTime;
                    return new Vector2(-r.y, r.x) * rate;
                }
                return (Destination - StartPos) / moveTime;
            }
        }

        /// <summary>A straight move keeping the present facing; a BeginTurn straight after it turns on the way.</summary>
        public void BeginMove(Vector2 start, Vector2 destination, float time)
        {
            kind = Kind.Straight;
            StartPos = start;
            Destination = destination;
            moveTime = time;
            startFacing = TargetFacing = LogicalFacing;
            turnTime = 0f;
            Restart();
        }

        /// <summary>
        /// Turns by the shorter way from one facing to the other: on the move just begun, or on
        /// the spot when the last move is under way or over.
        /// </summary>
        public void BeginTurn(float fromFacing, float toFacing, float time)
        {
            if (DoneLogical || logicalTime > 0f)
            {
                kind = Kind.Straight;
                StartPos = Destination = LogicalPos;
                moveTime = 0f;
            }
            startFacing = fromFacing;
            TargetFacing = toFacing;
            turnTime = time;
            Restart();
        }

        public void BeginWait(float time, Vector2 pos, float facing)
        {
            BeginMove(pos, pos, time);
            BeginTurn(facing, facing, 0f);
        }

        /// <summary>Wheels clockwise by angle degrees (anticlockwise when negative) round the pivot, turning with it.</summary>
        public void BeginWheel(Vector2 pos, float facing, float angle, Vector2 wheelPivot, float time)
        {
            kind = Kind.Wheel;
            StartPos = pos;
            pivot = wheelPivot;
            wheelAngle = angle;
            Destination = GameUtils.RotateAboutPoint2DDegrees(pos, wheelPivot, -angle);
            startFacing = facing;
            TargetFacing = GameUtils.AdjustFacing(facing, angle);
            moveTime = turnTime = time;
            Restart();
        }

        /// <summary>Plays the animation's length in place, carried along by its root motion.</summary>
        public void BeginAnimation(CoreAnimation anim, Vector2 pos, float facing)
        {
            Vector2 root = anim != null && anim.HasRootLinearTranslation
                ? GameUtils.RotateAboutOrigin2DDegrees(new Vector2(anim.RootLinearTranslation.x, anim.RootLinearTranslation.z), -facing)
                : Vector2.zero;
            BeginMove(pos, pos + root, anim != null ? anim.Duration : 0f);
            BeginTurn(facing, facing, 0f);
        }

        void Restart()
        {
            logicalTime = graphicalTime = 0f;
            DoneLogical = false;
            Sample(0f, out Vector2 p, out float f);
            LogicalPos = GraphicsPos = p;
            LogicalFacing = GraphicalFacing = f;
        }

        /// <summary>Stops where the logical track stands now.</summary>
        public void Clear()
        {
            StartPos = Destination = LogicalPos;
            startFacing = TargetFacing = LogicalFacing;
            kind = Kind.Straight;
            moveTime = turnTime = logicalTime = graphicalTime = 0f;
            DoneLogical = true;
        }

        /// <summary>Advances the logical track; true once it has finished.</summary>
        public bool UpdateLogical(float deltaTime)
        {
            if (DoneLogical)
                return true;
            logicalTime += deltaTime;
            Sample(logicalTime, out Vector2 p, out float f);
            LogicalPos = p;
            LogicalFacing = f;
            DoneLogical = logicalTime >= Duration;
            return DoneLogical;
        }

        /// <summary>Advances the graphical track, never past the logical one; true once it has caught up at the end.</summary>
        public bool UpdateGraphical(float deltaTime)
        {
            graphicalTime = Mathf.Min(graphicalTime + deltaTime, logicalTime);
            Sample(graphicalTime, out Vector2 p, out float f);
            GraphicsPos = p;
            GraphicalFacing = f;
            return DoneLogical && graphicalTime >= logicalTime;
        }

        public void SetGraphicalPosFromLogical()
        {
            graphicalTime = logicalTime;
            GraphicsPos = LogicalPos;
            GraphicalFacing = LogicalFacing;
        }

        void Sample(float time, out Vector2 pos, out float facing)
        {
            float m = moveTime > 0f ? Mathf.Clamp01(time / moveTime) : 1f;
            float t = turnTime > 0f ? Mathf.Clamp01(time / turnTime) : 1f;
            if (kind == Kind.Wheel)
                pos = GameUtils.RotateAboutPoint2DDegrees(StartPos, pivot, -wheelAngle * m);
            else
                pos = Vector2.Lerp(StartPos, Destination, m);
            if (kind == Kind.Wheel)
                facing = GameUtils.AdjustFacing(startFacing, wheelAngle * t);
            else
                facing = GameUtils.AdjustFacing(startFacing, Mathf.DeltaAngle(startFacing, TargetFacing) * t);
        }
    }
}
