using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment
{
    /// <summary>
    /// Keeps the scenery items (trees and the like) that avatars show, grouped by owner ID
    /// (GetNextID). Far from the camera only the items seen from that far stay shown; every
    /// item shows the look of the current season.
    /// </summary>
    public static class EnvironmentManager
    {
        private static Dictionary<int, List<ItemPlacement>> shown = new Dictionary<int, List<ItemPlacement>>();
        private static int nextID;
        private static Camera camera;

        public static SeasonType Season { get; private set; }

        public static void Init(Camera cam)
        {
            camera = cam;
            shown.Clear();
        }

        public static int GetNextID()
        {
            return ++nextID;
        }

        public static void OwnerDestroyed(int ownerID)
        {
            shown.Remove(ownerID);
        }

        /// <summary>
        /// Shows the owner's items that are seen from the squared distance given, and no others;
        /// true when any is shown.
        /// </summary>
        public static bool ResetItemsForMinViewDistance(int ownerID, List<ItemPlacement> items, float minViewDistanceSquared)
        {
            List<ItemPlacement> list = items.FindAll(x => x.Item != null && x.Item.ViewDistance * x.Item.ViewDistance >= minViewDistanceSquared);
            if (list.Count == 0)
            {
                shown.Remove(ownerID);
                return false;
            }
            shown[ownerID] = list;
            return true;
        }

        public static void SetSeason(SeasonType season)
        {
            Season = season;
        }

        /// <summary>
        /// Hides the items that the camera has moved too far from to see.
        /// </summary>
        public static void Update()
        {
            if (camera == null)
                return;
            Vector3 camPos = camera.transform.position;
            foreach (List<ItemPlacement> list in shown.Values)
                list.RemoveAll(x => (x.Pos - camPos).sqrMagnitude > x.Item.ViewDistance * x.Item.ViewDistance);
        }
    }
}
