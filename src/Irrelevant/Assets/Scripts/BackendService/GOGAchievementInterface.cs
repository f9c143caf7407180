/*
 * Implements the achievement interface on GOG Galaxy's stats API. Each write sets or clears a
 * value through GalaxyInstance.Stats() and then calls GOGManager.StoreStatsAndAchievements, so
 * every edit is stored right away. Exceptions from either call are caught and logged under the
 * "GOG" tag instead of being thrown, so callers get no failure signal.
 */
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.BackendService
{
    class GOGAchievementInterface : IAchievementInterface
    {
        public GOGAchievementInterface()
        {
        }

        /// <summary>
        /// Unlock an Achievement
        /// </summary>
        /// <param name="id">The ID of the achievement</param>
        public void UnlockAchievement(string id)
        {
            try
            {
                // If SetAchievement throws, StoreStatsAndAchievements is skipped and only the log
                // entry remains.
                Galaxy.Api.GalaxyInstance.Stats().SetAchievement(id);
                GOGManager.StoreStatsAndAchievements();
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown unlocking achievement " + id + " " + e.ToString());
            }
        }

        /// <summary>
        /// Reset an Achievement
        /// </summary>
        /// <param name="id">The ID of the achievement</param>
        public void ResetAchievement(string id)
        {
            try
            {
                Galaxy.Api.GalaxyInstance.Stats().ClearAchievement(id);
                GOGManager.StoreStatsAndAchievements();
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception reseting achievements " + e.ToString());
            }
        }

        /// <summary>
        /// Update a stat value.
        /// </summary>
        public void UpdateStat(string statID, int newValue)
        {
            try
            {
                // Writes an integer stat, passing statID to Galaxy exactly as given.
                Galaxy.Api.GalaxyInstance.Stats().SetStatInt(statID, newValue);
                GOGManager.StoreStatsAndAchievements();

            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown updating stat " + statID + " " + e.ToString());
            }
        }

        /// <summary>
        /// See whether the stats have been retrieved from GOG.
        /// </summary>
        public bool StatsAreValid()
        {
            // BackEndManager's debug commands refuse to run until this is true.
            return GOGManager.StatsRetrieved;
        }



        public void ResetStatsAndAchievements( bool includeAchievements)
        {
            try
            {
               // Resets through Galaxy and then stores the result in the same way as the
               // single-value writes above.
               Galaxy.Api.GalaxyInstance.Stats().ResetStatsAndAchievements();
                GOGManager.StoreStatsAndAchievements();
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown resetting stats and achievements " + e.ToString());
            }
        }

    }
}
