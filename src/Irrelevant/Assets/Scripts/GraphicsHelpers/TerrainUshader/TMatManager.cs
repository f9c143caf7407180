using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers.TerrainUshader
{
    /// <summary>
    /// The terrain materials: one per terrain type, loaded from Resources/Terrain/Materials/&lt;ID&gt;
    /// (a blank material where there is none), which the map patches draw with.
    /// </summary>
    public static class TMatManager
    {
        private static Dictionary<TerrainType, Material> materials = new Dictionary<TerrainType, Material>();

        public static void Init()
        {
            materials.Clear();
            foreach (TerrainType tt in TerrainType.AllTypes)
            {
                Material m = Resources.Load("Terrain/Materials/" + tt.ID, typeof(Material)) as Material;
                materials[tt] = m ?? new Material(Shader.Find("Diffuse"));
            }
        }
    }
}
