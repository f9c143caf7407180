/*
 * Runs a turn-based multiplayer session over peer-to-peer messages, with the host as the hub.
 * Remote players send their orders, ready signals and sync answers only to the host, and the host
 * relays turn notices, combined orders, checksums and full compressed game snapshots back out.
 * Static state, rebuilt by InitForGame, holds the remote player list, the local index and
 * per-remote arrays that record who has answered in the current phase. ordersReceived is reused in
 * every phase as a plain "this remote has answered" flag, and hostReady marks that the host itself
 * has reached that point, so a phase advances only when both hold. Incoming traffic enters through
 * HandleIncomingMessage, while connection health is polled through HostCheckPings and
 * PlayerChecksConnection.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using Unity.IO.Compression;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Steamworks;
using UnityEngine;

#endregion

namespace Irrelevant.Assets.Scripts.Multiplayer {
    /// <summary>
    /// Network Protocol:
    /// 
    /// The host begins the game (lobby / load) and sends the game to every player.
    /// Each player finishes their turn and sends their orders to the host.
    /// When all orders are received, the host sends each player the orders of all other players.
    /// After the turn is resolved, the host sends sync data (CRC) to the players, who answer with SyncOK or SyncError.
    /// Players that are out of sync are resynced with the host's game state.
    /// </summary>
    static class NetworkGameHelper {
        #region Public Members
        /// <summary>
        /// Copied from the lobby in InitForPlayers; it picks the host branch or the player branch
        /// of nearly every method below.
        /// </summary>
        public static bool IsHost;
        /// <summary>
        /// Set only on non-host machines, to the remote entry that FindHost picks; players send all
        /// their turn traffic to it.
        /// </summary>
        public static PlayerContactInfo HostContactDetails;
        /// <summary>
        /// Every player with contact details except the local human, in player-list order.
        /// Positions in this list, not PlayerIndex, index ordersReceived and playerOrders, and they
        /// are what the handlers call senderIdx.
        /// </summary>
        public static List<PlayerContactInfo> RemotePlayers;
        /// <summary>
        /// Position of the local human in the player list, also used as its player index for
        /// orders, chat and HUD updates.
        /// </summary>
        public static int LocalPlayerIndex;

        /// <summary>
        /// Kinds of message, each sent with an optional payload; HandleIncomingMessage switches on
        /// them. Num has no handler and sits last, so its value equals the number of real kinds.
        /// </summary>
        public enum MsgType {
            Ping,
            StartGame,  //No params - whenever a player receives this message, they will begin the game.  
            PrivateChat,
            PublicChat,
            PlayerFinishedTurn, //paramater - int index of player who finished their turn
            AllOrders,          //parameters - a list of all orders for all players, sent to a player at the beginning of their turn
            PlayerOrders, //parameters - a list of orders for a player, sent to host
            SyncData, //Host to players at end of turn phase, sends CRC to players
            SyncOK, //Players sent to host with CRC data, host gets a message for each player. 
            SyncError, //Some player's sync data failed, host figures out which one
            SyncCheckComplete, //host sends to all players signaling they may end the SyncCheck phase
            ReadyToSync, //from host to all clients that it is finished and ready to sync
            LoadGame, 
            PartMessage, //Expects a bool argument.  If true, this is the last part of a message - pass off to the part assembler
            PartMessageReceived, //removes a part message from the retry list
            BegingResync,
            ResyncGame, //Ready to receive a resynced game
            ResyncingOtherPlayer, //Tells everyone whoe the host is resyncing
            HostQuitGame,
            PlayerQuitGame,
            OtherPlayerDropped,
            PlayerJoinedGame,
            Kicked, //Host says self kicked
            OtherKicked, //Host sending a player index for a kicked player
            PlayerReadyToBegin, //for a loaded game
            AllPlayersReadyToBegin, //Signals to all players they may proceed with the loaded game
            Num
        }
        /// <summary>
        /// Rolls a fresh random seed into the setup data before sending, so every joiner starts
        /// from the host's seed. The host skips itself by comparing each entry with its own contact
        /// entry by reference.
        /// </summary>
        public static void HostSendStartGame(GameSetupData gsd) {
            int localPlayerIdx = PlayerContactInfo.FindLocalPlayerIdx(gsd.ContactDetails);
            PlayerContactInfo localHost = gsd.ContactDetails[localPlayerIdx];
            gsd.GameRandomSeed = (int)GameController.GameRandom.Next();

            foreach (PlayerContactInfo pci in gsd.ContactDetails) {
                if (pci !=
                    localHost) {
                    pci.SendMessage(MsgType.StartGame, gsd);
                }
            }
        }

        /// <summary>
        /// Compresses the save once into gameBytes, then sends it to one remote at a time. Clearing
        /// playerCurrentlyReceivingGame makes FinishedSendGameToPlayer begin at the first remote,
        /// and each finished transfer calls it again for the next.
        /// </summary>
        public static void HostSendLoadGame(SavedGame gameToLoad) {
            bool success = ConvertSavedGameToBytes(gameToLoad);

            if (!success) {
                return;
            }

            playerCurrentlyReceivingGame = null;

            FinishedSendGameToPlayer();
        }
        
        
        /// <summary>
        /// Tells every other live remote that player idx finished; the player who finished and
        /// anyone quit or dropped are skipped.
        /// </summary>
        public static void HostSendsPlayerFinishedTurn(int idx) {
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (idx == remotePlayer.PlayerIndex || remotePlayer.QuitOrDropped) {
                    continue;
                }
                remotePlayer.SendMessage(MsgType.PlayerFinishedTurn, idx);
            }
        }
        /// <summary>
        /// For each live remote at position i, builds the host's own orders plus the stored orders
        /// of every other live remote, leaving out i's own orders. For example, with remotes A, B
        /// and C, B receives the host's orders plus those of A and C.
        /// </summary>
        public static void HostSendsOrders() {
            List<Orders> localOrders = Orders.GetPlayerOrders(LocalPlayerIndex);
            for (int i = 0; i < RemotePlayers.Count; i++) {
                PlayerContactInfo pci = RemotePlayers[i];
                if (pci.QuitOrDropped) {
                    
                    continue;
                }
                List<Orders> orderList = new List<Orders>(localOrders);
                // j walks remote positions alongside i, because playerOrders was sized to
                // RemotePlayers.
                for (int j = 0; j < playerOrders.Length; j++) {
                    if (j == i || RemotePlayers[j].QuitOrDropped) {
                        continue;
                    }
                    //Copying the orders to protect the actual orders from being messed up in case something tries to modify them...
                    orderList.AddRange(playerOrders[j]);
                }

                pci.SendMessage(MsgType.AllOrders, orderList);
            }
        }
        /// <summary>
        /// Sends Kicked to the kicked player and OtherKicked with the kicked player's index to
        /// everyone else, then marks the entry quit. A player with no remote entry, such as the
        /// local human, is ignored.
        /// </summary>
        public static void KickPlayer(Player p) {
            int remoteIndex = RemotePlayers.FindIndex(x => x.PlayerIndex == p.Index);
            if (remoteIndex == -1) {

                return;
            }
            for (int i = 0; i < RemotePlayers.Count; i++) {
                PlayerContactInfo pci = RemotePlayers[i];
                if (i == remoteIndex) {
                    pci.SendMessage(MsgType.Kicked);
                } else {
                    pci.SendMessage(MsgType.OtherKicked, p.Index);
                }
            }
            RemotePlayers[remoteIndex].QuitOrDropped = true;

            // Counts the kicked player as having given whatever answer the host is waiting for, so
            // the current phase can advance without it.
            HandleWaitingIfPlayerDropsQuitsOrKicked(remoteIndex);
        }
        /// <summary>
        /// Used by non-hosts at end of turn; the host relays these orders once every live remote
        /// has sent its own.
        /// </summary>
        public static void PlayerSendOrdersToHost() {
            List<Orders> localOrders = Orders.GetPlayerOrders(LocalPlayerIndex);
            HostContactDetails.SendMessage(MsgType.PlayerOrders, localOrders);
        }
        /// <summary>
        /// Sends the message to every other player whose ContactDetails is not null; players with
        /// null contact details are skipped.
        /// </summary>
        public static void SendPublicChat(string text) {
            ChatMessage cm = new ChatMessage(LocalPlayerIndex, text);
            foreach (Player p in Player.Players) {
                if (p.Index == LocalPlayerIndex) {
                    continue;
                }
                PlayerContactInfo pci = p.ContactDetails;
                if (pci != null) {
                    pci.SendMessage(MsgType.PublicChat, cm);
                }
            }
        }
        /// <summary>
        /// The recipient list also travels inside the message, and the local index is skipped so
        /// the sender does not message itself. Each index is used directly in Player.Players, so
        /// each must be a valid player index.
        /// </summary>
        public static void SendPrivateChat(string text, List<int> recipients) {
            ChatMessage cm = new ChatMessage(LocalPlayerIndex, text, recipients);
            foreach (int playerIdx in recipients) {
                if (playerIdx == LocalPlayerIndex) {
                    continue;
                }
                Player p = Player.Players[playerIdx];
                PlayerContactInfo pci = p.ContactDetails;
                if (pci != null) {
                    pci.SendMessage(MsgType.PrivateChat, cm);
                }
            }
        }
        /// <summary>
        /// A loaded game starts only when everyone is ready. A player reports to the host. The host
        /// marks itself ready and starts at once if every remote has already reported through
        /// HandlePlayerReadyToBegin, which reuses ordersReceived for this.
        /// </summary>
        public static void PlayerReadyToBeginLoadedGame() {
            if (!IsHost) {
                HostContactDetails.SendMessage(MsgType.PlayerReadyToBegin, LocalPlayerIndex);
            } else {
                hostReady = true;
                if (!WaitingForOrders()) {
                    HostSendsReadyToStartGame();
                }
            }
        }

        /// <summary>
        /// Set when this machine's sync check fails or, on the host, when any player reports
        /// SyncError; reset by both InitForGame overloads.
        /// </summary>
        public static bool DesyncDetected;
        /// <summary>
        /// Player-side flag set when a send to the host fails; PlayerChecksConnection treats it as
        /// a lost connection.
        /// </summary>
        public static bool FailedToSendMessage;

        /// <summary>
        /// True if a game is currently connected (before game ends, includes dropping)
        /// </summary>
        public static bool GameActive;


        /// <summary>
        /// Call just prior to invoking EnterGameScene for the global scene transition method
        /// </summary>
        public static void InitForGame() {
            DesyncDetected = false;
            GameActive = true;
            FailedToSendMessage = false;
            // Rebuilds the remote list and per-remote arrays from the live player list; the
            // overload below does the same from a save.
            InitForPlayers(Player.Players);
        }

        /// <summary>
        /// Used when the game arrives as a save in HandleLoadGame, so the players come from the
        /// save, not from Player.Players.
        /// </summary>
        public static void InitForGame(SavedGame sg) {
            DesyncDetected = false;
            FailedToSendMessage = false;
            GameActive = true;
            InitForPlayers(sg.Players);
        }

        /// <summary>
        /// Any message from a known remote counts as a sign of life: it restarts that remote's
        /// silence timer and allows another ping. Messages from senders not in the list, or
        /// arriving before RemotePlayers exists, are ignored.
        /// </summary>
        public static void NoteCommunicationReceived(UserID sender) {
            if (RemotePlayers == null) {
                return;
            }
            PlayerContactInfo pci = PlayerContactInfo.FindFromID(RemotePlayers, sender);
            if (pci != null) {
                pci.LastContactTime = Time.realtimeSinceStartup;
                pci.PingSent = false;
            }
        }
        public static void NoteCommunicationReceived(CSteamID sender) {
            NoteCommunicationReceived(new UserID(sender));
        }
        #endregion Public Members

        #region Private Members
        /// <summary>
        /// Seconds of silence after which a remote (seen from the host) or the host (seen from a
        /// player) is treated as gone.
        /// </summary>
        const float HostDroppedThreshold = 40f;
        /// <summary>
        /// Seconds of silence after which the host pings a remote. Only one ping is sent until a
        /// message from that remote arrives.
        /// </summary>
        const float PingTime = 3f;

        /// <summary>
        /// Compressed save shared by the load and resync transfers; ConvertSavedGameToBytes
        /// rebuilds it before each round of sending.
        /// </summary>
        static byte[] gameBytes;
        /// <summary>
        /// Remote currently receiving gameBytes. It is null before the first transfer, which makes
        /// the chained callbacks start at the beginning.
        /// </summary>
        static PlayerContactInfo playerCurrentlyReceivingGame;
        /// <summary>
        /// Parallel to remotePlayers and the used to keep track of which orders have been received
        /// </summary>
        static bool[] ordersReceived;
        /// <summary>
        /// Orders received this turn, by remote position. An entry is null until that remote sends,
        /// and ClearOrdersReceived resets it.
        /// </summary>
        static List<Orders>[] playerOrders;
        /// <summary>
        /// Remote positions that reported SyncError in this check, in arrival order;
        /// FinishedResyncingPlayer takes them from the front.
        /// </summary>
        static readonly List<int> playersToResync = new List<int>();
        /// <summary>Players whose ReadyToSync came while the host had ended its turn but not yet run it</summary>
        static readonly List<int> readyBeforeHostRanTurn = new List<int>();

        /// <summary>
        /// Player side: becomes true when AllOrders or SyncCheckComplete arrives, and
        /// WaitingForOrders reports its negation for a non-host.
        /// </summary>
        static bool ordersReceivedFromHost;

        /// <summary>
        /// Set by the host's end of turn, the start of sync and loaded-game readiness; only
        /// ClearOrdersReceived clears it.
        /// </summary>
        static bool hostReady; //Hosts perspective: I have all my orders


        #region Message Handling
        /// <summary>
        /// A message was received from someone's network
        /// </summary>
        public static void HandleIncomingMessage(MsgType msgType, object msgObj, PlayerContactInfo sender) {
            // senderIdx is the sender's position in RemotePlayers, or -1 if the sender is unknown.
            // The host-bound cases that need it return early on -1, so a sender not in the list is
            // ignored.
            int senderIdx = -1;
            if (RemotePlayers != null) {
                senderIdx = RemotePlayers.IndexOf(sender);
            }
            switch (msgType) {
                // Joiner side: hands the host's setup data to the lobby screen, which starts the
                // game.
                case (MsgType.StartGame):
                    GameSetupData gsd = msgObj as GameSetupData;
                    MPLobbyScreen.JoinerCloseAndBegin(gsd);
                    return;

                // The save arrived earlier as a large message; LoadGame is sent only after that
                // transfer finishes, so the buffer is complete here.
                case (MsgType.LoadGame):
                    HandleLoadGame();
                    return;

                case (MsgType.PlayerFinishedTurn):
                    int playerIdx = (int)msgObj;
                    MPHUD.OnPlayerTurnFinished(playerIdx);
                    return;

                // Player side: merges the combined orders of all other players into the local
                // orders, and the flag ends this player's wait.
                case (MsgType.AllOrders):
                    ordersReceivedFromHost = true;
                    Orders.IncludeRemoteOrders((List<Orders>)msgObj);
                    return;

                // Host side: relays the finished-turn notice to the other remotes and updates the
                // local HUD. Storing the orders afterwards may complete the turn.
                case (MsgType.PlayerOrders):
                    if (senderIdx < 0) {
                        return;
                    }
                    HostSendsPlayerFinishedTurn(RemotePlayers[senderIdx].PlayerIndex);
                    MPHUD.OnPlayerTurnFinished(RemotePlayers[senderIdx].PlayerIndex);
                    HostReceivesOrders(senderIdx, (List<Orders>)msgObj);

                    return;
                // Player side: compares the host's checksum data with the local game and answers
                // SyncOK or SyncError.
                case (MsgType.SyncData):
                    SyncCheck sd = msgObj as SyncCheck;
                    OnSyncDataReceived(sd);
                    return;
                case (MsgType.SyncOK):
                    if (senderIdx < 0) {
                        return;
                    }
                    MPHUD.OnPlayerTurnFinished(RemotePlayers[senderIdx].PlayerIndex);
                    HostReceiversSyncOk(senderIdx);
                    return;
                // A failed check queues the sender for resync but otherwise counts as an answer,
                // just like SyncOK, so the phase can still end. The resync itself happens in
                // HostEndSyncCheckPhase.
                case (MsgType.SyncError):
                    if (senderIdx < 0) {
                        return;
                    }
                    DesyncDetected = true;
                    playersToResync.Add(senderIdx);
                    MPHUD.OnPlayerTurnFinished(RemotePlayers[senderIdx].PlayerIndex);
                    HostReceiversSyncOk(senderIdx);
                    return;
                case (MsgType.SyncCheckComplete): //Everyone finished in sync - proceed with pre-execution phase
                    ordersReceivedFromHost = true;
                    return;
                // Host side: a player has finished running the turn and entered its sync phase.
                case (MsgType.ReadyToSync):
                    if (senderIdx < 0) {
                        return;
                    }
                    HostReceivesReadyToSync(senderIdx);

                    return;

                case (MsgType.PrivateChat):
                case (MsgType.PublicChat):
                    ChatMessage chatMessage = msgObj as ChatMessage;
                    MPHUD.ChatMessageReceived(chatMessage);
                    return;
                // Player being resynced: shows a temporary notice until the game snapshot arrives.
                case (MsgType.BegingResync):
                    ShowMessage(
                        TextManager.Translate("MP Beiginning Resync Title"), 
                        TextManager.Translate("MP Beiginning Resync Msg"));
                    return;
                // The payload is the screen name of the player being resynced, and it becomes the
                // notice title.
                case (MsgType.ResyncingOtherPlayer):
                    ShowMessage(
                        (string)msgObj, 
                        TextManager.Translate("MP Other Resync Msg"));
                    return;
                // Sent only after the large transfer completes, so the buffer holds the host's
                // full game state.
                case (MsgType.ResyncGame):
                    ResyncGame();

                    return;
                case (MsgType.PlayerQuitGame):
                    if (senderIdx < 0) {
                        return;
                    }
                    HandlePlayerQuitOrDroppedGame(senderIdx, false);
                    return;
                // The host's relayed drop notice carries the dropped player's raw ID as a ulong,
                // which is matched against the remote list.
                case (MsgType.OtherPlayerDropped):
                    PlayerContactInfo pci = PlayerContactInfo.FindFromRawID(RemotePlayers, (ulong)msgObj);
                    if (pci != null) {
                        HandlePlayerQuitOrDroppedGame(RemotePlayers.IndexOf(pci), true);
                    }
                    return;
                case (MsgType.HostQuitGame):
                    HandleHostQuitGame();
                    return;
                // A player echoes a ping back to the host, which gives the host a fresh message
                // from this player.
                case (MsgType.Ping):     //Just saying 'yo check my pings!' for the receiving end
                    if (!IsHost && HostContactDetails != null) {
                        HostContactDetails.SendMessage(MsgType.Ping);
                    }
                    return;
                // Marks that the remote has entered the game. HostCheckPings ignores a remote
                // until then, so a slow load is not counted as a drop.
                case (MsgType.PlayerJoinedGame):
                    if (senderIdx < 0) {
                        return;
                    }
                    RemotePlayers[senderIdx].StartedGame = true;
                    return;
                case (MsgType.Kicked):
                    HandleSelfKicked();
                    return;
                case (MsgType.OtherKicked):
                    HandleOtherKicked((int)msgObj);
                    return;
                // On the host, this comes from the ready player itself; on a player, it comes from
                // the host and carries the index of some other player.
                case (MsgType.PlayerReadyToBegin):
                    if (senderIdx < 0) {
                        return;
                    }
                    HandlePlayerReadyToBegin(senderIdx, (int)msgObj);
                    return;
                // The host signals that every player is ready, so the turn begins and the waiting
                // notice closes.
                case (MsgType.AllPlayersReadyToBegin):
                    MPHUD.StartTurn();
                    ConfirmationBox.CloseTempMessageBox();
                    return;
            }
        }
        #endregion


        /// <summary>
        /// Waiting for either players (if host) or the host (if not), so the game can begin ending turn phase
        /// </summary>
        public static bool WaitingForOrders() {
            if (IsHost) {
                // The host waits while any remote that is still in the game has not answered; quit
                // or dropped remotes never block. With no remotes at all, the host never waits.
                for (int i = 0; i < ordersReceived.Length; i++) {
                    if (!ordersReceived[i] &&
                        !RemotePlayers[i].QuitOrDropped) {
                        return true;
                    }
                }
            } else {
                return !ordersReceivedFromHost;
            }
            return false;
        }
        /// <summary>
        /// Host: marks itself ready, announces that it finished, and ends the turn only if every
        /// remote has already sent orders; otherwise the last HostReceivesOrders call does it.
        /// Player: sends its orders and waits for AllOrders.
        /// </summary>
        public static void OnPlayerEndsTurn() {
            MPHUD.OnPlayerTurnFinished(LocalPlayerIndex);
            if (IsHost) {
                hostReady = true;
                HostSendsPlayerFinishedTurn(LocalPlayerIndex);
                if (WaitingForOrders()) {
                    return;
                }
                HostAllReadyAtEndTurn();

            } else {
                PlayerSendOrdersToHost();
            }
        }
        #region Orders
        /// <summary>
        /// Resets the per-turn bookkeeping. Players already queued in readyBeforeHostRanTurn start
        /// as answered, so their early ReadyToSync counts for the coming sync. Example: remote 1
        /// sends ReadyToSync between the host's end of turn and the host running it; after this
        /// reset, ordersReceived[1] is already true.
        /// </summary>
        public static void ClearOrdersReceived() {
            for (int i = 0; i < ordersReceived.Length; i++) {
                ordersReceived[i] = RemotePlayers[i].QuitOrDropped || readyBeforeHostRanTurn.Contains(i); //For players that have dropped, obviously we no longer need to wait, so we can mark it as an executable turn
                playerOrders[i] = null;
            }
            // Emptied after use, so each early entry counts for one turn only.
            readyBeforeHostRanTurn.Clear();
            ordersReceivedFromHost = false;
            hostReady = false;
        }
        #endregion

        #region Sync Check
        /// <summary>
        /// The host sends sync data only when it and every live remote are in the sync phase.
        /// Otherwise HostReceivesReadyToSync sends it when the last remote arrives.
        /// </summary>
        public static void OnMPSyncPhaseStarted() {
            if (IsHost) {
                hostReady = true;
                if (!WaitingForOrders()) {
                    HostSendSyncData();
                }
            } else {
                HostContactDetails.SendMessage(MsgType.ReadyToSync);
            }
        }
        #endregion
        #region Quit / Drop / Error
        /// <summary>
        /// Sends HostQuitGame or PlayerQuitGame to every remote still in the game, then leaves the
        /// lobby and clears the peer-to-peer game.
        /// </summary>
        public static void OnPlayerQuitGame() {
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (remotePlayer.QuitOrDropped) {
                    continue;
                }
                if (IsHost) {
                    remotePlayer.SendMessage(MsgType.HostQuitGame);
                } else {
                    remotePlayer.SendMessage(MsgType.PlayerQuitGame);
                }
            }

            GameActive = false;
            BackEndManager.GetLobbyInterface().OnQuitGame();
            P2PManager.ClearGame();
        }
        /// <summary>
        /// Clears IsHuman on each quit or dropped player that is not already AI. Only players with
        /// a remote entry are affected, so the local player is left unchanged.
        /// </summary>
        public static void EnsureDroppedPlayersAreAI() {
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (remotePlayer.QuitOrDropped) {
                    Player p = Player.Players[remotePlayer.PlayerIndex];
                    if (!p.IsAI) {
                        p.IsHuman = false;
                    }
                }
            }
        }

        /// <summary>
        /// Called repeatedly on the host. For each remote that has started the game, silence over
        /// 40 seconds or any failed send to it counts as a drop, and silence over 3 seconds sends
        /// one ping. Example: last contact at 100 and now 104 sends a ping; still silent at 141
        /// means a drop.
        /// </summary>
        public static void HostCheckPings() {
            if (RemotePlayers == null ||
                !GameActive) {
                return;
            }
            float now = Time.realtimeSinceStartup;
            foreach (PlayerContactInfo pci in RemotePlayers) {
                if (pci.QuitOrDropped) { //Already dropped, nothing to ping
                    continue;
                }
                if (!pci.StartedGame) { //This person hasn't loaded into the game yet
                    continue;
                }
                if (now - pci.LastContactTime >
                    HostDroppedThreshold ||
                    pci.HostFailedToSendMessage) {
                    HostDetectedPlayerDropped(pci);

                } else if (now - pci.LastContactTime >
                           PingTime &&
                           !pci.PingSent) {
                    pci.SendMessage(MsgType.Ping);
                    pci.PingSent = true;
                }
            }
        }
        /// <summary>
        /// Player counterpart: a failed send to the host, or 40 seconds without any message from
        /// the host, ends the session locally with a lost-connection box.
        /// </summary>
        public static void PlayerChecksConnection() {
            if (!GameActive) {
                return;
            }
            if (FailedToSendMessage ||
                (HostContactDetails != null &&
                 (Time.realtimeSinceStartup >
                  HostContactDetails.LastContactTime + HostDroppedThreshold))) { //Host couldn't reach me, 

                PlayerDropDetected();
            }
        }

        
        #endregion

        
        /// <summary>
        /// On the host, marks the target so HostCheckPings drops it. On a player, only a failed
        /// send to the host matters.
        /// </summary>
        internal static void OnFailedToSendMessage(UserID targetID) {
            if (IsHost) {
                PlayerContactInfo pci = PlayerContactInfo.FindFromID(RemotePlayers, targetID);
                if (pci != null) {
                    pci.HostFailedToSendMessage = true;
                }
            } else { //Player sending a message to the host
                if (targetID == HostContactDetails.ServiceID) { //Yup, that's who failed to send to
                    FailedToSendMessage = true;
                }
            }
        }
        internal static void OnFailedToSendMessage(CSteamID targetSteamID) {
            OnFailedToSendMessage(new UserID(targetSteamID));
        }
        /// <summary>
        /// True while SyncError senders are queued and not yet resynced.
        /// </summary>
        internal static bool IsResyncingPlayers() {
            return playersToResync.Count > 0;
        }
        
        #endregion

        #region Host helpers
        
        /// <summary>
        /// Adds the orders received from remote players to the local orders
        /// </summary>
        static void HostAddPlayerOrders() {
            for (int i = 0; i < playerOrders.Length; i++) {
                // A null entry is a remote that sent no orders this turn.
                if (playerOrders[i] != null) {
                    Orders.IncludeRemoteOrders(playerOrders[i]);
                }
            }
        }
        /// <summary>
        /// Runs once per turn, when the host and all live remotes have ended. It relays the
        /// combined orders to each remote, then merges the remotes' orders into the host's own.
        /// </summary>
        static void HostAllReadyAtEndTurn() {
            
            HostSendsOrders();
            HostAddPlayerOrders();
        }
        #endregion

        #region Initializing
        /// <summary>
        /// Each contact entry learns its player index. The local human is left out of RemotePlayers
        /// and sets LocalPlayerIndex instead. The parallel arrays are sized after the list is
        /// built, and a non-host announces PlayerJoinedGame so the host starts timing it.
        /// </summary>
        static void InitForPlayers(List<Player> players) {
            IsHost = GameLobby.IsHost;
            RemotePlayers = new List<PlayerContactInfo>();
            for (int i = 0; i < players.Count; i++) {
                Player p = players[i];
                if (p.ContactDetails != null) {
                    p.ContactDetails.InitToPlayerIndex(i);
                    p.ContactDetails.InitForLocalMachine();
                    if (!p.IsLocalHuman) {
                        RemotePlayers.Add(p.ContactDetails);
                    } else {
                        LocalPlayerIndex = i;
                    }
                }
            }
            if (!IsHost) {
                HostContactDetails = PlayerContactInfo.FindHost(RemotePlayers);
            }
            // Registers the remote service IDs with the P2P layer before any message below is
            // sent.
            P2PManager.InitForGame(P2PManager.CurrentGameID, RemotePlayers.ConvertAll(x => x.ServiceID));
            ordersReceived = new bool[RemotePlayers.Count];
            playerOrders = new List<Orders>[RemotePlayers.Count];
            readyBeforeHostRanTurn.Clear();
            if (!IsHost) {
                HostContactDetails.SendMessage(MsgType.PlayerJoinedGame);
            }
        }
        #endregion
        #region Errors / Quit
        /// <summary>
        /// When the host leaves, the session ends for this player; the box's OK button leads to
        /// QuitMPGame and the main menu.
        /// </summary>
        static void HandleHostQuitGame() {
            P2PManager.ClearGame();
            UIHelper.CloseAllModalWindows();
            ConfirmationBox.OpenOk(
                TextManager.Translate("UI MP Host Dropped Title"), 
                TextManager.Translate("UI MP Host Dropped Msg"), 
                QuitMPGame);
        }
        /// <summary>
        /// When a remote leaves mid-phase, the host records the answer that remote would have given
        /// in the current phase, so the wait can end. Example: in OrderExecution this counts as a
        /// ReadyToSync; in PlayerTurn it counts as an empty order list. Any other phase changes
        /// nothing.
        /// </summary>
        static void HandleWaitingIfPlayerDropsQuitsOrKicked(int senderIdx) {
            if (IsHost) {
                switch (GameController.CurrentPhase) {
                    case (GameController.GamePhase.MPSync):
                        HostReceiversSyncOk(senderIdx);
                        break;
                    case (GameController.GamePhase.PreExecution):
                    case (GameController.GamePhase.OrderExecution):
                    case (GameController.GamePhase.PostExecution):
                        HostReceivesReadyToSync(senderIdx);
                        break;
                    case (GameController.GamePhase.StartRound):
                    case (GameController.GamePhase.AITurn):
                    case (GameController.GamePhase.PlayerTurn):
                    case (GameController.GamePhase.WaitForOtherPlayers):
                        HostReceivesOrders(senderIdx, new List<Orders>());
                        break;
                }
            }
        }
        /// <summary>
        /// Shared by a quit, a relayed drop and a drop the host detects itself. The name line also
        /// shows the faction, unless the game hides which players are human.
        /// </summary>
        static void HandlePlayerQuitOrDroppedGame(int senderIdx, bool dropped) {
            RemotePlayers[senderIdx].QuitOrDropped = true;
            MPHUD.Show(MPHUD.Visible);
            if (IsHost) {
                HandleWaitingIfPlayerDropsQuitsOrKicked(senderIdx);
            }

            string title = dropped ?
                TextManager.Translate("UI MP Player Dropped Message Name") :
                TextManager.Translate("UI MP Player Quit Message Name");

            string msg = dropped ?
                TextManager.Translate("UI MP Player Dropped Message") :
                TextManager.Translate("UI MP Player Quit Message");

            string tt;
            if (GameData.Current.MPHiddenHumans) {
                tt = RemotePlayers[senderIdx].ScreenName;
            } else {
                tt = RemotePlayers[senderIdx].ScreenName + " (" +
                     Player.Players[RemotePlayers[senderIdx].PlayerIndex].Faction.ShortName + ")";
            }
            ShowOrQueueQuitDroppedKickedMessage(title, tt, msg);
        }

        static void HandleOtherKicked(int playerIdx) {
            PlayerContactInfo pci = RemotePlayers.Find(x => x.PlayerIndex == playerIdx);
            if (pci != null && !pci.QuitOrDropped) {
                pci.QuitOrDropped = true;

                string title = TextManager.Translate("UI MP Other Kicked Message Name");
                string msg = TextManager.Translate("UI MP Other Kicked Message Msg");
                string tt = pci.ScreenName + " (" +
                            Player.Players[playerIdx].Faction.ShortName + ")";
                ShowOrQueueQuitDroppedKickedMessage(title, tt, msg);

            }
        }
        static void HandleSelfKicked() {
            P2PManager.ClearGame();
            UIHelper.CloseAllModalWindows();
            ConfirmationBox.OpenOk(
                TextManager.Translate("UI MP Self Kicked Title"),
                TextManager.Translate("UI MP Self Kicked Msg"),
                QuitMPGame);
        }
        /// <summary>
        /// Shown at once only during a player turn on the game screen; otherwise it is added to the
        /// current player's messages for later.
        /// </summary>
        static void ShowOrQueueQuitDroppedKickedMessage(string msgName, string tt, string msgText) {
            MPPlayerStatisMessage msgObj = new MPPlayerStatisMessage(msgName, tt, msgText);
            if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn &&
                UIManager.CurrentScreen == UIManager.Screen.Game) {
                msgObj.Display();
            } else {
                GameController.CurrentPlayer.AddMessage(msgObj);
            }
        }


        static void PlayerDropDetected() {
            P2PManager.ClearGame();
            UIHelper.CloseAllModalWindows();
            ConfirmationBox.OpenOk(
                TextManager.Translate("UI MP Lost Connection Title"),
                TextManager.Translate("UI MP Lost Connection Msg"),
                QuitMPGame);
        }
        /// <summary>
        /// The host tells the other live remotes using the raw ID, which they match with
        /// FindFromRawID, then runs the same handling as for a quit.
        /// </summary>
        static void HostDetectedPlayerDropped(PlayerContactInfo droppedPlayer) {
            droppedPlayer.QuitOrDropped = true;
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (!remotePlayer.QuitOrDropped &&
                    remotePlayer != droppedPlayer) {
                    remotePlayer.SendMessage(MsgType.OtherPlayerDropped, droppedPlayer.GetRawID());
                }
            }
            int senderIdx = RemotePlayers.IndexOf(droppedPlayer);
            HandlePlayerQuitOrDroppedGame(senderIdx, true);
        }
        #endregion
        /// <summary>
        /// Stores the orders and ends the turn if the host has finished its own turn and no live
        /// remote is still outstanding. Example: with 3 remotes, two already in and the host ready,
        /// the third call triggers HostAllReadyAtEndTurn.
        /// </summary>
        static void HostReceivesOrders(int senderIdx, List<Orders> orders) {
            ordersReceived[senderIdx] = true;
            playerOrders[senderIdx] = orders;
            if (!WaitingForOrders() &&
                hostReady) {
                HostAllReadyAtEndTurn();
            }
        }
        /// <summary>
        /// Target of every end-of-session box; it marks the game inactive, so the ping checks stop.
        /// </summary>
        static void QuitMPGame() {
            GameActive = false;
            BackEndManager.GetLobbyInterface().OnQuitGame();
            
            UIActions.ForceQuitToMainMenu(false);
        }
        #region Synchronizing Loaded Game
        /// <summary>
        /// On the host: marks the sender as answered and tells it the index of every other remote
        /// and of the host. It also tells every other remote the sender's index, then starts the
        /// game if the host is ready and no one is outstanding.
        /// </summary>
        static void HandlePlayerReadyToBegin(int remotePlayerIndex, int joinedIndex) {
            MPHUD.OnPlayerTurnFinished(joinedIndex);

            if (IsHost) {
                ordersReceived[remotePlayerIndex] = true;
                for (int i = 0; i < RemotePlayers.Count; i++) {
                    if (i != remotePlayerIndex) {
                        RemotePlayers[remotePlayerIndex].SendMessage(MsgType.PlayerReadyToBegin, RemotePlayers[i].PlayerIndex);
                    }
                }

                RemotePlayers[remotePlayerIndex].SendMessage(MsgType.PlayerReadyToBegin, LocalPlayerIndex);


                for (int i = 0; i < RemotePlayers.Count; i++) {
                    if (i != remotePlayerIndex) {
                        RemotePlayers[i].SendMessage(MsgType.PlayerReadyToBegin, joinedIndex);
                    }
                }
                
                
                if (!WaitingForOrders() &&
                    hostReady) {
                    HostSendsReadyToStartGame();
                }
                    
            }
        }
        /// <summary>
        /// Every remote gets the start signal. The host then resets the flags for the first turn
        /// and starts its own turn.
        /// </summary>
        static void HostSendsReadyToStartGame() {
            for (int i = 0; i < RemotePlayers.Count; i++) {
                    RemotePlayers[i].SendMessage(MsgType.AllPlayersReadyToBegin);
                }
            ClearOrdersReceived();
            MPHUD.StartTurn();
            ConfirmationBox.CloseTempMessageBox();
        }
        #endregion
        #region Sync Check
        static void HostReceivesReadyToSync(int senderIdx) {
            // hostReady also stands from the host's end of turn until it runs the turn, and a quick
            // player can begin the next turn by then: it is counted once the host runs the turn,
            // so that the host's game is checked at the host's own turn start, not before it.
            if (hostReady && GameController.CurrentPhase != GameController.GamePhase.MPSync) {
                readyBeforeHostRanTurn.Add(senderIdx);
                return;
            }
            // Otherwise the answer counts now. Once the host is ready and the last answer is in,
            // the host sends the sync data.
            ordersReceived[senderIdx] = true;
            if (hostReady &&
                !WaitingForOrders()) {
                HostSendSyncData();
            }
        }
        /// <summary>
        /// Counts a SyncOK or SyncError reply; the last outstanding reply ends the sync check.
        /// </summary>
        static void HostReceiversSyncOk(int senderIdx) {
            ordersReceived[senderIdx] = true; //We're abusing this field a bit
            if (IsHost &&
                !WaitingForOrders()) {
                HostEndSyncCheckPhase();
            }
        }

        /// <summary>
        /// Takes a checksum of the host's game, resets the answers with quit remotes pre-marked,
        /// and sends the checksum to every live remote. playersToResync is cleared first, so the
        /// errors gathered belong to this check only.
        /// </summary>
        static void HostSendSyncData() {
            playersToResync.Clear();
            SyncCheck sd = new SyncCheck();
            sd.InitFromGame();
            for (int i = 0; i < ordersReceived.Length; i++) {
                ordersReceived[i] = RemotePlayers[i].QuitOrDropped;
            }
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (!remotePlayer.QuitOrDropped) {
                    remotePlayer.SendMessage(MsgType.SyncData, sd);
                }
            }
        }
        static void HostSendSyncCheckComplete() {
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (!remotePlayer.QuitOrDropped) {
                    remotePlayer.SendMessage(MsgType.SyncCheckComplete);
                }
            }
        }
        /// <summary>
        /// Player side: either answer goes to the host, and a mismatch also sets DesyncDetected.
        /// </summary>
        static void OnSyncDataReceived(SyncCheck sd) {
            if (sd.CheckWithGame()) {
                HostContactDetails.SendMessage(MsgType.SyncOK);
            } else {
                SaveGameForDesyncDebug();
                HostContactDetails.SendMessage(MsgType.SyncError);
                DesyncDetected = true;
            }
        }
        static void SaveGameForDesyncDebug() {
        }
        /// <summary>
        /// With no errors, all players are released. Otherwise the host snapshots its current game,
        /// compresses it once, and resyncs the queued players one at a time through
        /// FinishedResyncingPlayer. That chain calls back here when the queue is empty, which then
        /// sends SyncCheckComplete.
        /// </summary>
        static void HostEndSyncCheckPhase() {
            if (playersToResync.Count == 0) {
                HostSendSyncCheckComplete();
            } else {
                SaveGameForDesyncDebug();
                SavedGame savedGame = new SavedGame(); //Save current game state
                savedGame.GetGameState();
                bool success = ConvertSavedGameToBytes(savedGame);

                if (!success) {
                    return;
                }
                playerCurrentlyReceivingGame = null;
                FinishedResyncingPlayer();
            }
        }
        /// <summary>
        /// Callback for each finished transfer. It first tells the player just served to load the
        /// buffer. Then it either starts the next queued player and announces it to the others, or,
        /// when the queue is empty, closes the notice and returns to HostEndSyncCheckPhase.
        /// </summary>
        static void FinishedResyncingPlayer() {
            if (playerCurrentlyReceivingGame != null) {
                playerCurrentlyReceivingGame.SendMessage(MsgType.ResyncGame);
            }
            if (playersToResync.Count == 0) {
                ClearLocalMessage();
                HostEndSyncCheckPhase();
                return;
            }

            int playerIdx = playersToResync[0];
            playersToResync.RemoveAt(0);

            PlayerContactInfo pci = RemotePlayers[playerIdx];
            playerCurrentlyReceivingGame = pci;
            ShowMessage(pci.ScreenName, TextManager.Translate("MP Other Resync Msg"));
            pci.SendMessage(MsgType.BegingResync);
            foreach (PlayerContactInfo remotePlayer in RemotePlayers) {
                if (remotePlayer != pci &&
                    !remotePlayer.QuitOrDropped) {
                    remotePlayer.SendMessage(MsgType.ResyncingOtherPlayer, pci.ScreenName);
                }
            }

            pci.BeginSendingLargeMessage(gameBytes, FinishedResyncingPlayer);
        }

        /// <summary>
        /// Player side: loads the host's snapshot but keeps this machine's own contact objects for
        /// remote players, so their connection state survives. It then marks which human is local,
        /// loads the world and restores the UI player.
        /// </summary>
        static void ResyncGame() {
            SavedGame sg = GetSavedGameFromLargeMessageBuffer();
            for (int i = 0; i < sg.Players.Count; i++) {
                if (sg.Players[i].ContactDetails != null) {
                    PlayerContactInfo pci = RemotePlayers.Find(x => x.PlayerIndex == i);

                    if (pci != null) {
                        sg.Players[i].ContactDetails = pci;
                    }
                }
            }
            SetLocalPlayerInSaveGame(sg);
            GameWorldController.LoadGame(sg);
            MPHUD.ShowError(TextManager.Translate("MP Resynced"));
            Player localPlayer = Player.Players.Find(x => x.IsLocalHuman);
            GameController.SetUIPlayer(localPlayer);


        }
        #endregion
        #region Save/Load
        /// <summary>
        /// Chained callback that walks RemotePlayers in order. It tells the player just served to
        /// load, then sends gameBytes to the next position. With playerCurrentlyReceivingGame null
        /// the index starts at -1, so the first remote is served first; after the last remote the
        /// chain stops.
        /// </summary>
        static void FinishedSendGameToPlayer() {
            if (playerCurrentlyReceivingGame != null) {
                playerCurrentlyReceivingGame.SendMessage(MsgType.LoadGame);
            }
            int currentPlayerIdx = -1;
            if (playerCurrentlyReceivingGame != null) {
                currentPlayerIdx = RemotePlayers.IndexOf(playerCurrentlyReceivingGame);
            }
            if (currentPlayerIdx < RemotePlayers.Count - 1) {
                PlayerContactInfo pci = RemotePlayers[currentPlayerIdx + 1];
                playerCurrentlyReceivingGame = pci;
                pci.BeginSendingLargeMessage(gameBytes, FinishedSendGameToPlayer); 
            }
        }
        /// <summary>
        /// Serializes the save through a deflate compressor into gameBytes; callers stop sending
        /// when this returns false.
        /// </summary>
        static bool ConvertSavedGameToBytes(SavedGame sg) {
            bool success = false;

            using (MemoryStream memStream = new MemoryStream()) {
                using (DeflateStream stream = new DeflateStream(memStream, CompressionMode.Compress)) {
                    sg.WriteToStream(stream);
                    gameBytes = memStream.ToArray();
                    success = true;
                }
            }

            if (!success) {
                MyDebug.Error("MP", "Exception serializing game");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Joiner side of HostSendLoadGame: inflates the received buffer, marks the local human,
        /// sets up networking for the save's players and starts through the lobby screen.
        /// </summary>
        static void HandleLoadGame() {
            
            SavedGame sg = GetSavedGameFromLargeMessageBuffer();
            
            SetLocalPlayerInSaveGame(sg);

            InitForGame(sg);

            MPLobbyScreen.JoinerCloseAndBegin(sg);
        }

        /// <summary>
        /// The save comes from the host, so each human's local flag is recomputed from its contact
        /// details on this machine.
        /// </summary>
        static void SetLocalPlayerInSaveGame(SavedGame sg) {
            foreach (Player p in sg.Players) {
                if (p.IsHuman && p.ContactDetails != null) {
                    p.IsLocal = p.ContactDetails.IsLocalPlayer();
                }
            }
        }

        /// <summary>
        /// Reverses ConvertSavedGameToBytes: inflates the received buffer and parses a SavedGame,
        /// logging an error and returning null if parsing yields none.
        /// </summary>
        static SavedGame GetSavedGameFromLargeMessageBuffer() {
            byte[] bytes = P2PManager.GetLargeMessageBuffer();

            SavedGame sg;
            using (MemoryStream memStream = new MemoryStream(bytes, false)) {
                using (DeflateStream stream = new DeflateStream(memStream, CompressionMode.Decompress)) {
                    StreamReader sr = new StreamReader(stream);
                    sg = SaveHelper.ReadFromStream(sr);
                    sr.Close();

                    if (sg == null) {
                        MyDebug.Error("MP", "Error deserializing load game");
                        return null;
                    }
                }
            }
            return sg;

        }
        #endregion
        #region TextBox
        /// <summary>
        /// Only one temporary box is shown at a time: the current one is closed before the next
        /// opens.
        /// </summary>
        static void ShowMessage(string title, string msg) {
            ConfirmationBox.CloseTempMessageBox();
            ConfirmationBox.OpenTempMessageBox(title, msg);
        }
        static void ClearLocalMessage() {

            ConfirmationBox.CloseTempMessageBox();
        }
        #endregion
    }
}
