using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Sound
{
    /// <summary>
    /// Chooses the music set that plays (ambient, battle, menu), optionally the faction's own
    /// version of it, and keeps the music volume and the mute state. Nothing is played: the
    /// current set and track are kept for the callers that read them.
    /// </summary>
    internal static class SoundManager
    {
        /// <summary>Tracks per set name; a faction's own set is keyed "Set/FactionSet".</summary>
        static readonly Dictionary<string, List<string>> musicSets = new Dictionary<string, List<string>>();

        public static bool Muted { get; private set; }

        public static string CurrentSet { get; private set; }

        public static string CurrentFactionSet { get; private set; }

        public static string CurrentTrack { get; private set; }

        /// <summary>Set when the change waits for the current track to end.</summary>
        public static string PendingSet { get; private set; }

        public static float MusicVolume { get; private set; }

        /// <summary>
        /// Reads the music sets from XML/Music: &lt;Set Name="Ambient" Faction="..." Track="..."/&gt;.
        /// </summary>
        public static void LoadData()
        {
            musicSets.Clear();
            XmlHelper.ReadXmlResource("XML/Music", ReadTopLevelElement);
        }

        static bool ReadTopLevelElement(IXMLNode node)
        {
            if (node.value != "Set")
                return false;
            string key = SetKey(XmlHelper.GetAttributeValue(node, "Name"), XmlHelper.GetAttributeValue(node, "Faction"));
            List<string> tracks;
            if (!musicSets.TryGetValue(key, out tracks))
            {
                tracks = new List<string>();
                musicSets.Add(key, tracks);
            }
            tracks.Add(XmlHelper.GetAttributeValue(node, "Track"));
            return true;
        }

        public static void Initialize()
        {
            CurrentSet = null;
            CurrentFactionSet = null;
            CurrentTrack = null;
            PendingSet = null;
            MusicVolumeChanged();
        }

        static string SetKey(string setName, string factionSet)
        {
            return string.IsNullOrEmpty(factionSet) ? setName : setName + "/" + factionSet;
        }

        /// <summary>
        /// Starts a music set, the faction's own version where there is one. With playNow the
        /// set starts at once, else after the current track.
        /// </summary>
        public static void StartMusicSet(string setName, string factionSet, bool playNow, bool crossFade)
        {
            List<string> tracks;
            if (!musicSets.TryGetValue(SetKey(setName, factionSet), out tracks) && !musicSets.TryGetValue(setName, out tracks))
            {
                MyDebug.Error("Sound", "Unknown music set " + setName);
                return;
            }
            CurrentFactionSet = factionSet;
            if (playNow || CurrentTrack == null)
            {
                CurrentSet = setName;
                PendingSet = null;
                CurrentTrack = tracks.Count > 0 ? tracks[0] : null;
            }
            else
            {
                PendingSet = setName;
            }
        }

        public static void StartSetIfNotPlaying(string setName, string factionSet, bool playNow, bool crossFade = false)
        {
            if (CurrentSet == setName && CurrentFactionSet == factionSet)
                return;
            StartMusicSet(setName, factionSet, playNow, crossFade);
        }

        public static void MasterVolumeChanged()
        {
            MusicVolumeChanged();
        }

        public static void MusicVolumeChanged()
        {
            PlayerSettings settings = PlayerSettings.Instance;
            MusicVolume = settings == null ? 1f : settings.MasterVolume * settings.MusicVolume;
        }

        public static void Mute(bool mute)
        {
            Muted = mute;
        }
    }
}
