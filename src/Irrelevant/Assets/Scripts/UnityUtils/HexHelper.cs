using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// World-space geometry of one hex (see SMap.SquareCenterToWorld): hexes are 64 across from
    /// side to side, so every side's midpoint lies 32 from the centre, at bearing 30 for the north
    /// east side and 60 more for each side clockwise.
    /// </summary>
    public static class HexHelper
    {
        private const float Apothem = 32f;

        /// <summary>
        /// The unit vector from a hex's centre towards the middle of the given side.
        /// </summary>
        public static Vector3 GetDirection3(Dir6 side)
        {
            float angle = (((int)side - (int)Dir6.NorthEast) * 60f + 30f) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        public static Vector3 GetEdgeCenter(Vector3 center, Dir6 side)
        {
            return center + GetDirection3(side) * Apothem;
        }
    }
}
