using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// Small vector and colour helpers shared by the debug and map code.
    /// </summary>
    public static class Misc
    {
        /// <summary>
        /// True when any component is NaN or infinite.
        /// </summary>
        public static bool IsInvalid(this Vector3 v)
        {
            return IsInvalid(v.x) || IsInvalid(v.y) || IsInvalid(v.z);
        }

        public static bool IsInvalid(this Vector2 v)
        {
            return IsInvalid(v.x) || IsInvalid(v.y);
        }

        private static bool IsInvalid(float f)
        {
            return float.IsNaN(f) || float.IsInfinity(f);
        }

        /// <summary>
        /// "RRGGBB", each channel scaled to 0-255 and truncated as the RGB line beside it is.
        /// </summary>
        public static string RGBToHex(Color c)
        {
            return ((int)(c.r * 255f)).ToString("X2") + ((int)(c.g * 255f)).ToString("X2") + ((int)(c.b * 255f)).ToString("X2");
        }

        /// <summary>
        /// Where the line through p1 along d1 meets the line through p2 along d2. Parallel lines
        /// do not meet: that returns false with intersection left at zero.
        /// </summary>
        public static bool GetLineIntersection(Vector2 p1, Vector2 p2, Vector2 d1, Vector2 d2, out Vector2 intersection)
        {
            intersection = Vector2.zero;
            float cross = d1.x * d2.y - d1.y * d2.x;
            if (Mathf.Abs(cross) < 1e-6f)
            {
                return false;
            }
            Vector2 diff = p2 - p1;
            float t = (diff.x * d2.y - diff.y * d2.x) / cross;
            intersection = p1 + d1 * t;
            return true;
        }
    }
}
