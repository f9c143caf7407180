// Stand-in for the Steam store SDK (see SteamTypes.cs). This file: start-up, the callback queue, the
// signed-in user, friends (none) and app ownership (no DLC).
// Results are queued when an API call is made and handed to the registered Callback<T> objects, and to
// the CallResult<T> bound to the call, when SteamAPI.RunCallbacks runs; that is also when a process
// notices what others on this machine did to its lobbies and sent it (SharedFolder).
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
	public static class SteamAPI
	{
		/// <summary>The name the local user signs in with (the host's option); the user's id follows from it.</summary>
		public static string UserName = Environment.UserName;

		/// <summary>Lobbies and P2P packets, shared by every process on this machine that points here; a test may point it elsewhere.</summary>
		public static string SharedFolder = Path.Combine(Environment.CurrentDirectory, "Steam");

		/// <summary>The signed-in local user: an individual account whose number is a hash (FNV-1a) of the name.</summary>
		internal static CSteamID LocalUser
		{
			get
			{
				uint account = 2166136261;
				foreach (char c in UserName)
				{
					account = (account ^ c) * 16777619;
				}
				return new CSteamID(0x0110000100000000ul | account);
			}
		}
		internal static readonly AppId_t AppID = new AppId_t(100000);

		internal static bool Running;
		static ulong lastCall;
		static readonly List<Action> queue = new List<Action>();

		/// <summary>Signs the local user in; no client or network is needed. Packets sent to the user before are dropped.</summary>
		public static bool Init()
		{
			Running = true;
			SteamNetworking.ClearInbox();
			return true;
		}

		/// <summary>Signs out: the user leaves the lobbies it is in.</summary>
		public static void Shutdown()
		{
			Running = false;
			SteamMatchmaking.LeaveAll();
			lock (queue) queue.Clear();
		}

		/// <summary>Delivers every result queued so far, in the order queued, after what other processes did since the last run.</summary>
		public static void RunCallbacks()
		{
			SteamNetworking.Poll();
			SteamMatchmaking.Poll();
			List<Action> due;
			lock (queue)
			{
				due = new List<Action>(queue);
				queue.Clear();
			}
			foreach (Action a in due)
			{
				a();
			}
		}

		internal static void Enqueue(Action a)
		{
			lock (queue) queue.Add(a);
		}

		/// <summary>Queues data for the Callback&lt;T&gt; handlers, and for the CallResult&lt;T&gt; set on the returned call.</summary>
		internal static SteamAPICall_t Post<T>(T data)
		{
			SteamAPICall_t call = new SteamAPICall_t(++lastCall);
			Enqueue(() => { Callback<T>.Dispatch(data); CallResult<T>.Dispatch(call, data); });
			return call;
		}
	}

	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		static readonly List<Callback<T>> registered = new List<Callback<T>>();
		readonly DispatchDelegate func;

		Callback(DispatchDelegate func) { this.func = func; }

		public static Callback<T> Create(DispatchDelegate func)
		{
			Callback<T> c = new Callback<T>(func);
			registered.Add(c);
			return c;
		}

		internal static void Dispatch(T data)
		{
			foreach (Callback<T> c in registered.ToArray())
			{
				c.func(data);
			}
		}
	}

	public sealed class CallResult<T>
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
		APIDispatchDelegate func;
		SteamAPICall_t call;

		CallResult(APIDispatchDelegate func) { this.func = func; }

		public static CallResult<T> Create(APIDispatchDelegate func = null) { return new CallResult<T>(func); }

		/// <summary>Waits for the result of this call; a later Set replaces the call waited for.</summary>
		public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
		{
			if (func != null)
			{
				this.func = func;
			}
			call = hAPICall;
			if (!waiting.Contains(this))
			{
				waiting.Add(this);
			}
		}

		internal static void Dispatch(SteamAPICall_t hAPICall, T data)
		{
			foreach (CallResult<T> c in waiting.ToArray())
			{
				if (c.call.m_SteamAPICall == hAPICall.m_SteamAPICall)
				{
					waiting.Remove(c);
					if (c.func != null) c.func(data, false);
				}
			}
		}
	}

	public static class SteamUser
	{
		public static CSteamID GetSteamID() { return SteamAPI.LocalUser; }
	}

	public static class SteamUtils
	{
		public static AppId_t GetAppID() { return SteamAPI.AppID; }
	}

	/// <summary>The local user has no friends list here and no overlay is shown.</summary>
	public static class SteamFriends
	{
		public static string GetPersonaName() { return SteamAPI.UserName; }

		public static int GetFriendCount(EFriendFlags iFriendFlags) { return 0; }

		public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) { return new CSteamID(0); }

		public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
		{
			pFriendGameInfo = new FriendGameInfo_t();
			return false;
		}

		public static void ActivateGameOverlayToWebPage(string pchURL) { }
	}

	/// <summary>App ownership: no DLC is owned unless a test marks it so.</summary>
	public static class SteamApps
	{
		static readonly List<AppId_t> installedDlc = new List<AppId_t>();

		/// <summary>Test hook only: marks a DLC as owned and installed, or not.</summary>
		public static void SetDlcInstalledForTest(AppId_t appID, bool installed)
		{
			installedDlc.Remove(appID);
			if (installed) installedDlc.Add(appID);
		}

		public static bool BIsDlcInstalled(AppId_t appID) { return installedDlc.Contains(appID); }

		public static int GetDLCCount() { return installedDlc.Count; }

		public static bool BGetDLCDataByIndex(int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName, int cchNameBufferSize)
		{
			bool ok = iDLC >= 0 && iDLC < installedDlc.Count;
			pAppID = ok ? installedDlc[iDLC] : new AppId_t(0);
			pbAvailable = ok;
			pchName = ok ? pAppID.ToString() : string.Empty;
			return ok;
		}
	}
}
