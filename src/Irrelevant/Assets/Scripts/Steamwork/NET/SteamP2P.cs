/*
 * Sends and receives game messages between players over Steam peer-to-peer networking, using one
 * shared 1 MB buffer both as the outgoing packet and as the backing store of the reader that
 * parses incoming packets. Every packet starts with the current game id and a message type as two
 * 32-bit ints. Incoming packets are dropped unless they come from an expected sender and carry the
 * current game id. Large payloads go out in parts: each part waits for a PartMessageReceived reply
 * before the next one is sent, and the receiver puts the parts together in a separate buffer. Init
 * must run before Update does anything, and InitForGame sets which senders and which game id are
 * accepted.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Irrelevant.Assets.Scripts.Multiplayer;


namespace Irrelevant.Assets.Scripts.Steamwork.NET
{
    static class SteamP2P
    {
        static bool initialzied = false;
        /// <summary>
        /// Shared by reading and sending, so anything that sends a message overwrites the packet
        /// that is currently being parsed.
        /// </summary>
        static byte[] packetBuffer;
        /// <summary>
        /// Holds the parts of an incoming large message; it is kept and reused across messages and
        /// is replaced only when a larger one starts.
        /// </summary>
        static byte[] receivedLargeMsgBuffer;
        static MemoryStream memStream;
        static BinaryReader binaryReader;
        static BinaryFormatter formatter;

        /// <summary>
        /// Outgoing large message state; the recipient is also the only sender whose
        /// PartMessageReceived replies move the transfer forward.
        /// </summary>
        static byte[] currentLargeMsg = null;
        static int nextLargeMsgPartToSend = 0;
        static Steamworks.CSteamID largeMsgRecipient;
        static System.Action largeMsgFinishedCallback;

        /// <summary>
        /// Kept in static fields so the Steam callback registrations stay referenced for the whole
        /// session.
        /// </summary>
        static Steamworks.Callback<Steamworks.P2PSessionRequest_t> sessionRequestCallback;
        static Steamworks.Callback<Steamworks.P2PSessionConnectFail_t> sendFailCallback;

        public static List<Steamworks.CSteamID> expectedSenders = new List<Steamworks.CSteamID>();
        static int CurrentGameID = 0;

        #region Pinginig

        static List<Steamworks.CSteamID> pingList = new List<Steamworks.CSteamID>();


        #endregion

        /// <summary>
        /// Empties the incoming P2P queue on channel 0, then runs the host or player connection
        /// checks once per call.
        /// </summary>
        public static void Update()
        {
            if (!initialzied)
                return;

            UInt32 bytesToRead;
            Steamworks.CSteamID senderID;

            while (true)
            {
                if (!Steamworks.SteamNetworking.IsP2PPacketAvailable(out bytesToRead, 0))
                    break;

                // Writes the packet into packetBuffer, which memStream wraps, and sets bytesToRead
                // to the packet's real size.
                bool success = Steamworks.SteamNetworking.ReadP2PPacket(packetBuffer, (uint)packetBuffer.Length, out bytesToRead, out senderID, 0);
                if (!success)
                {
                    Debugging.MyDebug.Error("Steam", "Failed to read P2P message packet");
                    break;
                }

                // If message is not from an expected sender, ignore
                if (!expectedSenders.Contains(senderID))
                {
                    continue;
                }

                // Too small to hold game id and message type
                if (bytesToRead < 8)
                    continue;

                // Ignore if message from different game - Could happen if some message were delayed across multiple games
                // Or you could rejoin fast
                binaryReader.BaseStream.Position = 0;
                int senderGameID = binaryReader.ReadInt32();
                if (senderGameID != CurrentGameID)
                    continue;

                // Handle message
                HandleMessage(senderID);
            }

            // If host disconnect people in the ping list
            if (NetworkGameHelper.IsHost)
            {
                NetworkGameHelper.HostCheckPings();
            }
            else
            {
                NetworkGameHelper.PlayerChecksConnection();
            }
        }


        #region Init


        /// <summary>
        /// Init This Class
        /// </summary>
        public static void Init()
        {
            // Running it again does nothing, so the buffers and callbacks are created only once.
            if (!initialzied)
            {
                packetBuffer = new byte[1024 * 1024];
                formatter = new BinaryFormatter();
                formatter.Binder = new GameTypesBinder();
                memStream = new MemoryStream(packetBuffer);
                binaryReader = new BinaryReader(memStream);

                sessionRequestCallback = Steamworks.Callback<Steamworks.P2PSessionRequest_t>.Create(P2PSessionRequestHandler);
                sendFailCallback = Steamworks.Callback<Steamworks.P2PSessionConnectFail_t>.Create(SendFailedHandler);

                initialzied = true;
            }
        }

        public static void InitForGame(int newGameID, List<Steamworks.CSteamID> expectedPlayerIDs)
        {
            CurrentGameID = newGameID;
            // Replaces the expected senders instead of adding to them, so players from an earlier
            // game are no longer accepted.
            expectedSenders.Clear();
            expectedSenders.AddRange(expectedPlayerIDs);
        }

        public static void ClearGame()
        {
            // With expectedSenders empty, Update drops every incoming packet until InitForGame
            // runs again.
            CurrentGameID = 0;
            expectedSenders.Clear();
        }

        #endregion

        /// <summary>
        /// Serialize message and Send to receiver
        /// </summary>
        public static void SendMessage(Steamworks.CSteamID receiver, NetworkGameHelper.MsgType msgType, object msgObj)
        {
            uint size = SerializeMsgIntoBuffer(msgType, msgObj);

            // Sent reliably on channel 0, the only channel Update reads; a failure is logged and
            // not retried.
            bool success = Steamworks.SteamNetworking.SendP2PPacket(receiver, packetBuffer, size, Steamworks.EP2PSend.k_EP2PSendReliable, 0);
            if (!success)
            {
                Debugging.MyDebug.Error("Steam", "Failed to send message of type " + msgType.ToString() + " to " + receiver.ToString());
                return;
            }
        }

        #region Big Message


        /// <summary>
        /// Only one outgoing large message exists at a time, and starting a new one replaces any
        /// transfer still in progress. Later parts are sent from HandleMessage when the recipient
        /// acknowledges each part.
        /// </summary>
        public static void BeginSendingLargeMessage(Steamworks.CSteamID receiver, byte[] msgBytes, System.Action callback)
        {
            largeMsgRecipient = receiver;
            currentLargeMsg = msgBytes;
            largeMsgFinishedCallback = callback;

            nextLargeMsgPartToSend = 0;
            SendNextLargeMsgPart();
        }

        #endregion

        #region Deserialize

        /// <summary>
        /// Expects the reader to sit just after the game id, at byte 4, so the type int is read
        /// next.
        /// </summary>
        static void HandleMessage(Steamworks.CSteamID sender)
        {
            int msgTypeInt = binaryReader.ReadInt32();
            NetworkGameHelper.MsgType msgType = (NetworkGameHelper.MsgType)msgTypeInt;

            NetworkGameHelper.NoteCommunicationReceived(sender);


            // Special outside of host and player being responsible for message handling
            // part messages
            if (msgType == NetworkGameHelper.MsgType.PartMessage)
            {
                HandlePartMsg(sender);
            }
            else if (msgType == NetworkGameHelper.MsgType.PartMessageReceived)
            {
                // Acknowledgements from anyone other than the current large-message recipient are
                // ignored.
                if (sender.m_SteamID == largeMsgRecipient.m_SteamID)
                {
                    SendNextLargeMsgPart();
                }
            }
            else
            {
                // Deserialization reads from byte 8 and goes through the GameTypesBinder set in
                // Init.
                object msgObject = formatter.Deserialize(binaryReader.BaseStream);

				PlayerContactInfo playerInfo = null;
				if (NetworkGameHelper.RemotePlayers != null)
				{
					playerInfo = PlayerContactInfo.FindFromSteamID(NetworkGameHelper.RemotePlayers, sender);
				}

				NetworkGameHelper.HandleIncomingMessage(msgType, msgObject, playerInfo);
            }
        }


        /// <summary>
        /// Returns null when no large message has been received yet; otherwise deserializes from
        /// the start of the received buffer.
        /// </summary>
        public static object GetLargeMsgObject()
        {
            if (receivedLargeMsgBuffer==null)
            {
                return null;
            }

            MemoryStream largeMemStream = new MemoryStream(receivedLargeMsgBuffer, false);
            object returnObj = formatter.Deserialize(largeMemStream);
            largeMemStream.Close();
            return returnObj;
        }

        public static byte[] GetLargeMessageBuffer()
        {
            return receivedLargeMsgBuffer;
        }

        #endregion

        #region Serialize - msg object into packetBuffer

        /// <summary>
        /// Returns size of message in bytes
        /// </summary>
        static uint SerializeMsgIntoBuffer(NetworkGameHelper.MsgType msgType, object msgObj)
        {
            int size = 0;
            // Writes over packetBuffer from byte 0, through a separate stream so the reader's
            // position is not changed.
            MemoryStream stream = new MemoryStream(packetBuffer, true);
            BinaryWriter writer = new BinaryWriter(stream);

            try
            {
                writer.Write(CurrentGameID);
                writer.Write((int)msgType);

                formatter.Serialize(stream, msgObj);
                // The stream position after serializing is the byte count to send; if serializing
                // throws, 0 is returned.
                size = (int)stream.Position;
            }
            catch (Exception ex)
            {
                Debugging.MyDebug.Error("Steam", "Error serializing message " + ex.ToString());
            }
            finally
            {
                writer.Close();
            }

            return (uint)size;
        }

        #endregion


        #region PacketCallbacks

        static void P2PSessionRequestHandler(Steamworks.P2PSessionRequest_t req)
        {
            bool fromExpected = expectedSenders.Contains(req.m_steamIDRemote);

			// A sender who is not expected yet is still accepted while in the lobby if they are
			// one of the lobby's joined players. Requests that pass neither check are left
			// unanswered.
			if (!fromExpected && GameLobby.InLobby)
			{
				fromExpected = GameLobby.JoinedPlayers.Exists(x => x.ID.SteamID == req.m_steamIDRemote);
			}

            if (fromExpected)
            {
                Steamworks.SteamNetworking.AcceptP2PSessionWithUser(req.m_steamIDRemote);
            }
        }

        static void SendFailedHandler(Steamworks.P2PSessionConnectFail_t data)
        {
            NetworkGameHelper.OnFailedToSendMessage(data.m_steamIDRemote);
        }

        static void CheckConnection(Steamworks.CSteamID target)
        {
            Steamworks.P2PSessionState_t sessionState;
            if (Steamworks.SteamNetworking.GetP2PSessionState(target,out sessionState))
            {
                string log = "Unknown";
                // Connecting is checked before an active connection, so a session that reports
                // both is described as Connecting.
                if (sessionState.m_bConnecting == 1)
                {
                    log = "Connecting";
                }
                else if (sessionState.m_bConnectionActive == 1)
                {
                    log = "Connection Active";
                    if (sessionState.m_eP2PSessionError != 0)
                        log += " SessionError";
                    if (sessionState.m_nBytesQueuedForSend > 0)
                        log += "Bytes queued to send = " + sessionState.m_nBytesQueuedForSend;
                }
            }
        }


        #endregion

        #region LargeMsg

        static byte[] SerializeMsgIntoLargeBuffer(object msgObj)
        {
            byte[] buff = new byte[0];
            int size = 0;

            MemoryStream memStream = new MemoryStream();

            try
            {
                formatter.Serialize(memStream, msgObj);
                size = (int)memStream.Position;
            }
            catch (Exception ex)
            {
                Debugging.MyDebug.Error("Steam", "Error serializing message " + ex.ToString());
            }
            finally
            {
                // ToArray is called in finally, so the caller gets whatever bytes were written
                // even when serializing throws.
                buff = memStream.ToArray();
                memStream.Close();
            }


            return buff;
        }

        static void SendPartMessageObject(Steamworks.CSteamID receiver, int offset, int bytesThisPart, int totalNumBytes, byte[] largeBuffer)
        {
            int size = 0;
            // Part layout: game id, type, offset, part size, total size, then the part bytes, so
            // the data begins at byte 20.
            MemoryStream stream = new MemoryStream(packetBuffer, true);
            BinaryWriter writer = new BinaryWriter(stream);

            try
            {
                writer.Write(CurrentGameID);
                writer.Write((int)NetworkGameHelper.MsgType.PartMessage);

                writer.Write(offset);
                writer.Write(bytesThisPart);
                writer.Write(totalNumBytes);

                writer.Write(largeBuffer, offset, bytesThisPart);

                size = (int)stream.Position;
            }
            catch (Exception ex)
            {
                Debugging.MyDebug.Error("Steam", "Error serializing part message " + ex.ToString());
                // On failure nothing is sent, and the finally block still closes the writer.
                return;
            }
            finally
            {
                writer.Close();
            }

            bool success = Steamworks.SteamNetworking.SendP2PPacket(receiver, packetBuffer, (uint)size, Steamworks.EP2PSend.k_EP2PSendReliable, 0);
            if (!success)
            {
                Debugging.MyDebug.Error("Steam", "Failed to send PART MESSAGE to " + receiver.ToString());
                return;
            }
        }

        static void HandlePartMsg(Steamworks.CSteamID sender)
        {
            // The reader is at byte 8 here, just after the game id and type.
            int offset = binaryReader.ReadInt32(), partSize = binaryReader.ReadInt32(), totalSize = binaryReader.ReadInt32();

            // The buffer is sized only when the first part arrives, so later parts depend on
            // offset 0 having come first.
            if (offset == 0)
            {
                if (receivedLargeMsgBuffer == null || receivedLargeMsgBuffer.Length < totalSize)
                {
                    receivedLargeMsgBuffer = new byte[totalSize];
                }
            }

            // The part has to be copied out before the reply below, because SendMessage overwrites
            // packetBuffer.
            binaryReader.Read(receivedLargeMsgBuffer, offset, partSize);

            SendMessage(sender, NetworkGameHelper.MsgType.PartMessageReceived, "PART_RECEIVED");
        }

        /// <summary>
        /// Sends next part and increments nextLargeMsgPartToSend,  
        /// else clears currentMessage and lets caller know when done
        /// 12 byte overhead
        /// </summary>
        static void SendNextLargeMsgPart()
        {
            int msgSize = currentLargeMsg.Length;
            // With the 1 MB buffer this gives 524288 - 1000 = 523288 bytes per part.
            int maxPartSend = packetBuffer.Length / 2 - 0x3E8;                  // leave room for 12 byte overhead, so no reallocs. Divide by 2, for base 64 conversion
            // Rounds up. For example, a 1,200,000-byte message makes 3 parts: two of 523288 bytes
            // at offsets 0 and 523288, and a last one of 153424 bytes at offset 1046576.
            int numParts = (msgSize + maxPartSend - 1) / maxPartSend;


            // Reached when the last part is acknowledged, or straight away for an empty message,
            // which has 0 parts.
            if (nextLargeMsgPartToSend >= numParts)
            {
                currentLargeMsg = null;

                if (largeMsgFinishedCallback != null)
                    largeMsgFinishedCallback();
            }
            else
            {
                int offset = nextLargeMsgPartToSend * maxPartSend;
                int sizeAfterOffset = msgSize - offset;
                int bytesThisPart = sizeAfterOffset < maxPartSend ? sizeAfterOffset : maxPartSend;

                SendPartMessageObject(largeMsgRecipient, offset, bytesThisPart, msgSize, currentLargeMsg);
                nextLargeMsgPartToSend++;
            }
        }

        #endregion
    }
}
