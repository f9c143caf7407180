// Stand-in for the Steam store SDK (see SteamTypes.cs). This file: the local user's stats and
// achievements, held in memory for the run.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamUserStats
	{
		static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
		static readonly Dictionary<string, uint> unlockTimes = new Dictionary<string, uint>();
		static readonly List<string> unlockedSinceStore = new List<string>();

		static ulong GameID { get { return (ulong)new CGameID(SteamAPI.AppID); } }

		/// <summary>The stats are at hand at once; UserStatsReceived_t follows on RunCallbacks.</summary>
		public static bool RequestCurrentStats()
		{
			if (!SteamAPI.Running)
			{
				return false;
			}
			SteamAPI.Post(new UserStatsReceived_t { m_nGameID = GameID, m_eResult = EResult.k_EResultOK, m_steamIDUser = SteamAPI.LocalUser });
			return true;
		}

		public static bool StoreStats()
		{
			if (!SteamAPI.Running)
			{
				return false;
			}
			SteamAPI.Post(new UserStatsStored_t { m_nGameID = GameID, m_eResult = EResult.k_EResultOK });
			foreach (string name in unlockedSinceStore)
			{
				SteamAPI.Post(new UserAchievementStored_t { m_nGameID = GameID, m_rgchAchievementName = name });
			}
			unlockedSinceStore.Clear();
			return true;
		}

		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = unlockTimes.ContainsKey(pchName);
			return true;
		}

		public static bool GetAchievementAndUnlockTime(string pchName, out bool pbAchieved, out uint punUnlockTime)
		{
			pbAchieved = unlockTimes.TryGetValue(pchName, out punUnlockTime);
			return true;
		}

		/// <summary>
		/// Any name is accepted and true is returned. Steam returns false for a name the app does
		/// not define, or before the stats have been received.
		/// </summary>
		public static bool SetAchievement(string pchName)
		{
			if (!unlockTimes.ContainsKey(pchName))
			{
				unlockTimes.Add(pchName, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
				unlockedSinceStore.Add(pchName);
			}
			return true;
		}

		public static bool ClearAchievement(string pchName)
		{
			unlockTimes.Remove(pchName);
			unlockedSinceStore.Remove(pchName);
			return true;
		}

		/// <summary>A stat never set reads 0.</summary>
		public static bool GetStat(string pchName, out int pData)
		{
			stats.TryGetValue(pchName, out pData);
			return true;
		}

		public static bool SetStat(string pchName, int nData)
		{
			stats[pchName] = nData;
			return true;
		}

		public static bool ResetAllStats(bool bAchievementsToo)
		{
			stats.Clear();
			if (bAchievementsToo)
			{
				unlockTimes.Clear();
				unlockedSinceStore.Clear();
			}
			return true;
		}
	}
}
