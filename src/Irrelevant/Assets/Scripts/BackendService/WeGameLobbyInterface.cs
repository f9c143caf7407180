/*
 * Exposes rail rooms as the game's lobby service. Calls such as CreateLobby, JoinLobby and
 * RequestLobbyList only start asynchronous rail requests. Their results arrive through the event
 * handlers the constructor registers, which open room handles and report to GameLobby through its
 * ServiceCallback methods. Shared static fields hold the chosen zone, the one room we are in and
 * one cached handle for reading other rooms, so room lists and room opens depend on
 * ZoneListResultHander having picked a zone first. Joining runs JoinLobby, RoomJoinedHandler, then
 * GotRoomMembersHandler before the lobby is entered. Chat is carried as a numbered member metadata
 * value and put back in order per sender on receipt.
 */
using System.Collections.Generic;
using rail;
using System;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;

namespace Irrelevant.Assets.Scripts.BackendService
{
    internal partial class WeGameLobbyInterface : ILobbyInterface
    {
        /// <summary>
        /// Set by RoomJoinedHandler from the join result and used by GotRoomMembersHandler once the
        /// member list arrives; a host who created the room never sets it.
        /// </summary>
        private LobbyID lobbyWeJoined;
        /// <summary>
        /// Owner read once when a join succeeds; owner-change events go to MiscEventHandler, which
        /// leaves this unchanged.
        /// </summary>
        private RailID lobbyHost;

        /// <summary>
        /// Registration happens once, guarded by the static flag, so every handler delegate is
        /// bound to the first instance built. Instance fields such as lobbyWeJoined are read from
        /// that instance when events arrive, and later instances register nothing.
        /// </summary>
        public WeGameLobbyInterface()
        {
 
            if (!callbacksInitialized)
            {
                WeGameManager.RegisterCallback(RAILEventID.kZoneListResult, ZoneListResultHander);
                WeGameManager.RegisterCallback(RAILEventID.kCreateRoomResult, RoomCreatedHandler);
                WeGameManager.RegisterCallback(RAILEventID.kAsyncGetRoomListResult, RoomListReceivedHandler);
                WeGameManager.RegisterCallback(RAILEventID.kJoinRoomResult, RoomJoinedHandler);

                WeGameManager.RegisterCallback(RAILEventID.kMetadataChanged, MetadataChangedHandler);
                WeGameManager.RegisterCallback(RAILEventID.kLeaveRoomResult, LeaveRoomHandler);
                WeGameManager.RegisterCallback(RAILEventID.kNotifyMemberChange, MemberChangedHandler);

                WeGameManager.RegisterCallback(RAILEventID.kNotifyMemberKicked, PlayerKickeddHandler);
                WeGameManager.RegisterCallback(RAILEventID.kMemberMetadataChanged, MemberMetadataChangedHandler);
                // Joinable, room-type and owner-change results are routed to MiscEventHandler,
                // which takes no action on them.
                WeGameManager.RegisterCallback(RAILEventID.kSetRoomJoinableResult, MiscEventHandler);
                WeGameManager.RegisterCallback(RAILEventID.kChangeRoomTypeResult, MiscEventHandler);
                WeGameManager.RegisterCallback(RAILEventID.kAsyncGetRoomMembersResult, GotRoomMembersHandler);
                WeGameManager.RegisterCallback(RAILEventID.kRoomOwnerChanged, MiscEventHandler);
                WeGameManager.RegisterCallback(RAILEventID.kRoomDataReceived, RoomDataReceivedHandler);

                callbacksInitialized = true;
            }
        }

        /// <summary>
        /// Per-sender list of chat lines already passed to GameLobby, in the order they were
        /// emitted; GetLastMessageNumber reads the last entry as the sender's high-water mark.
        /// Cleared when creating or joining a lobby.
        /// </summary>
        private static Dictionary<ulong,List<ChatMessage>> chatRecord = new Dictionary<ulong,List<ChatMessage>>();
        /// <summary>
        /// Messages that arrived ahead of a gap, per sender; each is let out at once, as the
        /// overwritten numbers never show up.
        /// </summary>
        private static Dictionary<ulong,List<ChatMessage>> outOfOrderMessages = new Dictionary<ulong,List<ChatMessage>>();
        /// <summary>
        /// Sequence number for our next outgoing chat line. It is static and not reset by
        /// ClearChatHistory, so after the first lobby it starts above zero; receivers accept any
        /// first number from a sender because they hold no record of that sender yet.
        /// </summary>
        private static int NextChatMessageNumber = 0;

        /// <summary>
        /// Only starts creation: currentRoom is not touched until RoomCreatedHandler opens the new
        /// room and reports success or failure. The room goes into whatever currentZoneID holds,
        /// which only ZoneListResultHander sets.
        /// </summary>
        public void CreateLobby(int maxPlayers)
        {
            string lobbyName = string.Empty;
            // Used as the name argument to AsyncCreateRoom when GetPlayerName fails.
            string playerName = "Test";
            string name;
            if(rail.rail_api.RailFactory().RailPlayer().GetPlayerName(out name) == RailResult.Success)
            {
                playerName = name;
            }

            RoomOptions options = new RoomOptions();
            options.max_members = (uint)maxPlayers;
            options.zone_id = currentZoneID;
            options.type = EnumRoomType.kRoomTypePublicInvisible;
            options.enable_team_voice = true;

            IRailRoom creation_result = rail.rail_api.RailFactory().RailRoomHelper().AsyncCreateRoom(options, playerName, lobbyName);
            if (creation_result == null)
            {
                MyDebug.Error("rail", "Null result returned creating room");
            }
            // History is cleared before the result arrives, so sequence numbers from a previous
            // lobby cannot suppress lines in the new one.
            ClearChatHistory();
            //For multiers such as the storm this needs to be capped at the actual max players in a game
            maxPlayersAllowedInLobby = maxPlayers;
        }
        /// <summary>
        /// A handle is opened first because AsyncJoinRoom is called on the room object. If the open
        /// fails the handle is dropped, no join request is made and GameLobby is not told.
        /// </summary>
        public void JoinLobby(LobbyID lobbyID)
        {
            ClearChatHistory();

            RailResult openResult = default(RailResult);
            currentRoom = rail.rail_api.RailFactory().RailRoomHelper().OpenRoom(currentZoneID, lobbyID.GenericID, ref openResult);
            if(openResult != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error opening room to join " + lobbyID.GenericID);
                currentRoom = null;
                return;
            }
            // Success here only means the request went out; the outcome comes to
            // RoomJoinedHandler, which opens its own handle into currentRoom.
            RailResult joinResult = currentRoom.AsyncJoinRoom(string.Empty, string.Empty);
            if(joinResult != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error trying to join room " + lobbyID.GenericID);
            }
        }
        /// <summary>
        /// Ignores lobbyID and leaves whatever room is current; the handle is released and cleared
        /// later in LeaveRoomHandler, not here.
        /// </summary>
        public void LeaveLobby(LobbyID lobbyID)
        {
            if(currentRoom != null)
            {
                currentRoom.Leave();
            }
        }
        /// <summary>
        /// Does nothing when no room is held. Writes a single key; when the change is announced
        /// with our own ID as changer, MetadataChangedHandler reports it as a lobby data update.
        /// </summary>
        public void SetLobbyData(LobbyID lobby, string key, string value)
        {
            if(currentRoom != null)
            {
                List<RailKeyValue> values = new List<RailKeyValue>(1);
                RailKeyValue newValue = new RailKeyValue();
                newValue.key = key;
                newValue.value = value;
                values.Add(newValue);

                RailResult result = currentRoom.AsyncSetRoomMetadata(values, "Test Server Broadcast");
                if(result != RailResult.Success)
                {
                    MyDebug.Error("Rail", "Error setting room data " + key + " " + result);
                }
            }
        }
        /// <summary>
        /// Sets the key on our own member entry only. Chat uses the key LastChatMessage on this
        /// same entry, so a value written to that key here that parses as number:%%#text would be
        /// read by other members as a chat line.
        /// </summary>
        public void SetLobbyMemberData(LobbyID lobby, string key, string value)
        {
            if(currentRoom != null)
            {
                List<RailKeyValue> values = new List<RailKeyValue>(1);
                RailKeyValue newValue = new RailKeyValue();
                newValue.key = key;
                newValue.value = value;
                values.Add(newValue);

                RailResult result = currentRoom.AsyncSetMemberMetadata(WeGameManager.PlayerID, values, "Player Changed Data");
                if (result != RailResult.Success)
                {
                    MyDebug.Error("Rail", "Error setting member data " + key + " " + result);
                }
            }
        }
        /// <summary>
        /// The lobby argument is ignored. The new limit takes effect at once only if we own the
        /// room, through SetJoinableForMaxPlayers.
        /// </summary>
        public void SetLobbyMemberLimit(LobbyID lobby, int maxPlayers)
        {
            maxPlayersAllowedInLobby = maxPlayers;
            SetJoinableForMaxPlayers();
        }
        /// <summary>
        /// Reads from our room only when it is this lobby and we are listed as a member; otherwise
        /// the room is opened or reused through the single cached handle. Missing keys and open
        /// failures both end in an empty string.
        /// </summary>
        public string GetLobbyData(LobbyID lobby, string key)
        {
            if(HoldsRoom(lobby) && currentRoom.IsUserInRoom(WeGameManager.PlayerID))
            {
                string value;
                bool result = currentRoom.GetRoomMetadata(key, out value);
                if(result)
                {
                    return value;
                }
                MyDebug.Error("Rail", "Error getting metadata " + key);
            }
            else if(OpenTemporaryRoom(lobby))
            {
                string value;
                bool result = lastQueriedRoom.GetRoomMetadata(key, out value);
                if (result)
                {
                    return value;
                }
                MyDebug.Error("Rail", "Error getting metadata " + key);
            }

            return string.Empty;
        }
        /// <summary>
        /// Unlike GetLobbyData, any held room is read whatever lobby is passed; the cached handle
        /// is used only when no room is held.
        /// </summary>
        public string GetLobbyMemberData(LobbyID lobby, UserID player, string key)
        {
            string data = string.Empty;
            if(currentRoom != null)
            {
                RailID playerID = new RailID();
                playerID.id_ = player.GenericId;
                if(!currentRoom.GetMemberMetadata(playerID, key, out data))
                {
                    MyDebug.Error("Rail", "Error getting player data " + playerID.id_ + " " + key);
                }
            }
            else if(OpenTemporaryRoom(lobby))
            {
                RailID playerID = new RailID();
                playerID.id_ = player.GenericId;
                if (!lastQueriedRoom.GetMemberMetadata(playerID, key, out data))
                {
                    MyDebug.Error("Rail", "Error getting player data " + playerID.id_ + " " + key);
                }
            }
            return data;
        }
        /// <summary>
        /// Returns the room's own member cap, which can differ from maxPlayersAllowedInLobby; 0
        /// when the room cannot be opened.
        /// </summary>
        public int GetLobbyMemberLimit(LobbyID lobby)
        {
            if(HoldsRoom(lobby))
            {
                uint max = currentRoom.GetMaxMembers();
                return (int)max;
            }
            else if(OpenTemporaryRoom(lobby))
            {
                uint max = lastQueriedRoom.GetMaxMembers();
                return (int)max;
            }
            return 0;
        }
        public int GetNumLobbyMembers(LobbyID lobby)
        {
            if(HoldsRoom(lobby))
            {
                return (int)currentRoom.GetNumOfMembers();
            }
            else if(OpenTemporaryRoom(lobby))
            {
                return (int)lastQueriedRoom.GetNumOfMembers();
            }
            return 0;
        }
        /// <summary>
        /// As in GetLobbyMemberData, any held room answers regardless of lobby. idx is cast to
        /// uint, and the result is UserID(0) when no room can be opened.
        /// </summary>
        public UserID GetLobbyMemberByIndex(LobbyID lobby, int idx)
        {
            if(currentRoom != null)
            {
                RailID member = currentRoom.GetMemberByIndex((uint)idx);
                return new UserID(member.id_);
            }
            else if(OpenTemporaryRoom(lobby))
            {
                RailID member = lastQueriedRoom.GetMemberByIndex((uint)idx);
                return new UserID(member.id_);
            }
            return new UserID(0);
        }
        public void AddRequestLobbyListResultCountFilter(int max)
        {

        }
        public void AddEqualStringFiliter(string key, string value)
        {

        }
        /// <summary>
        /// Zone first, rooms second: with no zone chosen this only asks for the zone list, and
        /// ZoneListResultHander calls back in once it has picked one, so a single call yields a
        /// room list after two round trips.
        /// </summary>
        public void RequestLobbyList()
        {
            if(currentZoneID == 0)
            {
                RailResult result = rail.rail_api.RailFactory().RailZoneHelper().AsyncGetZoneList(string.Empty);
                if(result != RailResult.Success)
                {
                    MyDebug.Error("rail", "Error getting zone list " + result.ToString());
                }
            }
            else
            {
                List<RoomInfoListFilter> filters = new List<RoomInfoListFilter>();
                List<RoomInfoListSorter> sorters = new List<RoomInfoListSorter>();
                string name = "";
                // Uses the bounds 0 and 50 with empty sorter and filter lists; the list arrives in
                // RoomListReceivedHandler.
                RailResult result = rail.rail_api.RailFactory().RailZoneHelper().AsyncGetRoomListInZone(currentZoneID, 0, 50, sorters, filters, name);
                if (result != RailResult.Success)
                {
                    MyDebug.Error("rail", "Error getting zone list " + result.ToString());
                }
            }
        }
        public void SendLobbyChatMsg(LobbyID lobby, string msg)
        {
            
            if (currentRoom != null)
            {
                string endian = NextChatMessageNumber.ToString() + ":%%#" + msg;
                // The number advances even if the write below fails, so receivers then see a gap,
                // which CheckPlayerMetadataUpdated handles by emitting the next line at once.
                NextChatMessageNumber++;
                string chatKey = "LastChatMessage";
                List<RailKeyValue> values = new List<RailKeyValue>(1);
                RailKeyValue newValue = new RailKeyValue();
                newValue.key = chatKey;
                newValue.value = endian;
                values.Add(newValue);

                RailResult result = currentRoom.AsyncSetMemberMetadata(WeGameManager.PlayerID, values, "");
                if (result != RailResult.Success)
                {
                    MyDebug.Error("Rail", "Error setting meta data for chat " + result);
                }
                else
                {
                    // Our own change comes back only as a data update, so our line is shown here.
                    GameLobby.ServiceCallbackChatMessageReceived(new UserID(WeGameManager.PlayerID.id_), msg);
                }
            }
        }
        /// <summary>
        /// Decimal form of the raw ID, which TryParseUserID reads back.
        /// </summary>
        public string UserIDToString(UserID id)
        {
            return id.GenericId.ToString();
        }
        public bool TryParseUserID(string str, out UserID id)
        {
            ulong raw;
            bool parsed = ulong.TryParse(str, out raw);
            // When parsing fails raw is 0, so id becomes UserID(0) and the method returns false.
            id = new UserID(raw);
            return parsed;
        }
        /// <summary>
        /// Chat rides on member data here (see SendLobbyChatMsg), so there are no entries to read.
        /// </summary>
        public int GetLobbyChatEntry(LobbyID lobby, int chatID, out UserID msgSender, byte[] chatReadBuffer, uint messageLength)
        {
            // Always reports zero bytes and a default sender.
            msgSender = new UserID();
            return 0;
        }
        public List<LobbyID> GetLobbiesThatContainFriends()
        {
            return new List<LobbyID>();
        }
        public void OnGameBegun()
        {

        }
        /// <summary>
        /// Leaves as LeaveLobby does; release of the handle waits for LeaveRoomHandler.
        /// </summary>
        public void OnQuitGame()
        {
            if(currentRoom != null)
            {
                currentRoom.Leave();
            }
        }
        /// <summary>
        /// Only zone 1 is taken, and only while no zone is set; it is also written to the room
        /// helper's current zone before the room list is requested again. If the list holds no zone
        /// 1, currentZoneID stays 0 and the next RequestLobbyList asks for zones again.
        /// </summary>
        private void ZoneListResultHander(RAILEventID event_id, EventBase data)
        {
            ZoneInfoList zonelist = (ZoneInfoList)data;
            foreach(var zone in zonelist.zone_info)
            {
                if (currentZoneID == 0 && zone.zone_id == 1)
                {
                    currentZoneID = zone.zone_id;
                    rail.rail_api.RailFactory().RailRoomHelper().current_zone_id = currentZoneID;
                    RequestLobbyList();
                }
            }
        }
        /// <summary>
        /// On success the room is opened into currentRoom and marked GameStarted false so a
        /// joiner's RoomJoinedHandler accepts it. It is then reported as both created and entered;
        /// a host skips the member-list step that joiners go through.
        /// </summary>
        private static void RoomCreatedHandler(RAILEventID event_id, EventBase data)
        {
            if(data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error creating room " + data.result);
                GameLobby.ServiceCallbackLobbyCreateFailed();
                return;
            }
            CreateRoomInfo info = (CreateRoomInfo)data;
            RailResult openResult = default(RailResult);
            currentRoom = rail.rail_api.RailFactory().RailRoomHelper().OpenRoom(currentZoneID, info.room_id, ref openResult);
            if(openResult != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error opening creating room " + openResult);
                GameLobby.ServiceCallbackLobbyCreateFailed();
                return;
            }
            currentRoom.SetRoomMetadata("GameStarted", "false");
            LobbyID newId = new LobbyID(info.room_id);
            GameLobby.ServiceCallbackLobbyCreated(newId);
            GameLobby.ServiceCallbackEnterLobby(newId);
        }

        /// <summary>
        /// Turns the room list into LobbyIDs for GameLobby; errors are only logged, so GameLobby
        /// receives no list on failure.
        /// </summary>
        private void RoomListReceivedHandler(RAILEventID event_id, EventBase data)
        {
            if (data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error getting room list " + data.result);
                return;
            }
            else
            {
                RoomInfoList info = (RoomInfoList)data;
                List<LobbyID> allRooms = new List<LobbyID>();
                for (int i = 0; i < info.room_info.Count; i++)
                {
                    RoomInfo room = info.room_info[i];
                    //Since we are keeping rooms between screens, when returning from the multiplayer screen we will list our own rooms
                    //so exclude rooms we are the host of from the listing
                    if (room.owner_id != WeGameManager.PlayerID)
                    {
                        allRooms.Add(new LobbyID((ulong)room.room_id));
                    }
                }
                GameLobby.ServiceCallbackNewLobbyListReceived(allRooms);
            }
        }

        /// <summary>
        /// Second step of joining. The room is opened again by the ID in the result, and
        /// lobbyWeJoined and lobbyHost are recorded before the GameStarted check.
        /// </summary>
        private void RoomJoinedHandler(RAILEventID event_id, EventBase data)
        {
            if(data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error joining room " + data.result);
                GameLobby.ServiceCallbackEnterLobbyFailed();
                return;
            }
            JoinRoomInfo info = (JoinRoomInfo)data;
            RailResult openResult = default(RailResult);
            currentRoom = rail.rail_api.RailFactory().RailRoomHelper().OpenRoom(currentZoneID, info.room_id, ref openResult);
            if(openResult != RailResult.Success)
            {
                currentRoom = null;
                MyDebug.Error("Rail", "Error opening room " + openResult);
                GameLobby.ServiceCallbackEnterLobbyFailed();
                return;
            }
            lobbyWeJoined = new LobbyID((ulong)info.room_id);
            lobbyHost = currentRoom.GetOwnerId();
            string gameStarted;
            currentRoom.GetRoomMetadata("GameStarted", out gameStarted);
            // A room already in game counts as a failed join and is left; LeaveRoomHandler then
            // releases it and clears the current room.
            if(gameStarted == "true")
            {
                GameLobby.ServiceCallbackEnterLobbyFailed();
                currentRoom.Leave();
                return;
            }
            // Entering the lobby waits until the member list arrives in GotRoomMembersHandler.
            RailResult memberResult = currentRoom.AsyncGetRoomMembers("Before Join");
            if(memberResult != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error getting async member data " + memberResult);
                //Ignored or else the game just fails to join
            }
        }
        /// <summary>
        /// Final step of joining: the member list itself is not used, its arrival only triggers
        /// entry into lobbyWeJoined.
        /// </summary>
        private void GotRoomMembersHandler(RAILEventID event_id, EventBase data)
        {
            if(data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error getting room members " + data.result);
                GameLobby.ServiceCallbackEnterLobbyFailed();
                return;
            }
            RoomMembersInfo members = (RoomMembersInfo)data;

            GameLobby.ServiceCallbackEnterLobby(lobbyWeJoined);
        }
        /// <summary>
        /// Changes made by others go through the chat check. Our own changes are reported straight
        /// as lobby data updates, which also keeps our own chat line, already echoed at send time,
        /// from being shown twice.
        /// </summary>
        private void MetadataChangedHandler(RAILEventID event_id, EventBase data)
        {
            NotifyMetadataChange change = (NotifyMetadataChange)data;
            if(change.changer_id != WeGameManager.PlayerID.id_)
            {
                CheckPlayerMetadataUpdated(event_id, data);
            }
            else
            {
                GameLobby.ServiceCallbackLobbyDataUpdated();
            }
        }
        /// <summary>
        /// Releases and clears currentRoom whether or not the leave succeeded, so after this event
        /// no room is held; the cached lastQueriedRoom is untouched.
        /// </summary>
        private void LeaveRoomHandler(RAILEventID event_id, EventBase data)
        {
            LeaveRoomInfo info = (LeaveRoomInfo)data;
            if (info.result == RailResult.Success)
            {
                if(currentRoom != null)
                {
                    currentRoom.Release();
                    currentRoom = null;
                }
            }
            else //This will occur when you are kicked from the game mid metadata update
            {
                MyDebug.Error("Rail", "Failed to leave room " + info.result);
                if(currentRoom != null)
                {
                    currentRoom.Release();
                    currentRoom = null;
                }
            }
        }
        /// <summary>
        /// Only disconnect, leave and join states are reported; other states still fall through to
        /// the joinable update.
        /// </summary>
        private void MemberChangedHandler(RAILEventID event_id, EventBase data)
        {
            NotifyRoomMemberChange change = (NotifyRoomMemberChange)data;
            switch(change.state_change)
            {
                case EnumRoomMemberActionStatus.kActionDisconnected:
                    GameLobby.ServiceCallbackPlayerDisconnected(new UserID(change.changer_id));
                    break;
                case EnumRoomMemberActionStatus.kActionLeave:
                    GameLobby.ServiceCallbackPlayerLeftLobby(new UserID(change.changer_id));
                    break;
                case EnumRoomMemberActionStatus.kActionJoin:
                    GameLobby.ServiceCallbackPlayerJoinedLobby(new UserID(change.changer_id));
                    break;
            }
            // The host recomputes joinability from the room's member count, e.g. with a limit of 4
            // a count that now reads 3 reopens the room.
            SetJoinableForMaxPlayers();
        }

        /// <summary>
        /// Joinability is recomputed before GameLobby is told of the kick.
        /// </summary>
        private void PlayerKickeddHandler(RAILEventID event_id, EventBase data)
        {
            NotifyRoomMemberKicked change = (NotifyRoomMemberKicked)data;
            //It seems the kicked member is removed from the lobby automatically
            SetJoinableForMaxPlayers();
            GameLobby.ServiceCallbackPlayerKicked(new UserID(change.kicked_id));
        }
        private void MemberMetadataChangedHandler(RAILEventID event_id, EventBase data)
        {
        }
        /// <summary>
        /// Decides whether another member's metadata change is a new chat line. It reads that
        /// member's LastChatMessage, and if its number is above the highest already emitted for
        /// that sender the line is emitted, possibly after a gap. Any change that yields no new
        /// line, such as another key or an unchanged chat value, becomes a lobby data update.
        /// </summary>
        private void CheckPlayerMetadataUpdated(RAILEventID event_id, EventBase data)
        {
            NotifyMetadataChange change = data as NotifyMetadataChange;
            bool reported = false;
            if (change != null)
            {
                
                string chatMsg;
                RailID changer = new RailID(change.changer_id);
                // Only the sender's latest chat value can be read here. Earlier values that were
                // overwritten before this notification are lost.
                if (currentRoom.GetMemberMetadata(changer, "LastChatMessage", out chatMsg))
                {
                    // -1 means the value has no valid number prefix and is not treated as chat.
                    int messageNumber = GetMessageNumber(chatMsg);
                    if (messageNumber != -1)
                    {
                        // -1 when the sender has no history, so their first line is accepted with
                        // any number. Example: history ends at 3; value 4 is emitted directly, 3
                        // or lower is ignored as already seen, and 6 takes the gap branch.
                        int lastMessageNumber = GetLastMessageNumber(change.changer_id);
                        if (messageNumber > lastMessageNumber)
                        {
                            string actualMsgContents = GetMessageContent(chatMsg);
                            //Parse out the actual message
                            if (lastMessageNumber != -1 && messageNumber > lastMessageNumber + 1)
                            {
                                MyDebug.Error("Rail", "Message received out of sequence " + chatMsg);
                                // Gap example: with 3 recorded and 6 arriving, 6 is stored, then
                                // flushing from 5 + 1 emits it, records it as last and picks up
                                // any stored 7, 8 and so on.
                                StoreOutOfOrderMessage(change.changer_id, messageNumber, actualMsgContents);
                                // The skipped values were overwritten and never arrive, so this one goes out now.
                                HanledAnyOutOfOrderMessages(change.changer_id, messageNumber - 1);
                            }
                            else
                            {
                                // Recording before emitting keeps GetLastMessageNumber current;
                                // the flush afterwards emits stored lines that now follow on, e.g.
                                // a stored 5 after 4.
                                RegisterChatMessageReceived(change.changer_id, messageNumber, actualMsgContents);
                                GameLobby.ServiceCallbackChatMessageReceived(new UserID(change.changer_id), actualMsgContents);
                                HanledAnyOutOfOrderMessages(change.changer_id, messageNumber);
                            }
                            reported = true;
                        }
                    }

                }
            }
            if (!reported)
            {
                GameLobby.ServiceCallbackLobbyDataUpdated();
            }
        }
        private void MiscEventHandler(RAILEventID event_id, EventBase data)
        {
        }

        /// <summary>
        /// Room data sent between peers is shown as chat from the sending peer, with no sequence
        /// numbering.
        /// </summary>
        private void RoomDataReceivedHandler(RAILEventID event_id, EventBase data)
        {
            if(data.result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Error receiving room data " + data.result);
                return;
            }
            RoomDataReceived meta = (RoomDataReceived)data;
            GameLobby.ServiceCallbackChatMessageReceived(new UserID(meta.remote_peer.id_), meta.data_buf);
        }
        /// <summary>
        /// Whether the room we hold is this lobby; other lobbies are read through OpenTemporaryRoom.
        /// </summary>
        private bool HoldsRoom(LobbyID lobby)
        {
            return currentRoom != null && currentRoom.GetRoomId() == lobby.GenericID;
        }
        /// <summary>
        /// Keeps one extra handle for reading lobbies other than ours, reused while the same ID is
        /// asked for. The new room is opened before the old handle is released, so a failed open
        /// leaves the previous cache in place and returns false.
        /// </summary>
        private bool OpenTemporaryRoom(LobbyID lobby)
        {
            if(lastQueriedRoomID == lobby.GenericID)
            {
                return true;
            }
            RailResult openResult = default(RailResult);
            IRailRoom room = rail.rail_api.RailFactory().RailRoomHelper().OpenRoom(currentZoneID, lobby.GenericID, ref openResult);
            if (openResult != RailResult.Success)
            {
                MyDebug.Error("Rail", "Unable to open room for data access " + openResult);
                return false;
            }
            if(lastQueriedRoom != null)
            {
                lastQueriedRoom.Release();
            }
            lastQueriedRoomID = lobby.GenericID;
            lastQueriedRoom = room;
            return true;
        }

        /// <summary>
        /// One chat line with its sender and per-sender sequence number, kept in chatRecord or
        /// outOfOrderMessages.
        /// </summary>
        private class ChatMessage
        {
            public ulong Sender;
            public int SequenceNumber;
            public string Contents;

            public ChatMessage(ulong from, int num, string msg)
            {
                Sender = from;
                SequenceNumber = num;
                Contents = msg;
            }
        }

        /// <summary>
        /// Clears both per-sender stores but not NextChatMessageNumber, so only incoming sequencing
        /// starts afresh.
        /// </summary>
        private static void ClearChatHistory()
        {
            chatRecord.Clear();
            outOfOrderMessages.Clear();
        }
        /// <summary>
        /// Appends to the sender's list; GetLastMessageNumber relies on this order, since it reads
        /// the last entry, not the highest number.
        /// </summary>
        private void RegisterChatMessageReceived(ulong sender, int msgNumber, string msgContents)
        {
            List<WeGameLobbyInterface.ChatMessage> player;
            if(!chatRecord.TryGetValue(sender, out player))
            {
                player = new List<WeGameLobbyInterface.ChatMessage>();
                chatRecord.Add(sender, player);
            }
            ChatMessage newMessage = new ChatMessage(sender, msgNumber, msgContents);
            player.Add(newMessage);
        }
        /// <summary>
        /// Same as the overload above for a message already built, used when a stored out-of-order
        /// line is emitted.
        /// </summary>
        private void RegisterChatMessageReceived(ChatMessage msg)
        {
            List<WeGameLobbyInterface.ChatMessage> player;
            if (!chatRecord.TryGetValue(msg.Sender, out player))
            {
                player = new List<WeGameLobbyInterface.ChatMessage>();
                chatRecord.Add(msg.Sender, player);
            }
            player.Add(msg);
        }
        /// <summary>
        /// Number of the line last emitted for the sender, or -1 when none is recorded.
        /// </summary>
        private int GetLastMessageNumber(ulong sender)
        {
            List<WeGameLobbyInterface.ChatMessage> player;
            if (!chatRecord.TryGetValue(sender, out player))
            {
                return -1;
            }
            if(player.Count == 0)
            {
                return -1;
            }
            return player[player.Count - 1].SequenceNumber;
        }
        /// <summary>
        /// Parses the leading number of a chat value: "12:%%#hello" gives 12. A missing separator
        /// or one at index 0 (IndexOf below 1), a non-numeric prefix or a negative one all give -1.
        /// </summary>
        private int GetMessageNumber(string msgValue)
        {
            int endian = msgValue.IndexOf(":%%#");
            if(endian < 1)
            {
                return -1;
            }
            string num = msgValue.Substring(0, endian);
            int actualNumber = -1;
            if(!int.TryParse(num, out actualNumber))
            {
                return -1;
            }
            if(actualNumber < 0)
            {
                return -1;
            }
            return actualNumber;
        }
        private string GetMessageContent(string msgValue)
        {
            int endian = msgValue.IndexOf(":%%#");
            if (endian < 1)
            {
                return string.Empty;
            }
            // Skips the four-character separator; only its first occurrence splits, so
            // "2:%%#a:%%#b" gives "a:%%#b".
            string actualMessage = msgValue.Substring(endian + 4);
            return actualMessage;
        }

        /// <summary>
        /// Holds a line that arrived with a gap before it; CheckPlayerMetadataUpdated flushes right
        /// after storing, so it is emitted in the same call.
        /// </summary>
        private void StoreOutOfOrderMessage(ulong sender, int msgNumber, string msgContents)
        {
            List<WeGameLobbyInterface.ChatMessage> player;
            if (!outOfOrderMessages.TryGetValue(sender, out player))
            {
                player = new List<WeGameLobbyInterface.ChatMessage>();
                outOfOrderMessages.Add(sender, player);
            }
            ChatMessage newMessage = new ChatMessage(sender, msgNumber, msgContents);
            player.Add(newMessage);
        }
        /// <summary>
        /// Emits stored lines for the sender in number order from lastMessageNumber + 1, stopping
        /// at the first missing number. Example: stored 5, 6 and 8 with lastMessageNumber 4 emits 5
        /// and 6 and leaves 8 stored.
        /// </summary>
        private void HanledAnyOutOfOrderMessages(ulong sender, int lastMessageNumber)
        {
            List<WeGameLobbyInterface.ChatMessage> player;
            if (!outOfOrderMessages.TryGetValue(sender, out player))
            {
                return;
            }
            int currNumber = lastMessageNumber + 1;
            bool reported = true;
            while (reported)
            {
                reported = false;
                foreach(var msg in player)
                {
                    if(msg.SequenceNumber == currNumber)
                    {
                        RegisterChatMessageReceived(msg);
                        GameLobby.ServiceCallbackChatMessageReceived(new UserID(msg.Sender), msg.Contents);
                        reported = true;
                        currNumber = currNumber + 1;
                        // Removal changes the list, so the foreach must be left by break; the
                        // outer while then rescans from the start for the next number.
                        player.Remove(msg);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Only the room owner changes joinability. The room closes once the member count reaches
        /// maxPlayersAllowedInLobby, e.g. 4 members with a limit of 4 closes it and 3 reopens it;
        /// while the limit is still 0 any count closes it.
        /// </summary>
        private static void SetJoinableForMaxPlayers()
        {
            if(currentRoom != null && currentRoom.GetOwnerId().id_ == WeGameManager.PlayerID.id_)
            {
                bool open = true;
                if((long)currentRoom.GetNumOfMembers() >= maxPlayersAllowedInLobby)
                {
                    open = false;
                }
                currentRoom.SetRoomJoinable(open);
            }
        }

        /// <summary>
        /// Guards the one-time callback registration in the constructor.
        /// </summary>
        private static bool callbacksInitialized = false;
        /// <summary>
        /// 0 means no zone chosen yet; RequestLobbyList then asks for the zone list instead of
        /// rooms.
        /// </summary>
        private static ulong currentZoneID = 0;
        /// <summary>
        /// The one room we are in, shared by all instances and the static handlers; set by the
        /// create and join paths and released only in LeaveRoomHandler.
        /// </summary>
        private static IRailRoom currentRoom = null;
        /// <summary>
        /// Compared by OpenTemporaryRoom to decide whether lastQueriedRoom can be reused.
        /// </summary>
        private static ulong lastQueriedRoomID = 0;
        private static IRailRoom lastQueriedRoom = null;

        private static byte[] chatSendBuffer = null;

        /// <summary>
        /// Member cap used for joinability, set by CreateLobby and SetLobbyMemberLimit; it can be
        /// lower than the room's max_members.
        /// </summary>
        private static int maxPlayersAllowedInLobby = 0;
    }
}
