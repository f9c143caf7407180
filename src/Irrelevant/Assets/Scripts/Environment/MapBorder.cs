using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.Environment
{
    /// <summary>
    /// The lines drawn along the borders between players' lands: the hexes that have a neighbour
    /// of another owner (ControlMap.HasExternalBorder), found again by Regenerate whenever land
    /// changes hands.
    /// </summary>
    public static class MapBorder
    {
        private static SMap map;

        public static List<SPos> BorderHexes { get; private set; }

        public static void InitForMap(SMap newMap)
        {
            map = newMap;
            BorderHexes = new List<SPos>();
        }

        public static void Regenerate()
        {
            BorderHexes = new List<SPos>();
            if (map == null)
                return;
            for (int y = 0; y < map.Height; ++y)
            {
                for (int x = 0; x < map.Width; ++x)
                {
                    SPos p = new SPos(x, y);
                    if (ControlMap.OwnerIndex(p) != -1 && ControlMap.HasExternalBorder(p))
                        BorderHexes.Add(p);
                }
            }
        }
    }
}
