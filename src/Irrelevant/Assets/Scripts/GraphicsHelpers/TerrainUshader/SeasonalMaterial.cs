using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers.TerrainUshader
{
    /// <summary>
    /// Materials that look different in each season: registering one with its four seasonal
    /// textures lets ChangeSeasonAll swap them all at once.
    /// </summary>
    public class SeasonalMaterial
    {
        private static List<SeasonalMaterial> all = new List<SeasonalMaterial>();

        public readonly Material Material;
        private readonly Texture[] textures;

        public SeasonalMaterial(Material material, Texture[] seasonTextures)
        {
            Material = material;
            textures = seasonTextures;
            all.Add(this);
        }

        public static void ChangeSeasonAll(SeasonType season)
        {
            foreach (SeasonalMaterial sm in all)
            {
                Texture t = sm.textures[(int)season];
                if (t != null)
                    sm.Material.mainTexture = t;
            }
        }
    }
}
