using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Heights of river hexes. A river runs as a channel at water level from the hex's centre to
    /// the middle of each side that meets more river or water; the rest of the hex is bank, at the
    /// terrain's height offset. A river hex with no such side holds a pool at its centre.
    /// </summary>
    public static class RiverHeightmaps
    {
        private const float ChannelHalfWidth = 12f;
        private const float SquareWidth = 64f;
        private const float SquareDepth = 55.425625f;

        /// <summary>
        /// The middles of the six sides, from the hex's lower left corner (SMap.SquareToWorld).
        /// </summary>
        private static Vector2[] sideMiddles;
        private static Vector2 centre;

        public static void Init()
        {
            centre = new Vector2(SquareWidth / 2f, SquareDepth / 2f);
            sideMiddles = new Vector2[(int)Dir6.Num];
            for (Dir6 d = Dir6.FirstDir; d <= Dir6.LastDir; d++)
            {
                float angle = (((int)d - (int)Dir6.NorthEast) * 60f + 30f) * Mathf.Deg2Rad;
                sideMiddles[(int)d] = centre + new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * (SquareWidth / 2f);
            }
        }

        public static void GetRiverSquareHeights(float[,] heights, TerrainType tt, SPos pos, int xOff, int yOff, int numPointsX, int numPointsY, int step, int xOffset, int yOffset)
        {
            bool[] joined = new bool[(int)Dir6.Num];
            for (Dir6 d = Dir6.FirstDir; d <= Dir6.LastDir; d++)
            {
                SPos n = pos.GetAdjacent(d);
                if (SMap.Current.OnMap(n))
                {
                    TerrainType ntt = SMap.Current.GetTerrain(n);
                    joined[(int)d] = ntt.IsRiver || ntt.IsWater;
                }
            }

            float bank = Mathf.Max(tt.HeightmapOffset, HeightMapManager.SeaLevel + 0.1f);
            float pointWidth = SquareWidth / HeightMapManager.PointsPerSquare;
            float pointDepth = SquareDepth / HeightMapManager.PointsPerSquare;
            for (int row = 0; row < numPointsY; row++)
            {
                for (int col = 0; col < numPointsX; col++)
                {
                    Vector2 p = new Vector2((xOffset + col * step) * pointWidth, (yOffset + row * step) * pointDepth);
                    heights[yOff + row, xOff + col] = InChannel(p, joined) ? 0f : bank;
                }
            }
        }

        private static bool InChannel(Vector2 p, bool[] joined)
        {
            if ((p - centre).magnitude <= ChannelHalfWidth)
                return true;
            for (int d = (int)Dir6.FirstDir; d <= (int)Dir6.LastDir; d++)
            {
                if (joined[d] && DistanceToSegment(p, centre, sideMiddles[d]) <= ChannelHalfWidth)
                    return true;
            }
            return false;
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
    }
}
