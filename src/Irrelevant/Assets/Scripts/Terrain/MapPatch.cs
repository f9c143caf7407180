using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A block of Dimensions x Dimensions hexes of the map, the unit in which the terrain, grid,
    /// borders, roads and trade routes are redrawn. A change to a hex invalidates its patch; the
    /// patch is then rebuilt before it is next shown. Nothing is drawn here: the engine stand-in
    /// has no renderer, so a patch only keeps its state.
    /// </summary>
    public class MapPatch
    {
        public const int Dimensions = 4;

        public static bool BordersEnabled { get; private set; }
        public static bool TradeRoutesEnabled { get; private set; }
        private static bool roadsEnabled;
        private static bool gridEnabled;

        private static MapPatch[,] patches = new MapPatch[0, 0];

        public readonly SPos TopLeft;
        public bool Invalid = true;
        public bool ShowGrid;

        private MapPatch(SPos topLeft)
        {
            TopLeft = topLeft;
            ShowGrid = gridEnabled;
        }

        public static void InitForMap(SMap map)
        {
            patches = new MapPatch[map.PatchHeight, map.PatchWidth];
            for (int y = 0; y < map.PatchHeight; ++y)
                for (int x = 0; x < map.PatchWidth; ++x)
                    patches[y, x] = new MapPatch(new SPos(x * Dimensions, y * Dimensions));
        }

        public static SPos SquareToPatchTopLeft(SPos pos)
        {
            return new SPos(pos.X / Dimensions * Dimensions, pos.Y / Dimensions * Dimensions);
        }

        /// <summary>
        /// The patch holding pos, or null off the map.
        /// </summary>
        public static MapPatch GetPatch(SPos pos)
        {
            int px = pos.X / Dimensions;
            int py = pos.Y / Dimensions;
            if (pos.X < 0 || pos.Y < 0 || py >= patches.GetLength(0) || px >= patches.GetLength(1))
                return null;
            return patches[py, px];
        }

        /// <summary>
        /// The level of detail the patch of pos is drawn at; 0 is the finest, which is used with
        /// no camera to measure from.
        /// </summary>
        public static int GetCurrentLODLevel(SPos pos)
        {
            return 0;
        }

        public void Invalidate()
        {
            Invalid = true;
        }

        public static void Invalidate(List<SPos> hexes)
        {
            foreach (SPos h in hexes)
            {
                MapPatch p = GetPatch(h);
                if (p != null)
                    p.Invalidate();
            }
        }

        public static void InvalidateAll()
        {
            foreach (MapPatch p in patches)
                p.Invalidate();
        }

        /// <summary>
        /// Marks the patch of pos for a rebuild without dropping the cached heights of its hexes.
        /// </summary>
        public static void InvalidateDelayed(SPos pos)
        {
            MapPatch p = GetPatch(pos);
            if (p != null)
                p.Invalidate();
        }

        public static void SetGridEnabled(bool enabled)
        {
            gridEnabled = enabled;
            foreach (MapPatch p in patches)
                p.ShowGrid = enabled;
        }

        public static void SetBordersEnabled(bool enabled)
        {
            BordersEnabled = enabled;
            InvalidateAll();
        }

        public static void SetRoadsEnabled(bool enabled)
        {
            roadsEnabled = enabled;
            InvalidateAll();
        }

        public static void SetTradeRoutesEnabled(bool enabled)
        {
            TradeRoutesEnabled = enabled;
            InvalidateAll();
        }
    }
}
