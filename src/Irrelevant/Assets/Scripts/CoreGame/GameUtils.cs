using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Facing and 2D geometry helpers. A facing is a compass bearing in degrees in [0, 360): 0 looks
    /// along world +z, 90 along +x (the engine's yaw). 2D positions are world (x, z). An "angle" is
    /// the mathematical one, counter-clockwise from +x, so facing = 90 - angle.
    /// </summary>
    public static class GameUtils
    {
        public static float NormalizeFacing(float facing)
        {
            facing %= 360f;
            if (facing < 0f)
                facing += 360f;
            return facing >= 360f ? 0f : facing;
        }

        public static float AdjustFacing(float facing, float change)
        {
            return NormalizeFacing(facing + change);
        }

        public static float ReverseFacing(float facing)
        {
            return AdjustFacing(facing, 180f);
        }

        /// <summary>Size of the shorter turn from one facing to the other, 0 to 180.</summary>
        public static float UnsignedTurnAmount(float fromFacing, float toFacing)
        {
            float d = NormalizeFacing(toFacing - fromFacing);
            return d > 180f ? 360f - d : d;
        }

        public static float AngleToFacing(float angle)
        {
            return NormalizeFacing(90f - angle);
        }

        public static float FacingToAngle(float facing)
        {
            return NormalizeFacing(90f - facing);
        }

        public static Vector2 FacingToVec2(float facing)
        {
            float r = facing * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(r), Mathf.Cos(r));
        }

        /// <summary>Unit vector to the right of someone looking along the facing.</summary>
        public static Vector2 FacingToRightVec2(float facing)
        {
            float r = facing * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), -Mathf.Sin(r));
        }

        public static float Vec2ToFacing(Vector2 dir)
        {
            return NormalizeFacing(Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg);
        }

        public static float Vec3ToFacing(Vector3 dir)
        {
            return NormalizeFacing(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
        }

        public static Vector2 ToPos2(this Vector3 pos)
        {
            return new Vector2(pos.x, pos.z);
        }

        /// <summary>Nearest of the six hex to hex directions, 30, 90 ... 330.</summary>
        public static float GetNearestHex2HexFacing(float facing)
        {
            return AdjustFacing(Mathf.Round((NormalizeFacing(facing) - 30f) / 60f) * 60f, 30f);
        }

        /// <summary>True when the shorter turn from direction a to direction b is clockwise seen from above.</summary>
        public static bool IsClockwise(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x < 0f;
        }

        /// <summary>
        /// Rotates counter-clockwise by the given degrees; rotating by a facing brings that facing
        /// onto +y, rotating by minus a facing brings +y back onto it.
        /// </summary>
        public static Vector2 RotateAboutOrigin2DDegrees(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r);
            float s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        public static Vector2 RotateAboutPoint2DDegrees(Vector2 v, Vector2 point, float degrees)
        {
            return point + RotateAboutOrigin2DDegrees(v - point, degrees);
        }

        /// <summary>
        /// Where to aim a missile of the given speed so that it meets a target moving at a steady
        /// velocity. x and y hold the aim position, z the flight time.
        /// </summary>
        public static Vector3 AdjustTargetPosForLeading(Vector2 shooterPos, Vector2 targetPos, float missileSpeed, Vector2 targetVel)
        {
            Vector2 aim = targetPos;
            float time = 0f;
            // A few refinements of the flight time converge for targets slower than the missile.
            for (int i = 0; i < 3; i++)
            {
                time = (aim - shooterPos).magnitude / missileSpeed;
                aim = targetPos + targetVel * time;
            }
            return new Vector3(aim.x, aim.y, time);
        }
    }
}
