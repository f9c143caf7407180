using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// Holds the soldier avatars of every unit on show, a set per unit, and once a frame decides
    /// which are near enough to the camera to be shown as models: those within the furthest level
    /// of detail distance of their model, the rest as sprites.
    /// </summary>
    public static class SoldierModelManager
    {
        static readonly Dictionary<int, AvatarBase[]> sets = new Dictionary<int, AvatarBase[]>();
        static int nextKey = 1;

        public static void InitForGame()
        {
            sets.Clear();
        }

        public static int AddAvatarSet(AvatarBase[] avatars)
        {
            int key = nextKey++;
            sets[key] = avatars;
            return key;
        }

        public static void RemoveAvatarSet(int key)
        {
            sets.Remove(key);
        }

        public static void Update()
        {
            Transform cam = CameraController.Instance != null ? CameraController.CameraTransform : null;
            foreach (AvatarBase[] set in sets.Values)
            {
                foreach (AvatarBase av in set)
                {
                    SoldierAvatar sa = av as SoldierAvatar;
                    if (sa == null)
                        continue;
                    SoldierModel model = sa.Element.Actors[0].Model;
                    float[] lods = model != null ? model.LODDistances : null;
                    float modelDistance = lods != null && lods.Length > 0 ? lods[lods.Length - 1] : float.MaxValue;
                    float dist = cam == null ? 0f : (sa.Pos - cam.position).magnitude;
                    sa.ShowAsSprite(dist > modelDistance);
                }
            }
        }
    }
}
