using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>Small maths helpers.</summary>
    public static class Mathfx
    {
        /// <summary>True when two angles in degrees are within tolerance of each other, going the shorter way round.</summary>
        public static bool ApproxDegrees(float a, float b, float tolerance)
        {
            return Mathf.Abs(Mathf.DeltaAngle(a, b)) <= tolerance;
        }
    }
}
