/*
 * Records where a settlement's facility stands outside the walls and which way it faces, and
 * manages its scene object. The position data is serialized, but the avatar is not and must be
 * rebuilt through CreateAvatar. CreateAvatar and ReleaseAvatar each return early when the avatar
 * is already in the state they would produce.
 */
using System;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// The map square and model of a building outside the settlement walls, e.g. a farm or mine.
    /// </summary>
    [Serializable]
    public class ExternalBuilding
    {
        public readonly Facility Facility;
        public readonly SPos Square;
        public readonly float Facing;
        [NonSerialized]
        GameObject avatar;

        ExternalBuilding() { }

        public ExternalBuilding(Facility facility, SPos square, float facing)
        {
            Facility = facility;
            Square = square;
            Facing = facing;
        }

        public bool HasAvatar { get { return avatar != null; } }

        public void CreateAvatar()
        {
            if (avatar != null) return;
            GameObject prefab = Facility.Type.GetPrefab(Facility.Settlement.Architecture);
            // Without a prefab for the settlement's architecture, an empty object named after the
            // building type's ID is made instead, so HasAvatar still turns true.
            avatar = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject(Facility.Type.ID);
            avatar.transform.position = UnitStack.GetWorldPos(Square);
            avatar.transform.rotation = Quaternion.Euler(0, Facing, 0);
        }

        public void ReleaseAvatar()
        {
            if (avatar == null) return;
            UnityEngine.Object.Destroy(avatar);
            avatar = null;
        }
    }
}
