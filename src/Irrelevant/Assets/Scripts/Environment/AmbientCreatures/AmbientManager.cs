using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
    /// <summary>
    /// Keeps the ambient creatures that avatars place around settlements and buildings, grouped
    /// by owner ID (GetNextID), and lets them wander about their places each frame.
    /// </summary>
    public static class AmbientManager
    {
        public class AmbientPlacement
        {
            public AmbientItem Item;
            public Vector3 Pos;
            public float Facing;
            /// <summary>
            /// Where the creature is now; it wanders around Pos.
            /// </summary>
            public Vector3 CurrentPos;
            public float Time;
        }

        private const float WanderRadius = 4f;
        private static Dictionary<int, List<AmbientPlacement>> owners = new Dictionary<int, List<AmbientPlacement>>();
        private static int nextID;

        public static void Init()
        {
            owners.Clear();
        }

        public static int GetNextID()
        {
            return ++nextID;
        }

        public static void CreateItems(List<AmbientPlacement> items, int ownerID)
        {
            List<AmbientPlacement> live = new List<AmbientPlacement>();
            foreach (AmbientPlacement p in items)
            {
                if (p.Item == null)
                    continue;
                p.CurrentPos = p.Pos;
                p.Time = 0f;
                live.Add(p);
            }
            owners[ownerID] = live;
        }

        public static void OwnerDestroyed(int ownerID)
        {
            owners.Remove(ownerID);
        }

        /// <summary>
        /// Moves each creature along a slow circle around its place, as fast as its kind goes.
        /// </summary>
        public static void Update(float deltaTime)
        {
            foreach (List<AmbientPlacement> list in owners.Values)
            {
                foreach (AmbientPlacement p in list)
                {
                    p.Time += deltaTime * p.Item.Speed;
                    float angle = p.Facing * Mathf.Deg2Rad + p.Time / WanderRadius;
                    p.CurrentPos = p.Pos + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * WanderRadius;
                }
            }
        }
    }
}
