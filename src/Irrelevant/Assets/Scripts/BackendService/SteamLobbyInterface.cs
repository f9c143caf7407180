/*
 * Implements ILobbyInterface on top of Steamworks matchmaking. Requests such as CreateLobby,
 * JoinLobby and RequestLobbyList return at once. Their outcomes arrive later through static
 * Callback handlers, registered by the first instance constructed, which turn Steam's result
 * structs into GameLobby.ServiceCallback calls. Lobby chat is sent and received as UTF-16 bytes in
 * lazily allocated 4096-byte buffers, and only messages for GameLobby.CurrentLobbyID are passed
 * on. Player IDs convert to and from decimal strings of the 64-bit Steam ID.
 */
using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Steamworks;

namespace Irrelevant.Assets.Scripts.BackendService
{
    class SteamLobbyInterface : ILobbyInterface
    {
        /// <summary>
        /// Shared by every instance; allocated on the first received chat message and reused for
        /// each one after.
        /// </summary>
        private static byte[] chatReadBuffer;

        /// <summary>
        /// Static, so the registered handlers stay referenced for the whole run rather than only as
        /// long as one instance.
        /// </summary>
        private static Callback<LobbyCreated_t> lobbyCreatedCallResult;
        private static Callback<LobbyMatchList_t> lobbyMatchCallResult;
        private static Callback<LobbyEnter_t> joinLobbyCallback;
        private static Callback<LobbyChatUpdate_t> lobbyChatUpdateCallback;
        private static Callback<LobbyDataUpdate_t> lobbyDataUpdateCallback;
        private static Callback<LobbyChatMsg_t> lobbyChatMsgReceived;
        private static Callback<PersonaStateChange_t> personaStateChange;

        /// <summary>
        /// Guards registration, so constructing more instances never registers a handler a second
        /// time, which would deliver every event twice.
        /// </summary>
        private static bool callbacksInitialized = false;

        public SteamLobbyInterface()
        {
            if (!callbacksInitialized)
            {
                lobbyCreatedCallResult = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
                lobbyMatchCallResult = Callback<LobbyMatchList_t>.Create(OnLobbyMatchList);
                joinLobbyCallback = Callback<LobbyEnter_t>.Create(OnJoinedLobby);
                lobbyChatUpdateCallback = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate);
                lobbyDataUpdateCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate);
                lobbyChatMsgReceived = Callback<LobbyChatMsg_t>.Create(OnChatMsgReceived);
                personaStateChange = Callback<PersonaStateChange_t>.Create(OnPersonalStateChanged);

                callbacksInitialized = true;
            }
        }

        /// <summary>
        /// Always creates a public lobby; success or failure is reported later through
        /// OnLobbyCreated.
        /// </summary>
        public void CreateLobby(int maxPlayers)
        {
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, maxPlayers);
        }

        /// <summary>
        /// The outcome arrives later in OnJoinedLobby, which can still reject the lobby if its game
        /// has started.
        /// </summary>
        public void JoinLobby(LobbyID lobby)
        {
            SteamMatchmaking.JoinLobby(lobby.SteamID);
        }

        public void LeaveLobby(LobbyID lobbyID)
        {
            SteamMatchmaking.LeaveLobby(lobbyID.SteamID);
        }

        public void SetLobbyData(LobbyID lobby, string key, string value)
        {
            SteamMatchmaking.SetLobbyData(lobby.SteamID, key, value);
        }

        public void SetLobbyMemberData(LobbyID lobby, string key, string value)
        {
            SteamMatchmaking.SetLobbyMemberData(lobby.SteamID, key, value);
        }

        public void SetLobbyMemberLimit(LobbyID lobby, int maxPlayers)
        {
            SteamMatchmaking.SetLobbyMemberLimit(lobby.SteamID, maxPlayers);
        }

        public string GetLobbyData(LobbyID lobby, string key)
        {
            return SteamMatchmaking.GetLobbyData(lobby.SteamID, key);
        }

        public string GetLobbyMemberData(LobbyID lobby, UserID player, string key)
        {
            return SteamMatchmaking.GetLobbyMemberData(lobby.SteamID, player.SteamID, key);
        }

        public int GetLobbyMemberLimit(LobbyID lobby)
        {
            return SteamMatchmaking.GetLobbyMemberLimit(lobby.SteamID);
        }

        public int GetNumLobbyMembers(LobbyID lobby)
        {
            return SteamMatchmaking.GetNumLobbyMembers(lobby.SteamID);
        }

        public UserID GetLobbyMemberByIndex(LobbyID lobby, int idx)
        {
            // idx is expected in the range 0 to GetNumLobbyMembers - 1.
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby.SteamID, idx);

            return new UserID(member);
        }

        /// <summary>
        /// Filters apply to the next RequestLobbyList call, so set them before requesting.
        /// </summary>
        public void AddRequestLobbyListResultCountFilter(int max)
        {
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(max);
        }

        public void AddEqualStringFiliter(string key, string value)
        {
            SteamMatchmaking.AddRequestLobbyListStringFilter(key, value, ELobbyComparison.k_ELobbyComparisonEqual);
        }

        /// <summary>
        /// Matching lobbies are delivered asynchronously to OnLobbyMatchList.
        /// </summary>
        public void RequestLobbyList()
        {
            SteamMatchmaking.RequestLobbyList();
        }

        /// <summary>
        /// Builds its list synchronously from immediate friends who report a valid lobby in their
        /// current game. Two friends in the same lobby produce that lobby twice, and with no such
        /// friends the list is empty.
        /// </summary>
        public List<LobbyID> GetLobbiesThatContainFriends()
        {
            List<LobbyID> results = new List<LobbyID>();

            int friendCount = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);

            for (int i = 0; i < friendCount; i++)
            {
                CSteamID friendID = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                FriendGameInfo_t gameInfo;

                if (SteamFriends.GetFriendGamePlayed(friendID, out gameInfo) && gameInfo.m_steamIDLobby.IsValid())
                {
                    results.Add(new LobbyID(gameInfo.m_steamIDLobby));
                }
            }

            return results;
        }

        private static byte[] chatSendBuffer;

        /// <summary>
        /// Encoding.Unicode uses two bytes per character, so "hi" codes to 4 bytes and the
        /// 4096-byte buffer holds at most 2048 UTF-16 code units. A longer message makes GetBytes
        /// throw ArgumentException before anything is sent. Only codedLength bytes are sent, not
        /// the whole buffer.
        /// </summary>
        public void SendLobbyChatMsg(LobbyID lobby, string msg)
        {
            if (chatSendBuffer == null)
            {
                chatSendBuffer = new byte[4096];
            }

            int codedLength = Encoding.Unicode.GetBytes(msg, 0, msg.Length, chatSendBuffer, 0);
            SteamMatchmaking.SendLobbyChatMsg(lobby.SteamID, chatSendBuffer, codedLength);
        }

        /// <summary>
        /// Decimal form of the 64-bit Steam ID; TryParseUserID reverses it, so an ID of 123 becomes
        /// "123" and back.
        /// </summary>
        public string UserIDToString(UserID id)
        {
            CSteamID realID = id.SteamID;

            return realID.m_SteamID.ToString();
        }

        /// <summary>
        /// On text that is not a valid ulong, raw stays 0 and id is still assigned, built from 0,
        /// while the method returns false, so callers must check the result.
        /// </summary>
        public bool TryParseUserID(string str, out UserID id)
        {
            ulong raw;
            bool parsed = ulong.TryParse(str, out raw);
            id = new UserID(new CSteamID(raw));
            return parsed;
        }

        /// <summary>
        /// Reads one chat entry into the caller's buffer, which shadows the static chatReadBuffer.
        /// messageLength is the capacity passed to Steam, and the return value is the number of
        /// bytes written.
        /// </summary>
        public int GetLobbyChatEntry(LobbyID lobby, int chatID, out UserID msgSender, byte[] chatReadBuffer, uint messageLength)
        {
            CSteamID sender;
            EChatEntryType entryType;
            int length = SteamMatchmaking.GetLobbyChatEntry(lobby.SteamID, chatID, out sender, chatReadBuffer, (int)messageLength, out entryType);
            msgSender = new UserID(sender);
            return length;
        }

        /// <summary>
        /// Leaves the Steam lobby as soon as the game starts.
        /// </summary>
        public void OnGameBegun()
        {
            GameLobby.LeaveLobby();
        }

        public void OnQuitGame()
        {
        }

        /// <summary>
        /// Any result other than OK is logged with its code and reported as a creation failure.
        /// </summary>
        private static void OnLobbyCreated(LobbyCreated_t data)
        {
            if ((EResult)data.m_eResult == EResult.k_EResultOK)
            {
                LobbyID newID = new LobbyID(new CSteamID(data.m_ulSteamIDLobby));

                GameLobby.ServiceCallbackLobbyCreated(newID);
            }
            else
            {
                MyDebug.Error("Steam", "Failed to create lobby. Error " + data.m_eResult.ToString());

                GameLobby.ServiceCallbackLobbyCreateFailed();
            }
        }

        /// <summary>
        /// m_nLobbiesMatching gives the count. IDs are read back by index and invalid ones skipped,
        /// so the list may be shorter than the count or empty, and it is forwarded either way.
        /// </summary>
        private static void OnLobbyMatchList(LobbyMatchList_t lobbyMatchList)
        {
            List<LobbyID> lobbies = new List<LobbyID>();

            for (int i = 0; i < lobbyMatchList.m_nLobbiesMatching; i++)
            {
                CSteamID id = SteamMatchmaking.GetLobbyByIndex(i);

                if (id.IsValid())
                {
                    lobbies.Add(new LobbyID(id));
                }
            }

            GameLobby.ServiceCallbackNewLobbyListReceived(lobbies);
        }

        private static void OnJoinedLobby(LobbyEnter_t data)
        {
            if (data.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                CSteamID actualID = new CSteamID(data.m_ulSteamIDLobby);

                // A successful entry into a lobby whose "GameStarted" data equals exactly "true"
                // is reported as a failed entry, so games already in progress cannot be joined.
                if (SteamMatchmaking.GetLobbyData(actualID, "GameStarted") == "true")
                {
                    GameLobby.ServiceCallbackEnterLobbyFailed();
                    return;
                }


                LobbyID id = new LobbyID(new CSteamID(data.m_ulSteamIDLobby));
                GameLobby.ServiceCallbackEnterLobby(id);
            }
            else
            {
                GameLobby.ServiceCallbackEnterLobbyFailed();
            }
        }

        private static void OnLobbyChatUpdate(LobbyChatUpdate_t data)
        {
            // The state is a bit field, but only one callback fires per update, chosen by the
            // first set flag in the order entered, left, disconnected, kicked, banned. An update
            // with none of these flags is ignored.
            if ((data.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0)
            {
                GameLobby.ServiceCallbackPlayerJoinedLobby(new UserID(new CSteamID(data.m_ulSteamIDUserChanged)));
            }
            else if ((data.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft) != 0)
            {
                GameLobby.ServiceCallbackPlayerLeftLobby(new UserID(new CSteamID(data.m_ulSteamIDUserChanged)));
            }
            else if ((data.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeDisconnected) != 0)
            {
                GameLobby.ServiceCallbackPlayerDisconnected(new UserID(new CSteamID(data.m_ulSteamIDUserChanged)));
            }
            else if ((data.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeKicked) != 0)
            {
                GameLobby.ServiceCallbackPlayerKicked(new UserID(new CSteamID(data.m_ulSteamIDUserChanged)));
            }
            else if ((data.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeBanned) != 0)
            {
                GameLobby.ServiceCallbackPlayerBanned(new UserID(new CSteamID(data.m_ulSteamIDUserChanged)));
            }
        }

        /// <summary>
        /// Failed updates are dropped; a successful one is forwarded without saying which lobby or
        /// member changed.
        /// </summary>
        private static void OnLobbyDataUpdate(LobbyDataUpdate_t data)
        {
            if (data.m_bSuccess == 0)
            {
                return;
            }

            GameLobby.ServiceCallbackLobbyDataUpdated();
        }

        private static void OnChatMsgReceived(LobbyChatMsg_t msgData)
        {
            // Messages can arrive for any lobby the user is in, so anything outside the current
            // lobby, or any message when not in one, is dropped.
            if (!GameLobby.CurrentLobbyID.IsValid)
            {
                return;
            }
            if (msgData.m_ulSteamIDLobby != GameLobby.CurrentLobbyID.SteamID.m_SteamID)
            {
                return;
            }

            UserID user = new UserID(new CSteamID(msgData.m_ulSteamIDUser));

            if (chatReadBuffer == null)
            {
                chatReadBuffer = new byte[4096];
            }

            CSteamID teamID;
            EChatEntryType entryType;
            // Reads up to the full 4096 bytes. realLength is the byte count actually written, so 6
            // bytes decode to a 3-character string. The sender comes from the callback data, not
            // from the ID this read returns.
            int capacity = chatReadBuffer.Length;
            int realLength = SteamMatchmaking.GetLobbyChatEntry(GameLobby.CurrentLobbyID.SteamID, (int)msgData.m_iChatID, out teamID, chatReadBuffer, capacity, out entryType);

            string msg = Encoding.Unicode.GetString(chatReadBuffer, 0, realLength);

            GameLobby.ServiceCallbackChatMessageReceived(user, msg);
        }

        /// <summary>
        /// Registered so persona state changes are received; it takes no action.
        /// </summary>
        private static void OnPersonalStateChanged(PersonaStateChange_t ps)
        {

        }
    }
}
