/*
 * Wraps the rail SDK in static state for player identity, achievements, stats and text filtering.
 * Initialize starts the SDK, reads the player, registers the two receive handlers and requests
 * achievements and stats; Update pumps SDK events, and that is when those handlers run. The
 * unlock, reset and stat methods do nothing until both halves have arrived. Otherwise they only
 * mark that a store is needed, and Update then sends one store for everything changed since the
 * last one.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using rail;

namespace Irrelevant.Assets.Scripts.BackendService
{
    /// <summary>
    /// Static wrapper over the WeGame (rail) SDK. Initialize must run once before Update; Update must
    /// run every frame so that SDK events reach the handlers registered through RegisterCallback.
    /// Stat and achievement writes are held back until both have been received, then stored by
    /// Update.
    /// </summary>
    static class WeGameManager
    {
        /// <summary>
        /// Set only after the SDK starts; if it fails, the achievement and stat handles stay null
        /// and the received flags stay false, so every write method returns early.
        /// </summary>
        public static bool Initialized;
        public static RailID PlayerID;
        public static string PlayerName;

        private static IRailPlayerAchievement achievements;
        private static IRailPlayerStats stats;
        private static bool achievementsReceived;
        private static bool statsReceived;
        /// <summary>
        /// Set by any write and cleared when Update sends the store, so several writes in one frame
        /// lead to a single store.
        /// </summary>
        private static bool needToStore;

        public static void Initialize()
        {
            if (!rail_api.RailInitialize())
            {
                MyDebug.Error("Rail", "Failed to initialize WeGame");
                return;
            }
            Initialized = true;

            IRailPlayer player = rail_api.RailFactory().RailPlayer();
            PlayerID = player.GetRailID();
            string name;
            // The name is empty when the SDK cannot give it.
            PlayerName = player.GetPlayerName(out name) == RailResult.Success ? name : string.Empty;

            // The handlers are registered before the requests below are sent; they run later, from
            // RailFireEvents in Update.
            RegisterCallback(RAILEventID.kPlayerAchievementReceived, OnAchievementsReceived);
            RegisterCallback(RAILEventID.kPlayerStatsReceived, OnStatsReceived);
            achievements = rail_api.RailFactory().RailAchievementHelper().CreatePlayerAchievement(PlayerID);
            stats = rail_api.RailFactory().RailStatisticHelper().CreatePlayerStats(PlayerID);
            achievements.AsyncRequestAchievement(string.Empty);
            stats.AsyncRequestStats(string.Empty);
        }

        public static void Update()
        {
            // Dispatches queued SDK events; OnAchievementsReceived and OnStatsReceived run from
            // here.
            rail_api.RailFireEvents();

            // needToStore is set only after StatsAreValid has passed, and the flags are never
            // cleared, so the second test holds whenever the first does.
            if (needToStore && StatsAreValid())
            {
                needToStore = false;
                achievements.AsyncStoreAchievement(string.Empty);
                stats.AsyncStoreValues(string.Empty);
            }
        }

        public static void OnApplicationQuit()
        {
            rail_api.RailFinalize();
            Initialized = false;
        }

        public static void RegisterCallback(RAILEventID eventID, RailEventCallBackHandler handler)
        {
            rail_api.RegisterCallback(eventID, handler);
        }

        public static bool StatsAreValid()
        {
            return achievementsReceived && statsReceived;
        }

        /// <summary>
        /// Ignored until stats have been received, as with the other services.
        /// </summary>
        public static void UnlockAchievement(string id)
        {
            if (!StatsAreValid())
            {
                return;
            }
            achievements.MakeAchievement(id);
            needToStore = true;
        }

        public static void ResetAchievement(string id)
        {
            if (!StatsAreValid())
            {
                return;
            }
            achievements.CancelAchievement(id);
            needToStore = true;
        }

        public static void UpdateStat(string statName, int newValue)
        {
            if (!StatsAreValid())
            {
                return;
            }
            stats.SetValue(statName, newValue);
            needToStore = true;
        }

        public static void ResetStatsAndAchievements(bool includeAchievements)
        {
            if (!StatsAreValid())
            {
                return;
            }
            stats.ResetAllStats();
            if (includeAchievements)
            {
                achievements.CancelAllAchievements();
            }
            needToStore = true;
        }

        /// <summary>
        /// The platform's filter replaces offensive terms; the text is returned unchanged if it
        /// fails.
        /// </summary>
        public static string GetCensoredText(string text)
        {
            RailDirtyWordsCheckResult result = new RailDirtyWordsCheckResult();
            if (rail_api.RailFactory().RailUtils().DirtyWordsFilter(text, true, result) != RailResult.Success)
            {
                return text;
            }
            return result.content;
        }

        private static void OnAchievementsReceived(RAILEventID eventID, EventBase data)
        {
            // On failure the flag stays false, so every write stays ignored.
            if (data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Failed to get achievements " + data.result);
                return;
            }
            achievementsReceived = true;
            LoadAchievements();
        }

        private static void OnStatsReceived(RAILEventID eventID, EventBase data)
        {
            if (data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Failed to get stats " + data.result);
                return;
            }
            statsReceived = true;
            LoadAchievements();
        }

        /// <summary>
        /// Copies the platform's state into each Achievement once both halves have arrived.
        /// </summary>
        private static void LoadAchievements()
        {
            // Both handlers call this, and only the second arrival, when both flags are true,
            // copies anything.
            if (!StatsAreValid() || Achievement.Achievements == null)
            {
                return;
            }
            foreach (Achievement ach in Achievement.Achievements)
            {
                // Writes straight into the Achievement's fields through out parameters; Progress
                // is read only for achievements tied to a stat.
                achievements.HasAchieved(ach.ID, out ach.Achieved);
                if (ach.ProgressStatName != null)
                {
                    stats.GetValue(ach.ProgressStatName, out ach.Progress);
                }
            }
        }
    }
}
