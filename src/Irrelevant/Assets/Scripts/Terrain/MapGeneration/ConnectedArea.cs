using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// One connected region of the map, such as a sea or a lake: the hexes whose entry in an area
    /// map holds its ID.
    /// </summary>
    public class ConnectedArea
    {
        public readonly int ID;

        public ConnectedArea(int id)
        {
            ID = id;
        }

        public List<SPos> GetHexes(SMap map, int[,] areaMap)
        {
            List<SPos> hexes = new List<SPos>();
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                    if (areaMap[y, x] == ID)
                        hexes.Add(new SPos(x, y));
            return hexes;
        }
    }
}
