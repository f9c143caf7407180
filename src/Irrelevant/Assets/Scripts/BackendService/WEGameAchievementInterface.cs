/*
 * Implements the achievement and stats interface for WeGame by passing every call, with its
 * arguments unchanged, to the static WeGameManager. The class keeps no state of its own, so any
 * rules on call order or validity come from WeGameManager.
 */
using UnityEngine;

using Galaxy.Api;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.BackendService
{
    class WEGameAchievementInterface : IAchievementInterface
	{
		public WEGameAchievementInterface()
        {
        }

        public void UnlockAchievement(string id)
        {
            WeGameManager.UnlockAchievement(id);
        }

        public void ResetAchievement(string id)
        {
            WeGameManager.ResetAchievement(id);
        }

        public void UpdateStat(string statID, int newValue)
        {
            WeGameManager.UpdateStat(statID, newValue);
        }
        public bool StatsAreValid()
        {
            return WeGameManager.StatsAreValid();
        }
        public void ResetStatsAndAchievements(bool includeAchievements)
        {
            WeGameManager.ResetStatsAndAchievements(includeAchievements);
        }
    }
}
