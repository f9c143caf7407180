/*
 * Implements IAchievementInterface for Steam by forwarding every call unchanged to the matching
 * SteamHelper method, so unlocks, resets, stat updates and the validity check all follow
 * SteamHelper's behaviour.
 */
using Irrelevant.Assets.Scripts.Steamwork.NET;

namespace Irrelevant.Assets.Scripts.BackendService
{
    class SteamAchievementInterface : IAchievementInterface
    {
        public void UnlockAchievement(string id)
        {
            SteamHelper.UnlockAchievement(id);
        }

        public void ResetAchievement(string id)
        {
            SteamHelper.ResetAchievement(id);
        }

        public void UpdateStat(string statID, int newValue)
        {
            SteamHelper.UpdateStat(statID, newValue);
        }

        public bool StatsAreValid()
        {
            return SteamHelper.StatsAreValid();
        }

        /// <summary>
        /// includeAchievements is passed straight through, so SteamHelper decides whether
        /// achievements are cleared along with the stats.
        /// </summary>
        public void ResetStatsAndAchievements(bool includeAchievements)
        {
            SteamHelper.ResetStatsAndAchievements(includeAchievements);
        }
    }
}
