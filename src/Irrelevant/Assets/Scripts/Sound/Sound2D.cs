namespace Irrelevant.Assets.Scripts.Sound
{
    /// <summary>
    /// Non-positional (interface) sounds. Nothing is played here: the last requested sound and
    /// the volume it would have had are kept for the callers and the tests that read them.
    /// </summary>
    internal static class Sound2D
    {
        public static string LastPlayed { get; private set; }

        public static float LastVolume { get; private set; }

        public static int PlayCount { get; private set; }

        /// <summary>
        /// Plays an interface sound by name at the UI volume, unless sound is muted.
        /// </summary>
        public static void PlayUI(string soundName)
        {
            if (SoundManager.Muted || string.IsNullOrEmpty(soundName))
                return;
            PlayerSettings settings = PlayerSettings.Instance;
            LastVolume = settings == null ? 1f : settings.MasterVolume * settings.UIVolume;
            LastPlayed = soundName;
            PlayCount++;
        }
    }
}
