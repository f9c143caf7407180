/*
 * Implements the GOG Galaxy lobby backend. Thin wrappers pass create, join, leave, data, member
 * and chat calls to GalaxyInstance.Matchmaking(), and every exception in them is logged through
 * MyDebug. Nested listener classes turn Galaxy callbacks into GameLobby.ServiceCallback calls. The
 * listeners and the lobby-search lists are static, so every instance shares them. A search runs in
 * stages: RequestLobbyList leads to OnLobbyList, which records each valid lobby and requests its
 * data. GameLobby receives the list only after two data listeners have reported every lobby's
 * data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Steamworks;
using Galaxy.Api;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.BackendService
{
    class GOGLobbyInterface : ILobbyInterface
    {
        /// <summary>
        /// Size in bytes of both chat buffers. UTF-16 uses two bytes per string character, so 4096
        /// bytes hold at most 2048 characters of one message.
        /// </summary>
        const int MAX_CHAT_MSG_SIZE = 4096;

        /// <summary>
        /// Runs parallel to foundLobbyList: entry i becomes true once lobby i's data has arrived,
        /// and the search result is reported when no false entry remains.
        /// </summary>
        static List<bool> lobbyDataFetched = new List<bool>();
        /// <summary>
        /// Valid lobbies from the latest lobby-list callback, in the order Galaxy returned them. It
        /// is cleared at the start of each new list.
        /// </summary>
        static List<LobbyID> foundLobbyList = new List<LobbyID>();
        /// <summary>
        /// Created on the first send and reused by every later send, across all instances.
        /// </summary>
        static byte[] chatSendBuffer;

        static GalaxyLobbyCreatedListener lobbyCreatedListener;
        static GalaxyLobbyEnteredListener lobbyEnteredListener;
        static GalaxyLobbyMatchListener lobbyMatchListener;
        static GalaxyLobbyDataListener lobbyDataListener;
        static GalaxyMemeberStateListener lobbyMemberStateListener;
        static GalaxyLobbyOwnerListener lobbyOwnerChangeListener;
        static GalaxyLobbyMessageListener lobbyMessageListener;
        static GalaxyLobbyDataRetrievedListener lobbyDataRetrievedListener;
        /// <summary>
        /// Set only after all eight listeners are registered, so registration happens once for all
        /// instances. UnregisterCallbacks clears it.
        /// </summary>
        static bool callbacksInitialized;

        public GOGLobbyInterface()
        {
            // If any registration throws, the flag stays false and the next constructed instance
            // repeats the whole sequence.
            if (!callbacksInitialized)
            {
                try
                {
                    lobbyCreatedListener = new GalaxyLobbyCreatedListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyCreated.GetListenerType(), lobbyCreatedListener);

                    lobbyEnteredListener = new GalaxyLobbyEnteredListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyEntered.GetListenerType(), lobbyEnteredListener);

                    lobbyMatchListener = new GalaxyLobbyMatchListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyList.GetListenerType(), lobbyMatchListener);

                    lobbyDataListener = new GalaxyLobbyDataListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyData.GetListenerType(), lobbyDataListener);

                    lobbyMemberStateListener = new GalaxyMemeberStateListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyMemberState.GetListenerType(), lobbyMemberStateListener);


                    lobbyOwnerChangeListener = new GalaxyLobbyOwnerListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyOwnerChange.GetListenerType(), lobbyOwnerChangeListener);

                    lobbyMessageListener = new GalaxyLobbyMessageListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyMessage.GetListenerType(), lobbyMessageListener);

                    lobbyDataRetrievedListener = new GalaxyLobbyDataRetrievedListener();
                    GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerLobbyDataRetrieve.GetListenerType(), lobbyDataRetrievedListener);

                    callbacksInitialized = true;
                }
                catch(Exception e)
                {
                    MyDebug.Error("GOG", "Exception thrown initializing lobby interface "+e);
                }
            }
        }

        /// <summary>
        /// Unregisters the eight shared listeners so that a later constructor can register new
        /// ones.
        /// </summary>
        public static void UnregisterCallbacks()
        {
            if (callbacksInitialized)
            {
                try
                {
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyCreated.GetListenerType(), lobbyCreatedListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyEntered.GetListenerType(), lobbyEnteredListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyList.GetListenerType(), lobbyMatchListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyData.GetListenerType(), lobbyDataListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyMemberState.GetListenerType(), lobbyMemberStateListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyOwnerChange.GetListenerType(), lobbyOwnerChangeListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyMessage.GetListenerType(), lobbyMessageListener);
                    GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerLobbyDataRetrieve.GetListenerType(), lobbyDataRetrievedListener);
                }
                catch (Exception e)
                {
                    MyDebug.Error("GOG", "Exception thrown unregistering callbacks "+e);
                }
                // Cleared even when unregistering threw, so the next constructor registers again
                // instead of treating the old listeners as active.
                callbacksInitialized = false;
            }
        }

        /// <summary>
        /// Requests a public, joinable lobby with topology type FCM. The result arrives later in
        /// GalaxyLobbyCreatedListener, not as a return value.
        /// </summary>
        public void CreateLobby(int maxPlayers)
        {
            try
            {
                GalaxyInstance.Matchmaking().CreateLobby(LobbyType.LOBBY_TYPE_PUBLIC, (uint)maxPlayers, true, LobbyTopologyType.LOBBY_TOPOLOGY_TYPE_FCM);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown creating lobby " + e);
            }
        }
        /// <summary>
        /// Asynchronous: success or failure is reported through GalaxyLobbyEnteredListener, which
        /// can still refuse a lobby whose game has started.
        /// </summary>
        public void JoinLobby(LobbyID lobby)
        {
            try
            {
                GalaxyInstance.Matchmaking().JoinLobby(lobby.GalaxyID);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown joining lobby " + e);
            }
        }
        public void LeaveLobby(LobbyID lobbyID)
        {
            try
            {
                GalaxyInstance.Matchmaking().LeaveLobby(lobbyID.GalaxyID);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown leaving lobby " + e);
            }
        }
        public void SetLobbyData(LobbyID lobby, string key, string value)
        {
            try
            {
                GalaxyInstance.Matchmaking().SetLobbyData(lobby.GalaxyID, key, value);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown setting lobby data " + e);
            }
        }
        public void SetLobbyMemberData(LobbyID lobby, string key, string value)
        {
            try
            {
                GalaxyInstance.Matchmaking().SetLobbyMemberData(lobby.GalaxyID, key, value);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown setting lobby member data " + e);
            }
        }
        /// <summary>
        /// maxPlayers is cast to uint for Galaxy, and GetLobbyMemberLimit casts the stored value
        /// back to int.
        /// </summary>
        public void SetLobbyMemberLimit(LobbyID lobby, int maxPlayers)
        {
            try
            {
                GalaxyInstance.Matchmaking().SetMaxNumLobbyMembers(lobby.GalaxyID, (uint)maxPlayers);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown setting lobby member limit " + e);
            }
        }

        /// <summary>
        /// On any exception the key is logged with the error and an empty string is returned, the
        /// same value returned for a key that was never set.
        /// </summary>
        public string GetLobbyData(LobbyID lobby, string key)
        {
            try
            {
                return GalaxyInstance.Matchmaking().GetLobbyData(lobby.GalaxyID, key);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown getting lobby data " + key +" "+ e);
            }
            return String.Empty;
        }
        public string GetLobbyMemberData(LobbyID lobby, UserID player, string key)
        {
            try
            {
                return GalaxyInstance.Matchmaking().GetLobbyMemberData(lobby.GalaxyID, player.GalaxyID, key);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown getting lobby member data " + key + " " + e);
            }
            return String.Empty;
        }
        /// <summary>
        /// Falls back to 1 on exception. GetNumLobbyMembers below falls back to 0.
        /// </summary>
        public int GetLobbyMemberLimit(LobbyID lobby)
        {
            try
            {
                return (int)GalaxyInstance.Matchmaking().GetMaxNumLobbyMembers(lobby.GalaxyID);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown getting lobby member limit " + e);
            }
            return 1;
        }
        public int GetNumLobbyMembers(LobbyID lobby)
        {
            try
            {
                return (int)GalaxyInstance.Matchmaking().GetNumLobbyMembers(lobby.GalaxyID);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown getting num lobby members " + e);
            }
            return 0;
        }
        /// <summary>
        /// idx is cast to uint for Galaxy. On exception a parameterless UserID is returned in place
        /// of a member.
        /// </summary>
        public UserID GetLobbyMemberByIndex(LobbyID lobby, int idx)
        {
            try
            {
                GalaxyID id = GalaxyInstance.Matchmaking().GetLobbyMemberByIndex(lobby.GalaxyID, (uint)idx);
                return new UserID(id);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown getting lobby member " + e);
            }
            return new UserID();
        }

        public void AddRequestLobbyListResultCountFilter(int max)
        {
        }
        /// <summary>
        /// Adds an equality filter on a lobby data key, which Galaxy applies to the following
        /// RequestLobbyList.
        /// </summary>
        public void AddEqualStringFiliter(string key, string value)
        {
            try
            {
                GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter(key, value,LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown adding filter string "+e);
            }
        }
        /// <summary>
        /// Starts an asynchronous search. Results pass through GalaxyLobbyMatchListener and then
        /// the two data listeners before GameLobby receives the list.
        /// </summary>
        public void RequestLobbyList()
        {
            try
            {
                GalaxyInstance.Matchmaking().RequestLobbyList();
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown requesting lobby list " + e);
            }
        }

        public List<LobbyID> GetLobbiesThatContainFriends()
        {
            List<LobbyID> list = new List<LobbyID>();
            return list;
        }

        /// <summary>
        /// Encodes msg as UTF-16 into the shared buffer. For example, "hi" gives byteCount 4. A
        /// message longer than 2048 characters makes GetBytes throw, which is logged, and nothing
        /// is sent.
        /// </summary>
        public void SendLobbyChatMsg(LobbyID lobby, string msg)
        {
            if (chatSendBuffer == null)
            {
                chatSendBuffer = new byte[MAX_CHAT_MSG_SIZE];
            }
            

            try
            {
                // We are sending the string as UTF-16 unicode.
                int byteCount = System.Text.Encoding.Unicode.GetBytes(msg, 0, msg.Length, chatSendBuffer, 0);


                // byteCount, not the buffer length, limits what is sent, so leftover bytes from a
                // longer earlier message are not included.
                GalaxyInstance.Matchmaking().SendLobbyMessage(lobby.GalaxyID, chatSendBuffer, (uint)byteCount);
            }
            catch (Exception e)
            {
                MyDebug.Error("GOG", "Exception thrown sending lobby chat message " + e);
            }
        }

        /// <summary>
        /// Writes the Galaxy ID as its decimal 64-bit number, the form that TryParseUserID reads
        /// back.
        /// </summary>
        public string UserIDToString(UserID id)
        {
            return id.GalaxyID.ToUint64().ToString();
        }

        /// <summary>
        /// If parsing fails, raw is 0 and id still receives a UserID wrapping GalaxyID(0). Callers
        /// must check the return value, not id.
        /// </summary>
        public bool TryParseUserID(string str, out UserID id)
        {
            ulong raw;
            bool parsed = ulong.TryParse(str, out raw);
            id = new UserID(new GalaxyID(raw));
            return parsed;
        }

        /// <summary>
        /// Reads entry chatID of the lobby into chatReadBuffer and reports its sender. The returned
        /// value is the length Galaxy gives back, in bytes.
        /// </summary>
        public int GetLobbyChatEntry(LobbyID lobby, int chatID, out UserID msgSender, byte[] chatReadBuffer, uint messageLength)
        {
            GalaxyID sender = new GalaxyID();
            int length = (int)GalaxyInstance.Matchmaking().GetLobbyMessage(lobby.GalaxyID, (uint)chatID, ref sender, ref chatReadBuffer, messageLength);
            msgSender = new UserID(sender);
            return length;
        }

        /// <summary>
        /// Marks the player as out of the lobby stage without leaving the lobby. Leaving happens in
        /// OnQuitGame.
        /// </summary>
        public void OnGameBegun()
        {
            GameLobby.InLobby = false;
        }

        /// <summary>
        /// Leaves the current lobby, then resets CurrentLobbyID to a default LobbyID whose IsValid
        /// is false. The data and message listeners check this to tell that no lobby is joined.
        /// </summary>
        public void OnQuitGame()
        {
            LeaveLobby(GameLobby.CurrentLobbyID);
            GameLobby.CurrentLobbyID = new LobbyID();
        }



        /// <summary>
        /// Passes a created lobby to GameLobby, or logs the result code and reports failure.
        /// </summary>
        class GalaxyLobbyCreatedListener : ILobbyCreatedListener
        {
            public override void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult _result)
            {
                if(_result == LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS)
                {
                    LobbyID id = new LobbyID(lobbyID);
                    GameLobby.ServiceCallbackLobbyCreated(id);
                }
                else
                {
                    MyDebug.Error("GOG", "Failed to create lobby. Error " + _result.ToString());
                    GameLobby.ServiceCallbackLobbyCreateFailed();
                }
            }
        }

        class GalaxyLobbyEnteredListener : ILobbyEnteredListener
        {
            public override void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult _result)
            {
                if(_result == LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS)
                {
                    // Entering counts as success only if Galaxy succeeded and the lobby's
                    // "GameStarted" data is not "true". A started game is reported as an enter
                    // failure, the same as a Galaxy error.
                    string data = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "GameStarted");
                    if(data == "true")
                    {
                        GameLobby.ServiceCallbackEnterLobbyFailed();
                        return;
                    }
                    LobbyID id = new LobbyID(lobbyID);
                    GameLobby.ServiceCallbackEnterLobby(id);
                }
                else
                {
                    GameLobby.ServiceCallbackEnterLobbyFailed();
                }
            }
        }

        /// <summary>
        /// Handles the first stage of a lobby search: it rebuilds the shared list and requests each
        /// lobby's data.
        /// </summary>
        class GalaxyLobbyMatchListener : ILobbyListListener
        {
            public override void OnLobbyList(uint lobbyCount, bool ioFailure)
            {
                // On an I/O failure nothing is cleared or reported, so the previous list and flags
                // stay as they were.
                if (ioFailure)
                {
                    MyDebug.Error("GOG", "Error retrieving lobby list");
                    return;
                }

                // Both lists are cleared together and filled together below, which keeps their
                // indices aligned.
                foundLobbyList.Clear();
                lobbyDataFetched.Clear();
                for (uint i = 0; i < lobbyCount; i++)
                {
                    try
                    {
                        GalaxyID id = GalaxyInstance.Matchmaking().GetLobbyByIndex(i);
                        // Invalid IDs are skipped, so foundLobbyList can hold fewer than
                        // lobbyCount entries. For example, lobbyCount 3 with one invalid ID gives
                        // two entries and two false flags.
                        if(id.IsValid())
                        {
                            foundLobbyList.Add(new LobbyID(id));
                            lobbyDataFetched.Add(false);
                        }
                    }
                    catch
                    {
                        // An exception at one index is logged, and the loop continues with the
                        // next index.
                        MyDebug.Error("GOG", "Exception thrown retrieving lobby data index " + i);
                    }
                }

                // With no lobbies there is no data to wait for, so the empty list is reported at
                // once. Otherwise the report waits until every lobby's data has arrived.
                if (foundLobbyList.Count == 0)
                {
                    GameLobby.ServiceCallbackNewLobbyListReceived(foundLobbyList);
                }
                else
                {
                    foreach (var x in foundLobbyList)
                    {
                        GalaxyInstance.Matchmaking().RequestLobbyData(x.GalaxyID);
                    }
                }
            }
        }

        /// <summary>
        /// Receives data-change notifications for both the joined lobby and the lobbies of a
        /// running search.
        /// </summary>
        class GalaxyLobbyDataListener : ILobbyDataListener
        {
            public override void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID)
            {
                // A valid memberID means a member's data changed. This is forwarded without
                // checking which lobby it belongs to.
                if(memberID.IsValid())
                {
                    // This is member data
                    GameLobby.ServiceCallbackLobbyDataUpdated();
                }
                else
                {
                    // While in a lobby, lobby-wide updates from other lobbies are dropped and the
                    // search flags are left unchanged.
                    if(GameLobby.CurrentLobbyID.IsValid)
                    {
                        if(GameLobby.CurrentLobbyID.GalaxyID == lobbyID)
                        {
                            GameLobby.ServiceCallbackLobbyDataUpdated();
                        }
                        return;
                    }

                    // Outside a lobby, an update for a listed lobby marks its data as fetched, and
                    // once every flag is true the list goes to GameLobby. With three lobbies, the
                    // third arrival triggers the report.
                    int idx = foundLobbyList.FindIndex(x => x.GalaxyID == lobbyID);
                    if (idx != -1)
                    {
                        lobbyDataFetched[idx] = true;

                        if (lobbyDataFetched.Exists(x => x == false))
                        {
                            // still waiting on others
                        }
                        else
                        {
                            GameLobby.ServiceCallbackNewLobbyListReceived(foundLobbyList);
                        }
                    }
                }
            }
        }

        class GalaxyMemeberStateListener : ILobbyMemberStateListener
        {
            public override void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange)
            {
                // Ignores state changes from any lobby other than the current one.
                if (lobbyID != GameLobby.CurrentLobbyID.GalaxyID)
                    return;

                // Each of the five handled changes maps to one GameLobby callback, with the member
                // wrapped as a UserID. Any other value is ignored.
                switch (memberStateChange)
                {
                    case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_BANNED:
                        GameLobby.ServiceCallbackPlayerBanned(new UserID(memberID));
                        break;
                    case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_DISCONNECTED:
                        GameLobby.ServiceCallbackPlayerDisconnected(new UserID(memberID));
                        break;
                    case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_ENTERED:
                        GameLobby.ServiceCallbackPlayerJoinedLobby(new UserID(memberID));
                        break;
                    case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_KICKED:
                        GameLobby.ServiceCallbackPlayerKicked(new UserID(memberID));
                        break; 
                    case LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGE_LEFT:
                        GameLobby.ServiceCallbackPlayerLeftLobby(new UserID(memberID));
                        break;
                }
            }
        }

        class GalaxyLobbyOwnerListener : ILobbyOwnerChangeListener
        {
            public override void OnLobbyOwnerChanged(GalaxyID lobbyID, GalaxyID newOwnerID)
            {
            }
        }

        class GalaxyLobbyMessageListener : ILobbyMessageListener
        {
            /// <summary>
            /// Shared by every message callback and allocated on the first message from the current
            /// lobby.
            /// </summary>
            static byte[] chatReadBuffer;
            public override void OnLobbyMessageReceived(GalaxyID lobbyID, GalaxyID senderID, uint messageID, uint messageLength)
            {
                // Messages are dropped when no lobby is joined or when they come from a lobby
                // other than the current one.
                if (!GameLobby.CurrentLobbyID.IsValid)
                    return;

                if (lobbyID != GameLobby.CurrentLobbyID.GalaxyID)
                    return;

                UserID user = new UserID(senderID);


                if(chatReadBuffer == null)
                {
                    chatReadBuffer = new byte[MAX_CHAT_MSG_SIZE];
                }
                try
                {
                    GalaxyID gid = new GalaxyID();
                    // Reads into the shared buffer, then decodes only the returned length as
                    // UTF-16, matching how SendLobbyChatMsg encodes. The sender reported to
                    // GameLobby is senderID from the callback.
                    int chatMsgLength = (int)GalaxyInstance.Matchmaking().GetLobbyMessage(lobbyID, messageID, ref gid, ref chatReadBuffer, messageLength);
                    string dataAsString = System.Text.Encoding.Unicode.GetString(chatReadBuffer, 0, chatMsgLength);

                    GameLobby.ServiceCallbackChatMessageReceived(user, dataAsString);
                }
                catch(Exception e)
                {
                    MyDebug.Error("GOG", "Exception thrown reading received lobby message " + e);
                }
            }
        }

        /// <summary>
        /// A second source of completion for the lobby search. Success marks the lobby's flag the
        /// same way GalaxyLobbyDataListener does, and failure is only logged.
        /// </summary>
        class GalaxyLobbyDataRetrievedListener : ILobbyDataRetrieveListener
        {
            public override void OnLobbyDataRetrieveFailure(GalaxyID lobbyID, ILobbyDataRetrieveListener.FailureReason failureReason)
            {
                MyDebug.Error("GOG", "Error retrieving lobby data "+ lobbyID + " "+failureReason);
            }
            public override void OnLobbyDataRetrieveSuccess(GalaxyID lobbyID)
            {
                int idx = foundLobbyList.FindIndex(x => x.GalaxyID == lobbyID);
                if (idx != -1)
                {
                    lobbyDataFetched[idx] = true;

                    if (lobbyDataFetched.Exists(x => x == false))
                    {
                        // still waiting on others
                    }
                    else
                    {
                        GameLobby.ServiceCallbackNewLobbyListReceived(foundLobbyList);
                    }
                }
            }
        }
    }
}
