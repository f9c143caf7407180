using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.EnvironmentInfo
{
    /// <summary>
    /// The placement maps of terrains: textures (Resources/Terrain/PlacementMaps/&lt;name&gt;) laid
    /// over the map the way heightmaps are, HeightMapManager.PointsPerSquare pixels to a hex and
    /// repeating, with coloured dots marking where an item such as a map resource may stand.
    /// </summary>
    public static class EnvironmentPosManager
    {
        private static Dictionary<string, Texture2D> maps = new Dictionary<string, Texture2D>();

        public static void Load()
        {
            maps.Clear();
            foreach (TerrainType tt in TerrainType.AllTypes)
            {
                string name = tt.ExternalPlacementMapName;
                if (string.IsNullOrEmpty(name) || maps.ContainsKey(name))
                    continue;
                maps[name] = Resources.Load("Terrain/PlacementMaps/" + name, typeof(Texture2D)) as Texture2D;
            }
        }

        /// <summary>
        /// Adds the console command that reads the placement maps again, after they are edited.
        /// </summary>
        public static void RegisterCommands()
        {
            CommandManager.AddCommand("ReloadPlacementMaps", "Read the terrain placement maps again\nUsage ReloadPlacementMaps", CmdReload);
        }

        private static bool CmdReload(string args, out string msg)
        {
            Load();
            int found = 0;
            foreach (Texture2D t in maps.Values)
            {
                if (t != null)
                    ++found;
            }
            msg = found + " of " + maps.Count + " placement maps found";
            return true;
        }

        /// <summary>
        /// Whether the named map has a dot of this colour in the part that falls on pos.
        /// </summary>
        public static bool HasHeightmapPlacementDot(string mapName, Color dotColor, SPos pos, int heightmapIndex)
        {
            Texture2D tex;
            if (mapName == null || !maps.TryGetValue(mapName, out tex) || tex == null)
                return false;
            Color32 want = dotColor;
            Color[] pixels = tex.GetPixels();
            int n = HeightMapManager.PointsPerSquare;
            for (int row = 0; row < n; ++row)
            {
                int y = (pos.Y * n + row) % tex.height;
                for (int col = 0; col < n; ++col)
                {
                    int x = (pos.X * n + col) % tex.width;
                    Color32 c = pixels[y * tex.width + x];
                    if (c.r == want.r && c.g == want.g && c.b == want.b)
                        return true;
                }
            }
            return false;
        }
    }
}
