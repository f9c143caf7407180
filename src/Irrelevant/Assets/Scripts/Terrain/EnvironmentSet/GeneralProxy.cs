using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A place for one of several models. Replacements are prefab paths under Resources, where
    /// {Style} stands for the ID of the architectural style.
    /// </summary>
    public class GeneralProxy : ProxyDescription
    {
        public List<string> Replacements = new List<string>();

        protected override bool ReadAttribute(XMLAttribute a)
        {
            if (a.name != "Replacements")
                return false;
            Replacements = SplitList(a.value);
            return true;
        }

        public GameObject GetRandomReplacement(FastRandom rand, ArchitecturalStyle arch)
        {
            return PickPrefab(Replacements, rand, arch);
        }

        protected static GameObject PickPrefab(List<string> paths, FastRandom rand, ArchitecturalStyle arch)
        {
            if (paths.Count == 0)
                return null;
            string path = paths[rand.Range(paths.Count)].Replace("{Style}", arch.ID);
            return Resources.Load(path, typeof(GameObject)) as GameObject;
        }
    }
}
