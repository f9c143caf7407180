/*
 * Describes a banner placeholder whose prefab path can be set from data, and makes the banner
 * object for a player at a position. ReadAttribute accepts only Prefab, and Create loads that
 * prefab from Resources on each call.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A place for the owner's banner.
    /// </summary>
    public class BannerProxy : ProxyDescription
    {
        public string Prefab = "Banners/Banner";

        protected override bool ReadAttribute(XMLAttribute a)
        {
            // Returning false marks every other attribute as not read here.
            if (a.name != "Prefab")
                return false;
            Prefab = a.value;
            return true;
        }

        /// <summary>
        /// Makes the owner's banner at pos.
        /// </summary>
        public GameObject Create(Player owner, Vector3 pos)
        {
            GameObject prefab = Resources.Load(Prefab, typeof(GameObject)) as GameObject;
            // When the prefab cannot be loaded, an empty GameObject named after the placeholder is
            // made instead, so an object is always returned.
            GameObject go = prefab != null ? (GameObject)Object.Instantiate(prefab, pos, Quaternion.identity) : new GameObject(PrefabName);
            // The name adds the owner's faction ID; for example, PrefabName "Flag" with faction
            // "red" gives "Flag red".
            go.name = PrefabName + " " + owner.Faction.ID;
            go.transform.position = pos;
            return go;
        }
    }
}
