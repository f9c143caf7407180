/*
 * A serializable record of one player in a network game. The service-specific identity is kept as
 * raw ulongs (a Steam ID, a Galaxy ID, or a generic ID stored in the Steam field) so
 * BinaryFormatter can carry it. The NonSerialized fields, including the UserID rebuilt in
 * ServiceID, are per-machine state and come back as defaults after deserialization. FixupServiceID
 * or InitForLocalMachine must therefore run before anything sends to or searches by ServiceID.
 * Sending goes through P2PManager.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Debugging;
using Steamworks;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Multiplayer
{
    [Serializable]
    public class PlayerContactInfo
    {
        public string ScreenName;
        public ulong RawSteamID;
        public ulong RawGalaxyID;
        public int PlayerIndex; // used to identify player

        public bool QuitOrDropped; // player quit or dropped, don't message them
        
        [NonSerialized] public float LastContactTime;  // each machine manages their own LastContactTime WITHOUT syncing
        [NonSerialized] public bool PingSent; // ping request has been sent when true, turned FALSE after pinging to prevent spamming
        [NonSerialized] public bool StartedGame; // has this player initialised their local instance of the lobby? Proper syncing can now begin

        [NonSerialized] public bool HostFailedToSendMessage; // sender lost connection to this client

        [NonSerialized] public UserID ServiceID;

        public PlayerContactInfo(string name, UserID serviceID)
        {
            ScreenName = name;

            // Only one raw field is filled, checked in the order Steam, Galaxy, generic. With no
            // valid ID both fields stay 0, and GetRawID returns 0.
            if (serviceID.SteamIDIsValid)
            {
                RawSteamID = serviceID.SteamID.m_SteamID;
            }
            else if (serviceID.GalaxyIDIsValid)
            {
                RawGalaxyID = serviceID.GalaxyID.ToUint64();
            }
            else if (serviceID.GenericIDIsValid)
            {
                RawSteamID = serviceID.GenericId; //We'll use the Steam ID field to hold generic IDs, for easy serialialisation 
            }

            //Fixups
            ServiceID = serviceID;

            LastContactTime = Time.realtimeSinceStartup; // our contact to ourselves is NOW!
            PingSent = false;
        }

        static string dummyMsg = "DUMMY"; // client to host message that doesn't need content for a ping
        /// <summary>
        /// Resets per-machine contact state but leaves ServiceID as it is.
        /// </summary>
        internal void InitToPlayerIndex(int idx)
        {
            PlayerIndex = idx;
            QuitOrDropped = false;
            LastContactTime = UnityEngine.Time.realtimeSinceStartup;
            PingSent = false;
        }
        
        internal void InitForLocalMachine()
        {
            FixupServiceID();

            QuitOrDropped = false;
            LastContactTime = UnityEngine.Time.realtimeSinceStartup;
            PingSent = false;
        }

        /// <summary>
        /// RawSteamID is checked first. When the current service is not Steam, a nonzero value
        /// there is read as a generic ID. If both raw fields are 0, ServiceID keeps its current
        /// value.
        /// </summary>
        internal void FixupServiceID()
        {
            if (this.RawSteamID != 0)
            {
                if (BackEndManager.CurrentService == BackEndManager.Service.Steam)
                {
                    this.ServiceID = new UserID(new CSteamID(this.RawSteamID));
                }
                else
                {
                    this.ServiceID = new UserID(this.RawSteamID); //We'll use the steam ID field to hold generic IDs, for easy serialialisation
                }
            }
            else if (this.RawGalaxyID != 0)
            {
                this.ServiceID = new UserID(new Galaxy.Api.GalaxyID(this.RawGalaxyID));
            }
        }
                
        /// <summary>
        /// A message to a quit or dropped player is logged and not sent.
        /// </summary>
        internal void SendMessage(NetworkGameHelper.MsgType msgType, object msgObj)
        {
            if (QuitOrDropped)
            {
                MyDebug.Error("MP", "Attempted to send message to player that has quit or dropped");
                return;
            }

            P2PManager.SendMessage(ServiceID, msgType, msgObj); 
        }

        internal void SendMessage(NetworkGameHelper.MsgType msgType)
        {
            if (QuitOrDropped)
            {
                MyDebug.Error("MP", "Attempted to send message to player that has quit or dropped");
                return;
            }

            P2PManager.SendMessage(ServiceID, msgType, dummyMsg);
        }
        
        /// <summary>
        /// Unlike SendMessage, a quit or dropped player is only logged here, and the transfer still
        /// starts.
        /// </summary>
        internal void BeginSendingLargeMessage(byte[] data, Action callback)
        {
            if (QuitOrDropped)
            {
                MyDebug.Error("MP", "Sending large message to player that has quit or dropped");
            }
               
            P2PManager.BeginSendingLargeMessage(ServiceID, data, callback);
        }

        /// <summary>
        /// The Galaxy ID wins when set. Otherwise it returns the Steam field, which may hold a
        /// generic ID, or 0 if neither is set.
        /// </summary>
        internal ulong GetRawID()
        {
            if (RawGalaxyID != 0)
            {
                return RawGalaxyID;
            }

            return RawSteamID;
        }

        public bool IsLocalPlayer()
        { 
            return BackEndManager.IsLocalPlayer(GetRawID());
        }

        /// <summary>
        /// Matches on ServiceID, so entries must already be fixed up. Returns null when the lobby
        /// host is not in the list.
        /// </summary>
        internal static PlayerContactInfo FindHost(List<PlayerContactInfo> remotePlayers)
        {
            foreach (PlayerContactInfo player in remotePlayers)
            {
                if (player.ServiceID == GameLobby.LobbyHostID)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns -1 when no entry is the local player.
        /// </summary>
        internal static int FindLocalPlayerIdx(List<PlayerContactInfo> contactInfo)
        {
            return contactInfo.FindIndex(x => x.IsLocalPlayer());
        }

        /// <summary>
        /// Compares raw IDs, so it works on freshly deserialized entries whose ServiceID is still
        /// default.
        /// </summary>
        internal static PlayerContactInfo FindFromSteamID(List<PlayerContactInfo> players, CSteamID senderID)
        {
            return players.Find(x => x.RawSteamID == senderID.m_SteamID);
        }

        internal static PlayerContactInfo FindFromID(List<PlayerContactInfo> players, UserID userId)
        {
            return players.Find(x => x.ServiceID == userId);
        }

        /// <summary>
        /// Matches either raw field and returns the first match in list order, or null.
        /// </summary>
        internal static PlayerContactInfo FindFromRawID(List<PlayerContactInfo> players, ulong rawID)
        {
            return players.Find(x => x.RawSteamID == rawID || x.RawGalaxyID == rawID);
        }
    }
}
