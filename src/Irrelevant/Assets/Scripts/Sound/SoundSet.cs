using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    /// <summary>
    /// Sounds placed in the world, named by sound set. Nothing is played here: the last request,
    /// where it was, when it is due and how loud it is heard, are kept for the callers and the
    /// tests that read them.
    /// </summary>
    internal static class SoundSet
    {
        public static string LastPlayed { get; private set; }
        public static Vector3 LastPosition { get; private set; }
        public static float LastDelay { get; private set; }
        public static float LastVolume { get; private set; }
        public static int PlayCount { get; private set; }

        public static void Play(string setName, Vector3 pos)
        {
            PlayDelayed(setName, pos, 0f, 1f);
        }

        /// <summary>A sound due after delay seconds, at the given volume as the camera hears it with the effects volume; unnamed sounds and a muted game play nothing.</summary>
        public static void PlayDelayed(string setName, Vector3 pos, float delay, float volume)
        {
            if (SoundManager.Muted || string.IsNullOrEmpty(setName) || volume <= 0f)
                return;
            LastPlayed = setName;
            LastPosition = pos;
            LastDelay = delay;
            LastVolume = volume * SoundHelper.WorldVolume(pos);
            PlayCount++;
        }
    }
}
