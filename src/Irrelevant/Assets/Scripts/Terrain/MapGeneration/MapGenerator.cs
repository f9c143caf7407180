using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// Makes a random map from a climate set and a map type. A smooth random height field
    /// (several octaves of value noise, drawn from the seed) is cut by share into sea, lowland,
    /// hills and mountains; a second field puts forest on part of the lowland; sea next to land
    /// becomes coast. The climates run in equal bands from north to south.
    /// </summary>
    public static class MapGenerator
    {
        public class GeneratedMapData
        {
            public SMap Map;
        }

        public static GeneratedMapData GenerateMap(int width, int height, MapGenerationData.ClimateSet climateSet, MapGenerationData.MapType mapType, int seed, bool fastCoast)
        {
            // A seed of 0 means no seed was chosen, so one is drawn from the game's random source.
            if (seed == 0)
                seed = (int) CoreGame.GameController.GameRandom.Next();
            Random rand = new Random(seed);
            float[,] heights = Noise(width, height, rand);
            float[,] woods = Noise(width, height, rand);

            float waterCut = Quantile(heights, mapType.WaterShare);
            float hillCut = Quantile(heights, mapType.HillLevel);
            float mountainCut = Quantile(heights, mapType.MountainLevel);
            float forestCut = Quantile(woods, mapType.ForestShare);

            bool[,] water = new bool[height, width];
            for (int y = 0; y < height; ++y)
                for (int x = 0; x < width; ++x)
                    water[y, x] = heights[y, x] < waterCut;
            if (!fastCoast)
                RemoveLoneHexes(water, width, height);

            SMap map = new SMap(width, height);
            map.Name = "Random " + mapType.ID + " " + climateSet.ID + " " + seed;
            for (int y = 0; y < height; ++y)
            {
                ClimateType ct = climateSet.Climates[(height - 1 - y) * climateSet.Climates.Count / height];
                for (int x = 0; x < width; ++x)
                {
                    TerrainType tt;
                    if (water[y, x])
                        tt = mapType.Coast != null && TouchesLand(water, x, y, width, height) ? mapType.Coast : mapType.Sea;
                    else if (heights[y, x] >= mountainCut)
                        tt = mapType.Mountains;
                    else if (heights[y, x] >= hillCut)
                        tt = mapType.Hills;
                    else if (woods[y, x] < forestCut)
                        tt = mapType.Forest;
                    else
                        tt = mapType.Land;
                    map.SetClimate(x, y, ct.Index);
                    map.SetTerrain(x, y, ct.TerrainTypes[tt.Index].Index);
                }
            }
            return new GeneratedMapData { Map = map };
        }

        /// <summary>
        /// Value noise in [0, 1): random values on coarse grids, smoothly blended, four octaves
        /// each half the size and weight of the last.
        /// </summary>
        private static float[,] Noise(int width, int height, Random rand)
        {
            float[,] result = new float[height, width];
            float weight = 1f;
            for (int cell = 16; cell >= 2; cell /= 2, weight /= 2f)
            {
                int gw = width / cell + 2;
                int gh = height / cell + 2;
                float[,] grid = new float[gh, gw];
                for (int j = 0; j < gh; ++j)
                    for (int i = 0; i < gw; ++i)
                        grid[j, i] = (float)rand.NextDouble();
                for (int y = 0; y < height; ++y)
                {
                    float fy = (float)y / cell;
                    int j = (int)fy;
                    float ty = Smooth(fy - j);
                    for (int x = 0; x < width; ++x)
                    {
                        float fx = (float)x / cell;
                        int i = (int)fx;
                        float tx = Smooth(fx - i);
                        float top = grid[j, i] + (grid[j, i + 1] - grid[j, i]) * tx;
                        float bottom = grid[j + 1, i] + (grid[j + 1, i + 1] - grid[j + 1, i]) * tx;
                        result[y, x] += weight * (top + (bottom - top) * ty);
                    }
                }
            }
            return result;
        }

        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The value below which the given share of the field lies.
        /// </summary>
        private static float Quantile(float[,] field, float share)
        {
            List<float> values = new List<float>(field.Length);
            foreach (float v in field)
                values.Add(v);
            values.Sort();
            if (share <= 0f)
                return float.MinValue;
            if (share >= 1f)
                return float.MaxValue;
            return values[(int)(share * values.Count)];
        }

        /// <summary>
        /// Turns a single hex of water among land into land, and a single hex of land among water
        /// into water.
        /// </summary>
        private static void RemoveLoneHexes(bool[,] water, int width, int height)
        {
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    List<SPos> neighbours = new SPos(x, y).Neighbours(width, height);
                    if (neighbours.TrueForAll(n => water[n.Y, n.X] != water[y, x]))
                        water[y, x] = !water[y, x];
                }
            }
        }

        private static bool TouchesLand(bool[,] water, int x, int y, int width, int height)
        {
            return new SPos(x, y).Neighbours(width, height).Exists(n => !water[n.Y, n.X]);
        }
    }
}
