/*
 * Describes a particle effect placeholder read from data and creates its object at a world
 * position. ReadAttribute reads Use, Prefab and Sound and leaves every other attribute unhandled.
 * Create loads the prefab from Resources on each call.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A particle effect, such as chimney smoke, with the sound it makes; Use says when it shows.
    /// </summary>
    public class ParticleProxy : ProxyDescription
    {
        public enum EffectUse
        {
            Always,
            Destroyed
        }

        /// <summary>
        /// Stays at Always, the enum's first value, when the data gives no Use.
        /// </summary>
        public EffectUse Use;
        public string Prefab;
        public string SoundName;

        protected override bool ReadAttribute(XMLAttribute a)
        {
            switch (a.name)
            {
                // Enum.Parse here is case-sensitive and throws for any value other than Always or
                // Destroyed.
                case "Use": Use = (EffectUse)System.Enum.Parse(typeof(EffectUse), a.value); return true;
                case "Prefab": Prefab = a.value; return true;
                case "Sound": SoundName = a.value; return true;
            }
            return false;
        }

        public GameObject Create(Vector3 pos)
        {
            // When Prefab is not set, or fails to load, an empty object named after the
            // placeholder is made instead of failing.
            GameObject prefab = Prefab != null ? Resources.Load(Prefab, typeof(GameObject)) as GameObject : null;
            GameObject go = prefab != null ? (GameObject)Object.Instantiate(prefab, pos, Quaternion.identity) : new GameObject(PrefabName);
            // Setting the position again also places the empty object, which Instantiate did not
            // create.
            go.transform.position = pos;
            return go;
        }
    }
}
