/*
 * Backend for unlocking or resetting achievements by string ID, setting integer stats, and
 * checking or resetting stats.
 */
namespace Irrelevant.Assets.Scripts.BackendService
{
	internal interface IAchievementInterface
	{
		void UnlockAchievement(string id);

		void ResetAchievement(string id);

		void UpdateStat(string statID, int newValue);

		bool StatsAreValid();

		void ResetStatsAndAchievements(bool includeAchievements);
	}
}
