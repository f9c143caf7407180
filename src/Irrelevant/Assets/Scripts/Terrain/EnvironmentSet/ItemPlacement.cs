using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain.EnvironmentSet
{
    /// <summary>
    /// A piece of scenery to show at a place in the world (EnvironmentManager).
    /// </summary>
    public class ItemPlacement
    {
        public readonly EnvironmentItemType Item;
        public readonly Vector3 Pos;
        public readonly Quaternion Rotation;

        public ItemPlacement(EnvironmentItemType item, Vector3 pos, Quaternion rotation)
        {
            Item = item;
            Pos = pos;
            Rotation = rotation;
        }
    }
}
