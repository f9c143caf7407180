using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.UI.Markers;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Where in a hex no scenery may stand, because a road runs there: a grid of CellSize cells
    /// over the hex's square (64 by about 55.4, centred on the hex). Masks are kept only for hexes
    /// that have some cell masked; roads of the neighbouring hexes count too.
    /// </summary>
    public class EnvironmentItemMask
    {
        private const float CellSize = 2f;
        private const float HalfWidth = 32f;
        private const float HalfDepth = 27.712812f;
        private static readonly int Columns = (int)(2 * HalfWidth / CellSize);
        private static readonly int Rows = (int)System.Math.Ceiling(2 * HalfDepth / CellSize);

        private static Dictionary<int, EnvironmentItemMask> masks = new Dictionary<int, EnvironmentItemMask>();

        private readonly BitArray cells = new BitArray(Columns * Rows);
        private bool any;

        public static void InitForNewMap()
        {
            masks.Clear();
        }

        /// <summary>
        /// Builds the hex's mask again from the roads on it and around it.
        /// </summary>
        public static void UpdateMaskForHex(SPos hex)
        {
            EnvironmentItemMask mask = new EnvironmentItemMask();
            RoadPatch.AddToEnvironmentItemMask(mask, hex, hex);
            foreach (SPos n in hex.Neighbours(SMap.CurWidth, SMap.CurHeight))
                RoadPatch.AddToEnvironmentItemMask(mask, n, hex);
            if (mask.any)
                masks[hex.GetHashCode()] = mask;
            else
                masks.Remove(hex.GetHashCode());
        }

        /// <summary>
        /// Masks the cell at (x, z) from the hex's centre.
        /// </summary>
        public void SetMasked(float x, float z)
        {
            int col = (int)((x + HalfWidth) / CellSize);
            int row = (int)((z + HalfDepth) / CellSize);
            if (col < 0 || row < 0 || col >= Columns || row >= Rows)
                return;
            cells[row * Columns + col] = true;
            any = true;
        }
    }
}
