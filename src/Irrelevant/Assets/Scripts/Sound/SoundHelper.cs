using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    /// <summary>
    /// Picks the marching and galloping sounds for a body of soldiers by its size and pace, and
    /// keeps the lasting world sounds' loudness in step with the camera.
    /// </summary>
    internal static class SoundHelper
    {
        public static void ClearForNewGame()
        {
            DynamicSoundSource.Active.Clear();
        }

        public static void UpdateDynamicSounds()
        {
            foreach (DynamicSoundSource s in DynamicSoundSource.Active)
                s.Volume = WorldVolume(s.Pos);
        }

        /// <summary>Loudness of a world sound: it falls off linearly with distance from the camera, to nothing at MaxAudibleDistance, times the master and effects volumes.</summary>
        public static float WorldVolume(Vector3 pos)
        {
            Transform cam = CameraController.Instance != null ? CameraController.CameraTransform : null;
            PlayerSettings settings = PlayerSettings.Instance;
            float volume = settings == null ? 1f : settings.MasterVolume * settings.SFXVolume;
            float dist = cam == null ? 0f : (pos - cam.position).magnitude;
            return SoundManager.Muted ? 0f : Mathf.Clamp01(1f - dist / DynamicSoundSource.MaxAudibleDistance) * volume;
        }

        /// <summary>Small under 20 soldiers, Medium under 60, else Large.</summary>
        static string SizeBand(int num)
        {
            return num < 20 ? "Small" : num < 60 ? "Medium" : "Large";
        }

        /// <summary>"FootWalkSmall", "FootRunLarge"...; null for a pace that has no marching sound.</summary>
        public static string GetFootSoundName(int num, AnimSet.AnimAction speed)
        {
            switch (speed)
            {
                case AnimSet.AnimAction.Walk:
                case AnimSet.AnimAction.WalkShielded:
                    return "FootWalk" + SizeBand(num);
                case AnimSet.AnimAction.Jog:
                case AnimSet.AnimAction.Run:
                case AnimSet.AnimAction.Charge:
                    return "FootRun" + SizeBand(num);
            }
            return null;
        }

        /// <summary>"CavalryWalkSmall", "CavalryGallopLarge"...; null for a pace that has no hoof sound.</summary>
        public static string GetCavSoundName(int num, AnimSet.AnimAction speed)
        {
            switch (speed)
            {
                case AnimSet.AnimAction.Walk:
                case AnimSet.AnimAction.WalkShielded:
                    return "CavalryWalk" + SizeBand(num);
                case AnimSet.AnimAction.Jog:
                    return "CavalryTrot" + SizeBand(num);
                case AnimSet.AnimAction.Run:
                case AnimSet.AnimAction.Charge:
                    return "CavalryGallop" + SizeBand(num);
            }
            return null;
        }
    }
}
