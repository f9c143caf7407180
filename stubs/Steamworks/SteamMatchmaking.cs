// Stand-in for the Steam store SDK (see SteamTypes.cs). This file: lobbies and P2P packets, kept in
// this process so that a lobby one call creates can be listed, joined and messaged by the next.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamMatchmaking
	{
		class Lobby
		{
			public CSteamID ID;
			public CSteamID Owner;
			public ELobbyType Type;
			public int MaxMembers;
			public readonly List<CSteamID> Members = new List<CSteamID>();
			public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
			public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
			public readonly List<KeyValuePair<CSteamID, byte[]>> Chat = new List<KeyValuePair<CSteamID, byte[]>>();
		}

		static readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
		static ulong nextLobbyID = 109775240917172225ul;
		static readonly List<KeyValuePair<string, string>> stringFilters = new List<KeyValuePair<string, string>>();
		static int resultCountFilter = 50;
		static readonly List<CSteamID> lastList = new List<CSteamID>();

		static Lobby Find(CSteamID id)
		{
			Lobby lobby;
			lobbies.TryGetValue(id.m_SteamID, out lobby);
			return lobby;
		}

		static bool IsLocalMember(Lobby lobby) { return lobby != null && lobby.Members.Contains(SteamAPI.LocalUser); }

		/// <summary>The local user creates the lobby, owns it and enters it.</summary>
		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
		{
			Lobby lobby = new Lobby { ID = new CSteamID(nextLobbyID++), Owner = SteamAPI.LocalUser, Type = eLobbyType, MaxMembers = cMaxMembers };
			lobby.Members.Add(SteamAPI.LocalUser);
			lobbies.Add(lobby.ID.m_SteamID, lobby);
			SteamAPICall_t call = SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.ID.m_SteamID });
			SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.ID.m_SteamID, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
			return call;
		}

		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
		{
			Lobby lobby = Find(steamIDLobby);
			EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
			if (lobby == null)
			{
				response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
			}
			else if (!lobby.Members.Contains(SteamAPI.LocalUser))
			{
				if (lobby.Members.Count >= lobby.MaxMembers)
				{
					response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
				}
				else
				{
					lobby.Members.Add(SteamAPI.LocalUser);
				}
			}
			return SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
		}

		/// <summary>Ownership passes to the next member; an empty lobby is gone.</summary>
		public static void LeaveLobby(CSteamID steamIDLobby)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || !lobby.Members.Remove(SteamAPI.LocalUser))
			{
				return;
			}
			lobby.MemberData.Remove(SteamAPI.LocalUser.m_SteamID);
			if (lobby.Members.Count == 0)
			{
				lobbies.Remove(steamIDLobby.m_SteamID);
			}
			else if (lobby.Owner == SteamAPI.LocalUser)
			{
				lobby.Owner = lobby.Members[0];
			}
		}

		/// <summary>Only the owner may set lobby data.</summary>
		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
		{
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || lobby.Owner != SteamAPI.LocalUser)
			{
				return false;
			}
			lobby.Data[pchKey] = pchValue;
			SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.ID.m_SteamID, m_ulSteamIDMember = lobby.ID.m_SteamID, m_bSuccess = 1 });
			return true;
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
			Lobby lobby = Find(steamIDLobby);
			if (!IsLocalMember(lobby))
			{
				return;
			}
			Dictionary<string, string> data;
			if (!lobby.MemberData.TryGetValue(SteamAPI.LocalUser.m_SteamID, out data))
			{
				data = new Dictionary<string, string>();
				lobby.MemberData.Add(SteamAPI.LocalUser.m_SteamID, data);
			}
			data[pchKey] = pchValue;
			SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.ID.m_SteamID, m_ulSteamIDMember = SteamAPI.LocalUser.m_SteamID, m_bSuccess = 1 });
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
			Lobby lobby = Find(steamIDLobby);
			if (lobby == null || lobby.Owner != SteamAPI.LocalUser)
			{
				return false;
			}
			lobby.MaxMembers = cMaxMembers;
			return true;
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
			return lobby.Members[iMember];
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
			foreach (Lobby lobby in lobbies.Values)
			{
				if (lastList.Count >= resultCountFilter)
				{
					break;
				}
				if (lobby.Type != ELobbyType.k_ELobbyTypePublic || lobby.Members.Count >= lobby.MaxMembers)
				{
					continue;
				}
				if (stringFilters.TrueForAll(f => GetLobbyData(lobby.ID, f.Key) == f.Value))
				{
					lastList.Add(lobby.ID);
				}
			}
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
			Lobby lobby = Find(steamIDLobby);
			if (!IsLocalMember(lobby))
			{
				return false;
			}
			byte[] body = new byte[cubMsgBody];
			Array.Copy(pvMsgBody, body, cubMsgBody);
			lobby.Chat.Add(new KeyValuePair<CSteamID, byte[]>(SteamAPI.LocalUser, body));
			SteamAPI.Post(new LobbyChatMsg_t { m_ulSteamIDLobby = lobby.ID.m_SteamID, m_ulSteamIDUser = SteamAPI.LocalUser.m_SteamID, m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)(lobby.Chat.Count - 1) });
			return true;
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
			KeyValuePair<CSteamID, byte[]> entry = lobby.Chat[iChatID];
			int length = Math.Min(cubData, entry.Value.Length);
			Array.Copy(entry.Value, pvData, length);
			pSteamIDUser = entry.Key;
			peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
			return length;
		}
	}

	/// <summary>
	/// Packets go to the receiver's queue in this process; only the local user reads one. Each packet
	/// from a sender whose session was not accepted raises P2PSessionRequest_t, and its packets are read
	/// only once the session is accepted.
	/// </summary>
	public static class SteamNetworking
	{
		class Packet { public CSteamID From; public CSteamID To; public byte[] Data; public int Channel; }

		static readonly List<Packet> packets = new List<Packet>();
		static readonly List<CSteamID> accepted = new List<CSteamID>();

		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
		{
			if (!steamIDRemote.IsValid() || cubData > pubData.Length)
			{
				return false;
			}
			byte[] data = new byte[cubData];
			Array.Copy(pubData, data, cubData);
			packets.Add(new Packet { From = SteamAPI.LocalUser, To = steamIDRemote, Data = data, Channel = nChannel });
			if (steamIDRemote == SteamAPI.LocalUser && !accepted.Contains(SteamAPI.LocalUser))
			{
				SteamAPI.Post(new P2PSessionRequest_t { m_steamIDRemote = SteamAPI.LocalUser });
			}
			return true;
		}

		static Packet Next(int nChannel)
		{
			return packets.Find(p => p.To == SteamAPI.LocalUser && p.Channel == nChannel && accepted.Contains(p.From));
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
		{
			Packet p = Next(nChannel);
			pcubMsgSize = p == null ? 0u : (uint)p.Data.Length;
			return p != null;
		}

		/// <summary>Takes the next packet; a packet larger than the buffer fails and stays queued.</summary>
		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
		{
			Packet p = Next(nChannel);
			pcubMsgSize = 0;
			psteamIDRemote = new CSteamID(0);
			if (p == null || p.Data.Length > cubDest)
			{
				return false;
			}
			packets.Remove(p);
			Array.Copy(p.Data, pubDest, p.Data.Length);
			pcubMsgSize = (uint)p.Data.Length;
			psteamIDRemote = p.From;
			return true;
		}

		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
		{
			if (!accepted.Contains(steamIDRemote)) accepted.Add(steamIDRemote);
			return true;
		}

		public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState)
		{
			pConnectionState = new P2PSessionState_t();
			bool known = accepted.Contains(steamIDRemote) || packets.Exists(p => p.To == steamIDRemote);
			if (known)
			{
				pConnectionState.m_bConnectionActive = (byte)(accepted.Contains(steamIDRemote) ? 1 : 0);
				pConnectionState.m_bConnecting = (byte)(1 - pConnectionState.m_bConnectionActive);
				foreach (Packet p in packets.FindAll(p => p.To == steamIDRemote))
				{
					pConnectionState.m_nBytesQueuedForSend += p.Data.Length;
				}
			}
			return known;
		}
	}
}
