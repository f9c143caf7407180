// Stand-in for the Steam store SDK (see SteamTypes.cs). This file: lobbies and P2P packets, kept as files
// in SteamAPI.SharedFolder so that every process on this machine that points there, each signed in as its
// own user, lists, joins and messages the same lobbies and receives the packets sent to its user:
// lobbies/<id>.json holds a lobby, p2p/<user>/ the packets waiting for a user. A process hears of what the
// others did when it runs its callbacks: members who entered or left its lobbies, their data and chat, and
// packets from new senders. A member whose process has ended is gone from its lobbies, as a dropped client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
	public static class SteamMatchmaking
	{
		class ChatEntry
		{
			public ulong From { get; set; }
			public byte[] Body { get; set; }
		}

		class Lobby
		{
			public ulong Owner { get; set; }
			public ELobbyType Type { get; set; }
			public int MaxMembers { get; set; }
			public List<ulong> Members { get; set; } = new List<ulong>();
			/// <summary>The process each member runs in.</summary>
			public Dictionary<ulong, int> Processes { get; set; } = new Dictionary<ulong, int>();
			public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
			public Dictionary<ulong, Dictionary<string, string>> MemberData { get; set; } = new Dictionary<ulong, Dictionary<string, string>>();
			public List<ChatEntry> Chat { get; set; } = new List<ChatEntry>();
		}

		const ulong FirstLobbyID = 109775240917172225ul;
		/// <summary>The lobbies the local user is in, as this process last saw them.</summary>
		static readonly Dictionary<ulong, Lobby> seen = new Dictionary<ulong, Lobby>();
		static readonly List<KeyValuePair<string, string>> stringFilters = new List<KeyValuePair<string, string>>();
		static int resultCountFilter = 50;
		static readonly List<CSteamID> lastList = new List<CSteamID>();

		static ulong Me { get { return SteamAPI.LocalUser.m_SteamID; } }

		static string LobbyFolder { get { return Path.Combine(SteamAPI.SharedFolder, "lobbies"); } }

		static string LobbyPath(ulong id) { return Path.Combine(LobbyFolder, id + ".json"); }

		/// <summary>Runs a change of the shared folder while no other process changes it.</summary>
		internal static T Locked<T>(Func<T> change)
		{
			Directory.CreateDirectory(SteamAPI.SharedFolder);
			FileStream held = null;
			while (held == null)
			{
				try
				{
					held = new FileStream(Path.Combine(SteamAPI.SharedFolder, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				catch (IOException)
				{
					Thread.Sleep(1);
				}
			}
			using (held)
			{
				return change();
			}
		}

		/// <summary>Writes a file whole, so that a reader sees it before or after, never half written.</summary>
		internal static void WriteWhole(string path, byte[] data)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string part = path + "." + Environment.ProcessId + ".part";
			File.WriteAllBytes(part, data);
			File.Move(part, path, true);
		}

		static Lobby Read(ulong id)
		{
			try
			{
				return JsonSerializer.Deserialize<Lobby>(File.ReadAllBytes(LobbyPath(id)));
			}
			catch (IOException)
			{
				return null;
			}
		}

		static void Write(ulong id, Lobby lobby)
		{
			if (lobby.Members.Count == 0)
			{
				File.Delete(LobbyPath(id));
			}
			else
			{
				WriteWhole(LobbyPath(id), JsonSerializer.SerializeToUtf8Bytes(lobby));
			}
		}

		static bool Alive(int process)
		{
			try
			{
				using (Process p = Process.GetProcessById(process))
				{
					return !p.HasExited;
				}
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>Under the lock: reads the lobby, drops the members whose process has ended, and saves it if changed.</summary>
		static Lobby Load(ulong id)
		{
			Lobby lobby = Read(id);
			if (lobby != null && lobby.Members.RemoveAll(m => !lobby.Processes.ContainsKey(m) || !Alive(lobby.Processes[m])) > 0)
			{
				Leave(id, lobby, lobby.Members);
			}
			return lobby != null && lobby.Members.Count > 0 ? lobby : null;
		}

		/// <summary>Keeps only the given members (their data too) and passes on a departed owner's lobby.</summary>
		static void Leave(ulong id, Lobby lobby, List<ulong> staying)
		{
			lobby.Members = new List<ulong>(staying);
			foreach (ulong member in new List<ulong>(lobby.Processes.Keys))
			{
				if (!staying.Contains(member))
				{
					lobby.Processes.Remove(member);
					lobby.MemberData.Remove(member);
				}
			}
			if (staying.Count > 0 && !staying.Contains(lobby.Owner))
			{
				lobby.Owner = staying[0];
			}
			Write(id, lobby);
		}

		/// <summary>Changes a lobby the local user is in; false when it isn't.</summary>
		static bool Change(CSteamID steamIDLobby, Func<Lobby, bool> change)
		{
			return Locked(() =>
			{
				Lobby lobby = Load(steamIDLobby.m_SteamID);
				if (lobby == null || !lobby.Members.Contains(Me) || !change(lobby))
				{
					return false;
				}
				Write(steamIDLobby.m_SteamID, lobby);
				return true;
			});
		}

		/// <summary>The lobby as it now stands (for reading).</summary>
		static Lobby Find(CSteamID id)
		{
			return Read(id.m_SteamID);
		}

		/// <summary>The local user creates the lobby, owns it and enters it.</summary>
		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
		{
			Lobby lobby = new Lobby { Owner = Me, Type = eLobbyType, MaxMembers = cMaxMembers };
			lobby.Members.Add(Me);
			lobby.Processes[Me] = Environment.ProcessId;
			ulong id = Locked(() =>
			{
				ulong free = FirstLobbyID;
				while (File.Exists(LobbyPath(free)))
				{
					free++;
				}
				Write(free, lobby);
				return free;
			});
			seen[id] = lobby;
			SteamAPICall_t call = SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
			SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
			return call;
		}

		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
		{
			EChatRoomEnterResponse response = Locked(() =>
			{
				Lobby lobby = Load(steamIDLobby.m_SteamID);
				if (lobby == null)
				{
					return EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
				}
				if (!lobby.Members.Contains(Me))
				{
					if (lobby.Members.Count >= lobby.MaxMembers)
					{
						return EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
					}
					lobby.Members.Add(Me);
					lobby.Processes[Me] = Environment.ProcessId;
					Write(steamIDLobby.m_SteamID, lobby);
				}
				seen[steamIDLobby.m_SteamID] = lobby;
				return EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
			});
			return SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
		}

		/// <summary>Ownership passes to the next member; an empty lobby is gone.</summary>
		public static void LeaveLobby(CSteamID steamIDLobby)
		{
			seen.Remove(steamIDLobby.m_SteamID);
			Change(steamIDLobby, lobby =>
			{
				Leave(steamIDLobby.m_SteamID, lobby, lobby.Members.FindAll(m => m != Me));
				return false;
			});
		}

		/// <summary>Leaves every lobby the local user is in (on sign-out).</summary>
		internal static void LeaveAll()
		{
			foreach (ulong id in new List<ulong>(seen.Keys))
			{
				LeaveLobby(new CSteamID(id));
			}
		}

		/// <summary>
		/// Raises for each lobby the local user is in what changed since it was last seen: members entered or
		/// left (LobbyChatUpdate_t), lobby or member data (LobbyDataUpdate_t) and chat (LobbyChatMsg_t).
		/// </summary>
		internal static void Poll()
		{
			foreach (KeyValuePair<ulong, Lobby> pair in new List<KeyValuePair<ulong, Lobby>>(seen))
			{
				ulong id = pair.Key;
				Lobby before = pair.Value, now = Locked(() => Load(id));
				if (now == null || !now.Members.Contains(Me))
				{
					seen.Remove(id);
					continue;
				}
				seen[id] = now;
				foreach (ulong member in before.Members)
				{
					if (!now.Members.Contains(member))
					{
						SteamAPI.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDUserChanged = member, m_ulSteamIDMakingChange = member, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft });
					}
				}
				foreach (ulong member in now.Members)
				{
					if (!before.Members.Contains(member))
					{
						SteamAPI.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDUserChanged = member, m_ulSteamIDMakingChange = member, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered });
					}
				}
				if (JsonSerializer.Serialize(before.Data) != JsonSerializer.Serialize(now.Data))
				{
					SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = id, m_bSuccess = 1 });
				}
				foreach (ulong member in now.Members)
				{
					Dictionary<string, string> was, data;
					before.MemberData.TryGetValue(member, out was);
					now.MemberData.TryGetValue(member, out data);
					if (JsonSerializer.Serialize(was) != JsonSerializer.Serialize(data))
					{
						SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = member, m_bSuccess = 1 });
					}
				}
				for (int i = before.Chat.Count; i < now.Chat.Count; i++)
				{
					SteamAPI.Post(new LobbyChatMsg_t { m_ulSteamIDLobby = id, m_ulSteamIDUser = now.Chat[i].From, m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)i });
				}
			}
		}

		/// <summary>Only the owner may set lobby data.</summary>
		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
		{
			return Change(steamIDLobby, lobby =>
			{
				lobby.Data[pchKey] = pchValue;
				return lobby.Owner == Me;
			});
		}

		/// <summary>Empty when the lobby or key is unknown.</summary>
		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
		{
			Lobby lobby = Find(steamIDLobby);
			string value;
			if (lobby == null || !lobby.Data.TryGetValue(pchKey, out value))
			{
				return string.Empty;
			}
			return value;
		}

		/// <summary>Sets the local user's own data in a lobby it is in.</summary>
		public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
		{
			Change(steamIDLobby, lobby =>
			{
				Dictionary<string, string> data;
				if (!lobby.MemberData.TryGetValue(Me, out data))
				{
					data = new Dictionary<string, string>();
					lobby.MemberData.Add(Me, data);
				}
				data[pchKey] = pchValue;
				return true;
			});
		}

		public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
		{
			Lobby lobby = Find(steamIDLobby);
			Dictionary<string, string> data;
			string value;
			if (lobby == null || !lobby.MemberData.TryGetValue(steamIDUser.m_SteamID, out data) || !data.TryGetValue(pchKey, out value))
			{
				return string.Empty;
			}
			return value;
		}

		public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
		{
			return Change(steamIDLobby, lobby =>
			{
				lobby.MaxMembers = cMaxMembers;
				return lobby.Owner == Me;
			});
		}

		public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
		{
			Lobby lobby = Find(steamIDLobby);
			return lobby == null ? 0 : lobby.MaxMembers;
		}

		public static int GetNumLobbyMembers(CSteamID steamIDLobby)
		{
			Lobby lobby = Find(steamIDLobby);
			return lobby == null ? 0 : lobby.Members.Count;
		}

		public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || iMember < 0 || iMember >= lobby.Members.Count)
			{
				return new CSteamID(0);
			}
			return new CSteamID(lobby.Members[iMember]);
		}

		public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { resultCountFilter = cMaxResults; }

		public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
		{
			if (eComparisonType == ELobbyComparison.k_ELobbyComparisonEqual)
			{
				stringFilters.Add(new KeyValuePair<string, string>(pchKeyToMatch, pchValueToMatch));
			}
		}

		/// <summary>Lists the public lobbies with room that pass the filters added since the last request; the filters are then cleared.</summary>
		public static SteamAPICall_t RequestLobbyList()
		{
			lastList.Clear();
			Locked(() =>
			{
				string[] files = Directory.Exists(LobbyFolder) ? Directory.GetFiles(LobbyFolder, "*.json") : new string[0];
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files)
				{
					ulong id = ulong.Parse(Path.GetFileNameWithoutExtension(file));
					Lobby lobby = Load(id);
					if (lastList.Count >= resultCountFilter)
					{
						break;
					}
					if (lobby == null || lobby.Type != ELobbyType.k_ELobbyTypePublic || lobby.Members.Count >= lobby.MaxMembers)
					{
						continue;
					}
					if (stringFilters.TrueForAll(f => lobby.Data.TryGetValue(f.Key, out string value) && value == f.Value))
					{
						lastList.Add(new CSteamID(id));
					}
				}
				return true;
			});
			stringFilters.Clear();
			resultCountFilter = 50;
			return SteamAPI.Post(new LobbyMatchList_t { m_nLobbiesMatching = (uint)lastList.Count });
		}

		public static CSteamID GetLobbyByIndex(int iLobby)
		{
			return iLobby >= 0 && iLobby < lastList.Count ? lastList[iLobby] : new CSteamID(0);
		}

		/// <summary>Every member of the lobby, the sender too, is told of the message.</summary>
		public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
		{
			byte[] body = new byte[cubMsgBody];
			Array.Copy(pvMsgBody, body, cubMsgBody);
			return Change(steamIDLobby, lobby =>
			{
				lobby.Chat.Add(new ChatEntry { From = Me, Body = body });
				return true;
			});
		}

		/// <summary>Copies at most cubData bytes of the entry; 0 when there is no such entry.</summary>
		public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
		{
			Lobby lobby = Find(steamIDLobby);
			pSteamIDUser = new CSteamID(0);
			peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
			if (lobby == null || iChatID < 0 || iChatID >= lobby.Chat.Count)
			{
				return 0;
			}
			ChatEntry entry = lobby.Chat[iChatID];
			int length = Math.Min(cubData, entry.Body.Length);
			Array.Copy(entry.Body, pvData, length);
			pSteamIDUser = new CSteamID(entry.From);
			peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
			return length;
		}
	}

	/// <summary>
	/// A packet is a file in the receiver's folder, p2p/&lt;receiver&gt;/&lt;time&gt;-&lt;sender&gt;-&lt;channel&gt;, read in the
	/// order sent. The first packets from a sender whose session was not accepted raise P2PSessionRequest_t
	/// (once), and its packets are read only once the session is accepted.
	/// </summary>
	public static class SteamNetworking
	{
		static readonly List<CSteamID> accepted = new List<CSteamID>();
		static readonly List<CSteamID> requested = new List<CSteamID>();
		static long lastStamp;

		static string Inbox(CSteamID user) { return Path.Combine(SteamAPI.SharedFolder, "p2p", user.ToString()); }

		/// <summary>The packets waiting for the local user, oldest first: the file, its sender and channel.</summary>
		static List<string[]> Waiting()
		{
			List<string[]> waiting = new List<string[]>();
			string inbox = Inbox(SteamAPI.LocalUser);
			if (!Directory.Exists(inbox))
			{
				return waiting;
			}
			string[] files = Directory.GetFiles(inbox, "*.bin");
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				string[] name = Path.GetFileNameWithoutExtension(file).Split('-');
				waiting.Add(new[] { file, name[1], name[2] });
			}
			return waiting;
		}

		internal static void ClearInbox()
		{
			foreach (string[] packet in Waiting())
			{
				File.Delete(packet[0]);
			}
		}

		/// <summary>Asks the local user, once while its packets wait, to accept a session with each new sender.</summary>
		internal static void Poll()
		{
			List<CSteamID> asking = new List<CSteamID>();
			foreach (string[] packet in Waiting())
			{
				CSteamID from = new CSteamID(ulong.Parse(packet[1]));
				if (!accepted.Contains(from) && !asking.Contains(from))
				{
					asking.Add(from);
					if (!requested.Contains(from))
					{
						SteamAPI.Post(new P2PSessionRequest_t { m_steamIDRemote = from });
					}
				}
			}
			requested.Clear();
			requested.AddRange(asking);
		}

		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
		{
			if (!steamIDRemote.IsValid() || cubData > pubData.Length)
			{
				return false;
			}
			byte[] data = new byte[cubData];
			Array.Copy(pubData, data, cubData);
			lastStamp = Math.Max(lastStamp + 1, DateTime.UtcNow.Ticks);
			SteamMatchmaking.WriteWhole(Path.Combine(Inbox(steamIDRemote), lastStamp.ToString("D19") + "-" + SteamAPI.LocalUser + "-" + nChannel + ".bin"), data);
			return true;
		}

		static string[] Next(int nChannel)
		{
			return Waiting().Find(p => p[2] == nChannel.ToString() && accepted.Contains(new CSteamID(ulong.Parse(p[1]))));
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
		{
			string[] p = Next(nChannel);
			pcubMsgSize = p == null ? 0u : (uint)new FileInfo(p[0]).Length;
			return p != null;
		}

		/// <summary>Takes the next packet; a packet larger than the buffer fails and stays queued.</summary>
		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
		{
			string[] p = Next(nChannel);
			pcubMsgSize = 0;
			psteamIDRemote = new CSteamID(0);
			byte[] data = p == null ? null : File.ReadAllBytes(p[0]);
			if (data == null || data.Length > cubDest)
			{
				return false;
			}
			File.Delete(p[0]);
			Array.Copy(data, pubDest, data.Length);
			pcubMsgSize = (uint)data.Length;
			psteamIDRemote = new CSteamID(ulong.Parse(p[1]));
			return true;
		}

		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
		{
			if (!accepted.Contains(steamIDRemote)) accepted.Add(steamIDRemote);
			return true;
		}

		/// <summary>Known once a session is accepted or a packet waits for the remote user; the bytes queued are those waiting.</summary>
		public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState)
		{
			pConnectionState = new P2PSessionState_t();
			string inbox = Inbox(steamIDRemote);
			string[] queued = Directory.Exists(inbox) ? Directory.GetFiles(inbox, "*-" + SteamAPI.LocalUser + "-*.bin") : new string[0];
			bool known = accepted.Contains(steamIDRemote) || queued.Length > 0;
			if (known)
			{
				pConnectionState.m_bConnectionActive = (byte)(accepted.Contains(steamIDRemote) ? 1 : 0);
				pConnectionState.m_bConnecting = (byte)(1 - pConnectionState.m_bConnectionActive);
				foreach (string file in queued)
				{
					pConnectionState.m_nBytesQueuedForSend += (int)new FileInfo(file).Length;
				}
			}
			return known;
		}
	}
}
