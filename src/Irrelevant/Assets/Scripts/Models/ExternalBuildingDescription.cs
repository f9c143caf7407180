/*
 * Keeps one shared description per prefab name, and loads that name's GameObject from Resources
 * only when GetPrefab is first called.
 */
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Models
{
    class ExternalBuildingDescription
    {
        public string PrefabName;
        GameObject prefab;

        ExternalBuildingDescription(string pfName)
        {
            PrefabName = pfName;
        }

        /// <summary>
        /// Static registry searched linearly by exact name; entries are never removed, so each name
        /// keeps one instance.
        /// </summary>
        static  List<ExternalBuildingDescription> descriptions = new List<ExternalBuildingDescription>();

        public GameObject GetPrefab()
        {
            // A failed load leaves prefab null, so the next call tries loading again.
            if (prefab == null)
            {
                prefab = Resources.Load(PrefabName) as GameObject;
                if(prefab == null)
                {
                    MyDebug.Error("Resources", "Unable to load ext building prefab " + PrefabName);
                }
            }
            return prefab;
        }

        public static ExternalBuildingDescription GetDescriptionPrefabName(string pfName)
        {
            // Returns the matching entry, or registers a new one.
            var exx = descriptions.Find(x => x.PrefabName == pfName);
            if(exx == null)
            {
                exx = new ExternalBuildingDescription(pfName);
                descriptions.Add(exx);
            }
            return exx;
        }
    }
}
