using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A placeholder object of a model together with what it stands for.
    /// </summary>
    public class ProxyRef
    {
        public readonly ProxyDescription Description;
        public readonly GameObject Placeholder;

        public ProxyRef(ProxyDescription description, GameObject placeholder)
        {
            Description = description;
            Placeholder = placeholder;
        }
    }
}
