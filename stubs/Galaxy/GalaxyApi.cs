// Stand-in for the GOG Galaxy store SDK's C# wrapper (namespace Galaxy.Api, assembly GalaxyCSharp):
// only the types and members the game calls. No client and no network: SignIn signs one user in with
// a fixed local id; lobbies, their data, members and messages, P2P packets, stats and achievements
// live in this process, and the registered listeners are called when GalaxyInstance.ProcessData runs.
// No DLC is installed.
using System;
using System.Collections.Generic;

namespace Galaxy.Api
{
	/// <summary>A 64-bit user or lobby id that compares by value; 0 is invalid.</summary>
	public class GalaxyID
	{
		readonly ulong id;

		public GalaxyID() { }
		public GalaxyID(ulong id) { this.id = id; }

		public bool IsValid() { return id != 0; }
		public ulong ToUint64() { return id; }
		public override bool Equals(object obj) { GalaxyID other = obj as GalaxyID; return !ReferenceEquals(other, null) && other.id == id; }
		public override int GetHashCode() { return id.GetHashCode(); }
		public override string ToString() { return id.ToString(); }
		public static bool operator ==(GalaxyID x, GalaxyID y) { return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y); }
		public static bool operator !=(GalaxyID x, GalaxyID y) { return !(x == y); }
	}

	public class InitParams
	{
		public string clientID;
		public string clientSecret;
		public string configFilePath;

		public InitParams(string clientID, string clientSecret, string configFilePath)
		{
			this.clientID = clientID;
			this.clientSecret = clientSecret;
			this.configFilePath = configFilePath;
		}
	}

	public enum LobbyType { LOBBY_TYPE_PUBLIC }
	public enum LobbyTopologyType { LOBBY_TOPOLOGY_TYPE_FCM }
	public enum LobbyComparisonType { LOBBY_COMPARISON_TYPE_EQUAL }
	public enum LobbyCreateResult { LOBBY_CREATE_RESULT_SUCCESS }
	public enum LobbyEnterResult { LOBBY_ENTER_RESULT_SUCCESS, LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST, LOBBY_ENTER_RESULT_LOBBY_IS_FULL }
	public enum LobbyMemberStateChange { LOBBY_MEMBER_STATE_CHANGE_ENTERED = 1, LOBBY_MEMBER_STATE_CHANGE_LEFT = 2, LOBBY_MEMBER_STATE_CHANGE_DISCONNECTED = 4, LOBBY_MEMBER_STATE_CHANGE_KICKED = 8, LOBBY_MEMBER_STATE_CHANGE_BANNED = 16 }
	public enum P2PSendType { P2P_SEND_RELIABLE }

	public enum ListenerType
	{
		AUTH, OPERATIONAL_STATE_CHANGE, USER_STATS_AND_ACHIEVEMENTS_RETRIEVE, STATS_AND_ACHIEVEMENTS_STORE,
		LOBBY_CREATED, LOBBY_ENTERED, LOBBY_LIST, LOBBY_DATA, LOBBY_DATA_RETRIEVE, LOBBY_MEMBER_STATE, LOBBY_OWNER_CHANGE, LOBBY_MESSAGE
	}

	public abstract class IGalaxyListener { }

	public abstract class IAuthListener : IGalaxyListener
	{
		public enum FailureReason { }
		public abstract void OnAuthSuccess();
		public abstract void OnAuthFailure(FailureReason failureReason);
		public abstract void OnAuthLost();
	}

	public abstract class IOperationalStateChangeListener : IGalaxyListener
	{
		public abstract void OnOperationalStateChanged(uint operationalState);
	}

	public abstract class IUserStatsAndAchievementsRetrieveListener : IGalaxyListener
	{
		public enum FailureReason { }
		public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
		public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
	}

	public abstract class IStatsAndAchievementsStoreListener : IGalaxyListener
	{
		public enum FailureReason { }
		public abstract void OnUserStatsAndAchievementsStoreSuccess();
		public abstract void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);
	}

	public abstract class ILobbyCreatedListener : IGalaxyListener
	{
		public abstract void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult result);
	}

	public abstract class ILobbyEnteredListener : IGalaxyListener
	{
		public abstract void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult result);
	}

	public abstract class ILobbyListListener : IGalaxyListener
	{
		public abstract void OnLobbyList(uint lobbyCount, bool ioFailure);
	}

	public abstract class ILobbyDataListener : IGalaxyListener
	{
		public abstract void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID);
	}

	public abstract class ILobbyDataRetrieveListener : IGalaxyListener
	{
		public enum FailureReason { FAILURE_REASON_LOBBY_DOES_NOT_EXIST }
		public abstract void OnLobbyDataRetrieveSuccess(GalaxyID lobbyID);
		public abstract void OnLobbyDataRetrieveFailure(GalaxyID lobbyID, FailureReason failureReason);
	}

	public abstract class ILobbyMemberStateListener : IGalaxyListener
	{
		public abstract void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange);
	}

	public abstract class ILobbyOwnerChangeListener : IGalaxyListener
	{
		public abstract void OnLobbyOwnerChanged(GalaxyID lobbyID, GalaxyID newOwnerID);
	}

	public abstract class ILobbyMessageListener : IGalaxyListener
	{
		public abstract void OnLobbyMessageReceived(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength);
	}

	public static class GalaxyTypeAwareListenerAuth { public static ListenerType GetListenerType() { return ListenerType.AUTH; } }
	public static class GalaxyTypeAwareListenerOperationalStateChange { public static ListenerType GetListenerType() { return ListenerType.OPERATIONAL_STATE_CHANGE; } }
	public static class GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve { public static ListenerType GetListenerType() { return ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE; } }
	public static class GalaxyTypeAwareListenerStatsAndAchievementsStore { public static ListenerType GetListenerType() { return ListenerType.STATS_AND_ACHIEVEMENTS_STORE; } }
	public static class GalaxyTypeAwareListenerLobbyCreated { public static ListenerType GetListenerType() { return ListenerType.LOBBY_CREATED; } }
	public static class GalaxyTypeAwareListenerLobbyEntered { public static ListenerType GetListenerType() { return ListenerType.LOBBY_ENTERED; } }
	public static class GalaxyTypeAwareListenerLobbyList { public static ListenerType GetListenerType() { return ListenerType.LOBBY_LIST; } }
	public static class GalaxyTypeAwareListenerLobbyData { public static ListenerType GetListenerType() { return ListenerType.LOBBY_DATA; } }
	public static class GalaxyTypeAwareListenerLobbyDataRetrieve { public static ListenerType GetListenerType() { return ListenerType.LOBBY_DATA_RETRIEVE; } }
	public static class GalaxyTypeAwareListenerLobbyMemberState { public static ListenerType GetListenerType() { return ListenerType.LOBBY_MEMBER_STATE; } }
	public static class GalaxyTypeAwareListenerLobbyOwnerChange { public static ListenerType GetListenerType() { return ListenerType.LOBBY_OWNER_CHANGE; } }
	public static class GalaxyTypeAwareListenerLobbyMessage { public static ListenerType GetListenerType() { return ListenerType.LOBBY_MESSAGE; } }

	public static class GalaxyInstance
	{
		internal static readonly GalaxyID LocalUser = new GalaxyID(46988801000000001ul);
		static readonly List<Action> queue = new List<Action>();
		static readonly IListenerRegistrar registrar = new IListenerRegistrar();
		static readonly IUser user = new IUser();
		static readonly IApps apps = new IApps();
		static readonly IStats stats = new IStats();
		static readonly IMatchmaking matchmaking = new IMatchmaking();
		static readonly INetworking networking = new INetworking();
		static readonly IFriends friends = new IFriends();

		/// <summary>
		/// initParams is ignored and nothing starts in this stub, whereas the Galaxy SDK's Init
		/// starts the SDK with the client id and secret.
		/// </summary>
		public static void Init(InitParams initParams) { }

		/// <summary>
		/// Only drops queued events in this stub; registered listeners, lobbies, stats and the
		/// signed-in state all stay, unlike Galaxy's Shutdown, which shuts the SDK down.
		/// </summary>
		public static void Shutdown()
		{
			lock (queue) queue.Clear();
		}

		/// <summary>Calls the listeners for every event queued so far, in the order queued.</summary>
		public static void ProcessData()
		{
			List<Action> due;
			lock (queue)
			{
				due = new List<Action>(queue);
				queue.Clear();
			}
			foreach (Action a in due) a();
		}

		/// <summary>Queues a call to every listener of type T registered for this listener type.</summary>
		internal static void Post<T>(ListenerType type, Action<T> call) where T : IGalaxyListener
		{
			lock (queue) queue.Add(() => { foreach (T l in registrar.Of<T>(type)) call(l); });
		}

		public static IListenerRegistrar ListenerRegistrar() { return registrar; }
		public static IUser User() { return user; }
		public static IApps Apps() { return apps; }
		public static IStats Stats() { return stats; }
		public static IMatchmaking Matchmaking() { return matchmaking; }
		public static INetworking Networking() { return networking; }
		public static IFriends Friends() { return friends; }
	}

	public class IListenerRegistrar : IDisposable
	{
		readonly List<KeyValuePair<ListenerType, IGalaxyListener>> listeners = new List<KeyValuePair<ListenerType, IGalaxyListener>>();

		public void Register(ListenerType type, IGalaxyListener listener) { listeners.Add(new KeyValuePair<ListenerType, IGalaxyListener>(type, listener)); }

		public void Unregister(ListenerType type, IGalaxyListener listener) { listeners.Remove(new KeyValuePair<ListenerType, IGalaxyListener>(type, listener)); }

		public void Dispose() { listeners.Clear(); }

		internal List<T> Of<T>(ListenerType type) where T : IGalaxyListener
		{
			List<T> found = new List<T>();
			foreach (KeyValuePair<ListenerType, IGalaxyListener> pair in listeners)
			{
				if (pair.Key == type && pair.Value is T) found.Add((T)pair.Value);
			}
			return found;
		}
	}

	public class IUser
	{
		bool signedIn;

		/// <summary>Signs the fixed local user in and reports it signed in and logged on.</summary>
		public void SignIn()
		{
			signedIn = true;
			GalaxyInstance.Post<IAuthListener>(ListenerType.AUTH, l => l.OnAuthSuccess());
			GalaxyInstance.Post<IOperationalStateChangeListener>(ListenerType.OPERATIONAL_STATE_CHANGE, l => l.OnOperationalStateChanged(3));
		}

		public bool IsLoggedOn() { return signedIn; }

		public GalaxyID GetGalaxyID() { return signedIn ? GalaxyInstance.LocalUser : new GalaxyID(); }
	}

	public class IApps
	{
		public bool IsDlcInstalled(ulong productID) { return false; }
	}

	public class IFriends
	{
		/// <summary>
		/// Gives the operating system's user name in this stub, unlike Galaxy, which gives the
		/// signed-in user's GOG nickname.
		/// </summary>
		public string GetPersonaName() { return Environment.UserName; }
	}

	/// <summary>The local user's stats and achievements, in memory.</summary>
	public class IStats
	{
		readonly Dictionary<string, int> stats = new Dictionary<string, int>();
		readonly Dictionary<string, uint> unlocked = new Dictionary<string, uint>();

		public void RequestUserStatsAndAchievements()
		{
			GalaxyInstance.Post<IUserStatsAndAchievementsRetrieveListener>(ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE, l => l.OnUserStatsAndAchievementsRetrieveSuccess(GalaxyInstance.LocalUser));
		}

		public void StoreStatsAndAchievements()
		{
			// Uploads nothing in this stub and always reports success, whereas Galaxy sends the
			// stats and achievements to its servers and can report a failure.
			GalaxyInstance.Post<IStatsAndAchievementsStoreListener>(ListenerType.STATS_AND_ACHIEVEMENTS_STORE, l => l.OnUserStatsAndAchievementsStoreSuccess());
		}

		public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime)
		{
			unlocked = this.unlocked.TryGetValue(name, out unlockTime);
		}

		/// <summary>
		/// Gives the achievement's API key back unchanged in this stub, unlike Galaxy, which gives
		/// the display name set up for the achievement.
		/// </summary>
		public string GetAchievementDisplayName(string name) { return name; }

		/// <summary>
		/// Always empty in this stub, whereas Galaxy gives the description set up for the
		/// achievement.
		/// </summary>
		public string GetAchievementDescription(string name) { return string.Empty; }

		public void SetAchievement(string name)
		{
			if (!unlocked.ContainsKey(name)) unlocked.Add(name, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		}

		public void ClearAchievement(string name) { unlocked.Remove(name); }

		public void SetStatInt(string name, int value) { stats[name] = value; }

		public void ResetStatsAndAchievements()
		{
			stats.Clear();
			unlocked.Clear();
		}
	}

	/// <summary>Lobbies in this process; the local user is the only user who acts.</summary>
	public class IMatchmaking
	{
		class Lobby
		{
			public GalaxyID ID;
			public GalaxyID Owner;
			public LobbyType Type;
			public uint MaxMembers;
			public bool Joinable;
			public readonly List<GalaxyID> Members = new List<GalaxyID>();
			public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
			public readonly Dictionary<GalaxyID, Dictionary<string, string>> MemberData = new Dictionary<GalaxyID, Dictionary<string, string>>();
			public readonly List<KeyValuePair<GalaxyID, byte[]>> Messages = new List<KeyValuePair<GalaxyID, byte[]>>();
		}

		readonly List<Lobby> lobbies = new List<Lobby>();
		readonly List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>>();
		readonly List<GalaxyID> lastList = new List<GalaxyID>();
		ulong nextLobbyID = 1;

		Lobby Find(GalaxyID id) { return lobbies.Find(l => l.ID == id); }

		GalaxyID Local { get { return GalaxyInstance.LocalUser; } }

		public void CreateLobby(LobbyType lobbyType, uint maxMembers, bool joinable, LobbyTopologyType lobbyTopologyType)
		{
			Lobby lobby = new Lobby { ID = new GalaxyID(nextLobbyID++), Owner = Local, Type = lobbyType, MaxMembers = maxMembers, Joinable = joinable };
			lobby.Members.Add(Local);
			lobbies.Add(lobby);
			GalaxyInstance.Post<ILobbyCreatedListener>(ListenerType.LOBBY_CREATED, l => l.OnLobbyCreated(lobby.ID, LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS));
			GalaxyInstance.Post<ILobbyEnteredListener>(ListenerType.LOBBY_ENTERED, l => l.OnLobbyEntered(lobby.ID, LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS));
		}

		public void JoinLobby(GalaxyID lobbyID)
		{
			Lobby lobby = Find(lobbyID);
			LobbyEnterResult result = LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS;
			if (lobby == null)
			{
				result = LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST;
			}
			else if (!lobby.Members.Contains(Local))
			{
				if (!lobby.Joinable || lobby.Members.Count >= lobby.MaxMembers)
				{
					result = LobbyEnterResult.LOBBY_ENTER_RESULT_LOBBY_IS_FULL;
				}
				else
				{
					lobby.Members.Add(Local);
				}
			}
			GalaxyInstance.Post<ILobbyEnteredListener>(ListenerType.LOBBY_ENTERED, l => l.OnLobbyEntered(lobbyID, result));
		}

		/// <summary>Ownership passes to the next member; an empty lobby is gone.</summary>
		public void LeaveLobby(GalaxyID lobbyID)
		{
			Lobby lobby = Find(lobbyID);
			if (lobby == null || !lobby.Members.Remove(Local))
			{
				return;
			}
			lobby.MemberData.Remove(Local);
			if (lobby.Members.Count == 0)
			{
				lobbies.Remove(lobby);
			}
			else if (lobby.Owner == Local)
			{
				lobby.Owner = lobby.Members[0];
			}
		}

		public bool SetLobbyData(GalaxyID lobbyID, string key, string value)
		{
			Lobby lobby = Find(lobbyID);
			if (lobby == null || lobby.Owner != Local)
			{
				return false;
			}
			lobby.Data[key] = value;
			GalaxyInstance.Post<ILobbyDataListener>(ListenerType.LOBBY_DATA, l => l.OnLobbyDataUpdated(lobbyID, new GalaxyID()));
			return true;
		}

		public string GetLobbyData(GalaxyID lobbyID, string key)
		{
			Lobby lobby = Find(lobbyID);
			string value;
			return lobby != null && lobby.Data.TryGetValue(key, out value) ? value : string.Empty;
		}

		public bool SetLobbyMemberData(GalaxyID lobbyID, string key, string value)
		{
			Lobby lobby = Find(lobbyID);
			if (lobby == null || !lobby.Members.Contains(Local))
			{
				return false;
			}
			Dictionary<string, string> data;
			if (!lobby.MemberData.TryGetValue(Local, out data))
			{
				lobby.MemberData[Local] = data = new Dictionary<string, string>();
			}
			data[key] = value;
			GalaxyInstance.Post<ILobbyDataListener>(ListenerType.LOBBY_DATA, l => l.OnLobbyDataUpdated(lobbyID, Local));
			return true;
		}

		public string GetLobbyMemberData(GalaxyID lobbyID, GalaxyID memberID, string key)
		{
			Lobby lobby = Find(lobbyID);
			Dictionary<string, string> data;
			string value;
			return lobby != null && lobby.MemberData.TryGetValue(memberID, out data) && data.TryGetValue(key, out value) ? value : string.Empty;
		}

		public bool SetMaxNumLobbyMembers(GalaxyID lobbyID, uint maxNumLobbyMembers)
		{
			Lobby lobby = Find(lobbyID);
			if (lobby == null || lobby.Owner != Local)
			{
				return false;
			}
			lobby.MaxMembers = maxNumLobbyMembers;
			return true;
		}

		public uint GetMaxNumLobbyMembers(GalaxyID lobbyID)
		{
			Lobby lobby = Find(lobbyID);
			return lobby == null ? 0u : lobby.MaxMembers;
		}

		public uint GetNumLobbyMembers(GalaxyID lobbyID)
		{
			Lobby lobby = Find(lobbyID);
			return lobby == null ? 0u : (uint)lobby.Members.Count;
		}

		public GalaxyID GetLobbyMemberByIndex(GalaxyID lobbyID, uint index)
		{
			Lobby lobby = Find(lobbyID);
			return lobby != null && index < lobby.Members.Count ? lobby.Members[(int)index] : new GalaxyID();
		}

		public void AddRequestLobbyListStringFilter(string keyToMatch, string valueToMatch, LobbyComparisonType comparisonType)
		{
			filters.Add(new KeyValuePair<string, string>(keyToMatch, comparisonType == LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL ? valueToMatch : null));
		}

		/// <summary>Lists the public, joinable lobbies with room that pass the filters added since the last request; the filters are then cleared.</summary>
		public void RequestLobbyList()
		{
			lastList.Clear();
			foreach (Lobby lobby in lobbies)
			{
				bool passes = filters.TrueForAll(f => f.Value == null ? GetLobbyData(lobby.ID, f.Key) != f.Value : GetLobbyData(lobby.ID, f.Key) == f.Value);
				if (lobby.Type == LobbyType.LOBBY_TYPE_PUBLIC && lobby.Joinable && lobby.Members.Count < lobby.MaxMembers && passes)
				{
					lastList.Add(lobby.ID);
				}
			}
			filters.Clear();
			uint count = (uint)lastList.Count;
			GalaxyInstance.Post<ILobbyListListener>(ListenerType.LOBBY_LIST, l => l.OnLobbyList(count, false));
		}

		public GalaxyID GetLobbyByIndex(uint index)
		{
			return index < lastList.Count ? lastList[(int)index] : new GalaxyID();
		}

		public void RequestLobbyData(GalaxyID lobbyID)
		{
			if (Find(lobbyID) == null)
			{
				GalaxyInstance.Post<ILobbyDataRetrieveListener>(ListenerType.LOBBY_DATA_RETRIEVE, l => l.OnLobbyDataRetrieveFailure(lobbyID, ILobbyDataRetrieveListener.FailureReason.FAILURE_REASON_LOBBY_DOES_NOT_EXIST));
				return;
			}
			GalaxyInstance.Post<ILobbyDataRetrieveListener>(ListenerType.LOBBY_DATA_RETRIEVE, l => l.OnLobbyDataRetrieveSuccess(lobbyID));
		}

		public bool SendLobbyMessage(GalaxyID lobbyID, byte[] data, uint dataSize)
		{
			Lobby lobby = Find(lobbyID);
			if (lobby == null || !lobby.Members.Contains(Local))
			{
				return false;
			}
			byte[] body = new byte[dataSize];
			Array.Copy(data, body, dataSize);
			lobby.Messages.Add(new KeyValuePair<GalaxyID, byte[]>(Local, body));
			uint messageID = (uint)lobby.Messages.Count - 1;
			GalaxyInstance.Post<ILobbyMessageListener>(ListenerType.LOBBY_MESSAGE, l => l.OnLobbyMessageReceived(lobbyID, Local, messageID, dataSize));
			return true;
		}

		/// <summary>Copies at most bufferLength bytes of the message; 0 when there is no such message.</summary>
		public uint GetLobbyMessage(GalaxyID lobbyID, uint messageID, ref GalaxyID senderID, ref byte[] msg, uint bufferLength)
		{
			Lobby lobby = Find(lobbyID);
			if (lobby == null || messageID >= lobby.Messages.Count)
			{
				return 0;
			}
			KeyValuePair<GalaxyID, byte[]> message = lobby.Messages[(int)messageID];
			int length = (int)Math.Min(Math.Min(bufferLength, (uint)msg.Length), (uint)message.Value.Length);
			Array.Copy(message.Value, msg, length);
			senderID = message.Key;
			return (uint)length;
		}
	}

	/// <summary>Packets wait in the receiver's queue in this process; only the local user reads one.</summary>
	public class INetworking
	{
		readonly List<KeyValuePair<GalaxyID, byte[]>> packets = new List<KeyValuePair<GalaxyID, byte[]>>();

		public bool SendP2PPacket(GalaxyID galaxyID, byte[] data, uint dataSize, P2PSendType sendType)
		{
			if (galaxyID == null || !galaxyID.IsValid() || dataSize > data.Length)
			{
				return false;
			}
			// A packet for any user other than the local one is dropped while true is still
			// returned, unlike Galaxy, which sends it over the network to that user.
			if (galaxyID == GalaxyInstance.LocalUser)
			{
				byte[] body = new byte[dataSize];
				Array.Copy(data, body, dataSize);
				packets.Add(new KeyValuePair<GalaxyID, byte[]>(GalaxyInstance.LocalUser, body));
			}
			return true;
		}

		public bool IsP2PPacketAvailable(ref uint outMsgSize)
		{
			outMsgSize = packets.Count == 0 ? 0u : (uint)packets[0].Value.Length;
			return packets.Count > 0;
		}

		/// <summary>Takes the next packet; a packet larger than the buffer fails and stays queued.</summary>
		public bool ReadP2PPacket(byte[] dest, uint destSize, ref uint outMsgSize, ref GalaxyID outGalaxyID)
		{
			if (packets.Count == 0 || packets[0].Value.Length > destSize)
			{
				return false;
			}
			KeyValuePair<GalaxyID, byte[]> packet = packets[0];
			packets.RemoveAt(0);
			Array.Copy(packet.Value, dest, packet.Value.Length);
			outMsgSize = (uint)packet.Value.Length;
			outGalaxyID = packet.Key;
			return true;
		}
	}
}
