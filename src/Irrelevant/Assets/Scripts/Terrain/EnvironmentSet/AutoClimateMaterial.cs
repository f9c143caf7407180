using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// Climate versions of model materials: a material has one for a climate when
    /// Resources/Materials/Climate/&lt;climate ID&gt;/&lt;material name&gt; exists.
    /// </summary>
    public static class AutoClimateMaterial
    {
        private static Dictionary<string, Material> cache = new Dictionary<string, Material>();

        /// <summary>
        /// The climate's version of the material, or null when it keeps its own.
        /// </summary>
        public static Material CheckClimateMaterials(Material mat, ClimateType ct)
        {
            if (mat == null || ct == null)
                return null;
            string path = "Materials/Climate/" + ct.ID + "/" + mat.name;
            Material found;
            if (!cache.TryGetValue(path, out found))
            {
                found = Resources.Load(path, typeof(Material)) as Material;
                cache[path] = found;
            }
            return found;
        }
    }
}
