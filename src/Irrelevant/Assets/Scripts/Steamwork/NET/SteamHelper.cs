using UnityEngine;
using Steamworks;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Steamwork.NET
{
    /// <summary>
    /// Caches the app and player ids and keeps stats in step with Steam. Every stat write only sets
    /// m_bStoreStats; Update does the actual store.
    /// </summary>
    public static class SteamHelper
    {
        public static CGameID GameID;
        public static CSteamID PlayerID;

        private static bool m_bRequestedStats;
        private static bool m_bStatsValid;
        private static bool m_bStoreStats;
        
        private static Callback<UserStatsReceived_t> m_UserStatsReceived;
        private static Callback<UserStatsStored_t> m_UserStatsStored;
        private static Callback<UserAchievementStored_t> m_UserAchievementStored;

        private static Dictionary<string, int> api;

               
        /// <summary>
        /// Returns early if Steam is not up, leaving GameID and PlayerID unset, and every other
        /// member then depends on the SteamManager.Initialized guard.
        /// </summary>
        public static void Initialize()
        {


            if(!SteamManager.Initialized)
            {
                return;
            }

            GameID = new CGameID(SteamUtils.GetAppID());
            PlayerID = SteamUser.GetSteamID();

            m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
            m_UserStatsStored = Callback<UserStatsStored_t>.Create( OnUserStatsStored);
            m_UserAchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
            
            m_bRequestedStats = false;
            m_bStatsValid = false;

            CheckDLC();
        }

        /// <summary>
        /// Intended to be called each frame. Stats are requested until the request is accepted, and
        /// writes are held back until OnUserStatsReceived sets m_bStatsValid.
        /// </summary>
        public static void Update()
        {
            if (!SteamManager.Initialized)
            {
                return;
            }

            // Get info from Steam
            if (!m_bRequestedStats)
            {
                // Is Steam Loaded? if no, can't get stats, done
                if (!SteamManager.Initialized)
                {
                    m_bRequestedStats = true;                    
                    return;
                }

                // If yes, request our stats
                bool bSuccess = SteamUserStats.RequestCurrentStats();

                // This function should only return false if we weren't logged in, and we already checked that.
                // But handle it being false again anyway, just ask again later.
                m_bRequestedStats = bSuccess;
            }

            if (!m_bStatsValid)
            {
                return;
            }            

            // Store Stats
            if (m_bStoreStats)
            {
                // already set any achievements in UnlockAchievement

                // set stats - not requried to do this, but can see thorugh steam we set new one
                bool bSuccess = SteamUserStats.StoreStats();

                // If this failed, we never sent anything to the server, try
                // again later.
                m_bStoreStats = !bSuccess;
            }
        }

        /// <summary>
        /// Ignored until stats have loaded, so early unlocks are dropped rather than queued.
        /// </summary>
        public static void UnlockAchievement(string achievementID)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                return;
            }

            // Mark as completed
            SteamUserStats.SetAchievement(achievementID);
            m_bStoreStats = true;
        }

        public static void ResetAchievement(string achievementID)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                return;
            }
            SteamUserStats.ClearAchievement(achievementID);
            m_bStoreStats = true;
        }

        public static void ResetStatsAndAchievements(bool includeAchievements)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                return;
            }
            
            // The bool decides whether achievements are cleared along with stats.
            SteamUserStats.ResetAllStats(includeAchievements);
            m_bStoreStats = true;

        }


        /// <summary>
        /// Updates a given steam stat
        /// </summary>
        /// <param name="statName">the stat to update</param>
        /// <param name="newValue">the stats new value</param>
        public static void UpdateStat(string statName, int newValue)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                return;
            }

            SteamUserStats.SetStat(statName, newValue);
            m_bStoreStats = true;
        }

        public static bool StatsAreValid()
        {
            return m_bStatsValid;
        }


        /// <summary>
        /// checks if the user has the DLC owned with the passed name, if not, returns false
        /// </summary>
        /// <param name="name">the name of the DLC</param>
        /// <returns></returns>
        public static bool HasDLC(string name)
        {
            // Only the two names below are known. Any other name logs an error and returns false,
            // and installed state is what gets checked.
            AppId_t dlcId;

            switch(name)
            {
                case "Genghis": dlcId = new AppId_t(919720);
                    break;
                case "Three Kingdoms": dlcId = new AppId_t(1089620);
                    break;
                default:
                    MyDebug.Error("Steam", "Querying for unknown DLC " + name);
                    return false;
            }

            return SteamApps.BIsDlcInstalled(dlcId);
            
        }


        /// <summary>
        /// Walks the DLC list but keeps none of the data it reads.
        /// </summary>
        private static void CheckDLC()
        {
            int count = SteamApps.GetDLCCount();

            for (int i = 0; i < count; i++)
            {
                AppId_t dlcId;
                bool available;
                string name;
                SteamApps.BGetDLCDataByIndex(i, out dlcId, out available, out name, 1000);
            }
        }


        private static void OnUserStatsReceived(UserStatsReceived_t pCallback)
        {
            if (!SteamManager.Initialized)
            {
                return;
            }


            // we may get callbacks for other games' stats arriving, ignore them
            if ((ulong)GameID == pCallback.m_nGameID)
            {
                if (EResult.k_EResultOK == pCallback.m_eResult)
                {
                    m_bStatsValid = true;

                    // load achievements
                    foreach (Scripts.CoreGame.Achievement ach in CoreGame.Achievement.Achievements)
                    {
                        // Writes straight into each achievement object. A failed read leaves the
                        // out values as the call returns them.
                        SteamUserStats.GetAchievement(ach.ID, out ach.Achieved);

                        if (ach.ProgressStatName != null)
                        {
                            SteamUserStats.GetStat(ach.ProgressStatName, out ach.Progress);
                        }
                    }
                }
            }
        }



        private static void OnUserStatsStored(UserStatsStored_t pCallback)
        {
            // we may get callbacks for other games' stats arriving, ignore them
            if ((ulong)GameID == pCallback.m_nGameID)
            {
                // Only InvalidParam triggers a reload. Other failures leave m_bStoreStats cleared,
                // so they are not retried.
                if (EResult.k_EResultInvalidParam == pCallback.m_eResult)
                {   // One or more stats we set broke a constraint. They've been reverted,
                    // and we should re-iterate the values now to keep in sync.
                    // Fake up a callback here so that we re-load the values.
                    UserStatsReceived_t callback = new UserStatsReceived_t();
                    callback.m_eResult = EResult.k_EResultOK;
                    callback.m_nGameID = (ulong)GameID;
                    OnUserStatsReceived(callback);
                }
            }
        }

        private static void OnAchievementStored(UserAchievementStored_t pCallback)
        {
            // we may get callbacks for other games' stats arriving, ignore them
            if ((ulong)GameID == pCallback.m_nGameID)
            {
                // A max progress of 0 means an actual unlock, not a progress notification, so only
                // then is the local Achieved flag refreshed.
                if (0 == pCallback.m_nMaxProgress)
                {
                    uint time;
                    bool ret;

                    SteamUserStats.GetAchievementAndUnlockTime(pCallback.m_rgchAchievementName, out ret, out time);

                    CoreGame.Achievement stored = CoreGame.Achievement.GetFromID(pCallback.m_rgchAchievementName);
                    if (stored != null)
                    {
                        stored.Achieved = ret;
                    }

                }
            }
        }
        

    }
}
