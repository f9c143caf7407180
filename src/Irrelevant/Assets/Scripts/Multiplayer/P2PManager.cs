using System;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using System.IO;
using Irrelevant.Assets.Scripts.Debugging;
using System.Runtime.Serialization.Formatters.Binary;
using Galaxy.Api;
using UnityEngine.SocialPlatforms;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.FrontEnd;

namespace Irrelevant.Assets.Scripts.Multiplayer
{
    static class P2PManager
    {
        public static List<UserID> ExpectedSenders = new List<UserID>();
        public static int CurrentGameID;
        // game id and message type, the two ints before every message
        public const int MESSAGE_HEADER_SIZE = 8;

        static bool initialized;
        static IP2PService p2pService;

        static byte[] receivedLargeMsgBuffer;

        static MemoryStream memStream;
        static BinaryReader binaryReader;
        static BinaryFormatter formatter;

        static byte[] packetBuffer;

        static byte[] currentLargeMsg;
        static int nextLargeMsgPartToSend;
        static UserID largeMsgRecipient;
        static Action largeMsgFinishedCallback; // do something after we are done sending the large msg, usually sending some kind of start msg


        internal static void Init()
        {
            if (!initialized)
            {
                p2pService = BackEndManager.GetP2PInterface();

                if (p2pService == null)
                    return; // nothing to do!

                formatter = new BinaryFormatter();
                formatter.Binder = new GameTypesBinder();

                packetBuffer = new byte[1024 * 1024];
                memStream = new MemoryStream(packetBuffer);
                binaryReader = new BinaryReader(memStream);

                p2pService.SetBuffer(packetBuffer);

                initialized = true;
            }
        }

        //called by client to stop sending pings to a defunct host
        public static void ClearGame()
        {
            CurrentGameID = 0;
            ExpectedSenders.Clear();
        }

        //called by host to start sending ping requests
        internal static void InitForGame(int GameID, List<UserID> expectedPlayerIDs)
        {
            ExpectedSenders = expectedPlayerIDs;
            CurrentGameID = GameID;
        }

        internal static void Update()
        {
            if (p2pService != null)
                p2pService.Update();

            //Handle stuff going wrong!
            if (NetworkGameHelper.IsHost)
            {
                // we are the host, handle the ping requests
                NetworkGameHelper.HostCheckPings();
            }
            else
            {
                // we are a client, check that the host is still running
                NetworkGameHelper.PlayerChecksConnection();
            }
        }

        //External api call to send a message
        internal static void SendMessage(UserID receiver, NetworkGameHelper.MsgType msgType, object msgObj)
        {
            if (p2pService != null)
            {
                uint x = SerializeMsgIntoBuffer(msgType, msgObj);

                //Perform the send
                bool result = p2pService.SendMessage(receiver, packetBuffer, x);

                if (result == false)
                {
                    MyDebug.Error("MP", "Failed to send message of type " + msgType.ToString() + " to " + receiver.ToString());
                }
            }

        }

        // large messages
        internal static void BeginSendingLargeMessage(UserID receiver, byte[] data, Action callback)
        { 
            largeMsgRecipient = receiver;
            currentLargeMsg = data;
            largeMsgFinishedCallback = callback;
            nextLargeMsgPartToSend = 0;

            SendNextLargeMsgPart();
        }

        public static byte[] GetLargeMessageBuffer()
        {
            return receivedLargeMsgBuffer;
        }

        // a message has been recieved - deal with it
        internal static void HandleRawMessage(UserID sender, byte[] packetBuffer, uint msgSize)
        {
            binaryReader.BaseStream.Position = 0;

            int theirGameID = binaryReader.ReadInt32();


            // gameID = -1 => pending game that may not refer to a current game
            // gameID = 0 => game is complete... messages to discard?
            // gameID != currentGameID => from a game that has ended and isn't the current one
            if (theirGameID != CurrentGameID)
                return;

            // deserialize the message
            HandleMessage(sender);
        }        
        #region helpers

        // serializes header information then message into the packet buffer
        // returned size is the size used by the message
        private static uint SerializeMsgIntoBuffer(NetworkGameHelper.MsgType msgType, object msgObj)
        {
            int finalSize = 0;
            MemoryStream memStream = new MemoryStream(packetBuffer, true);
            BinaryWriter binaryWriter = new BinaryWriter(memStream);
            
            try {
                // header information
                binaryWriter.Write(CurrentGameID);
                binaryWriter.Write((int)msgType);

                //serialize the actual message object
                formatter.Serialize(memStream, msgObj);

                finalSize = (int)memStream.Position;
            }
            catch (Exception e) {
                MyDebug.Error("MP", "Error serializing message " + e.ToString());
            }
            finally {
                binaryWriter.Close();
            }

            return (uint)finalSize;
        }
        
        // packetbuffer has a message in it
        // deserialize and handle it
        static void HandleMessage(UserID sender)
        {
            int msgType = binaryReader.ReadInt32();
            NetworkGameHelper.MsgType msgTypeEnum = (NetworkGameHelper.MsgType)msgType;

            NetworkGameHelper.NoteCommunicationReceived(sender);

            // special handling
            if (msgTypeEnum == NetworkGameHelper.MsgType.PartMessage)
            {
                HandlePartMsg(sender);

            }
            else if (msgTypeEnum == NetworkGameHelper.MsgType.PartMessageReceived)
            {
                if (sender == largeMsgRecipient)
                {
                    SendNextLargeMsgPart();
                }
                else
                {
                    // lets not count the times someone breaks the network
                }
              
            }
            else
            {
                               
                //deserialize the message
                object msgObj = formatter.Deserialize(binaryReader.BaseStream);

                PlayerContactInfo remotePlayer = null;
                if (NetworkGameHelper.RemotePlayers != null)
                {
                    remotePlayer = PlayerContactInfo.FindFromID(NetworkGameHelper.RemotePlayers, sender);
                }

                NetworkGameHelper.HandleIncomingMessage(msgTypeEnum, msgObj, remotePlayer);
            }
        }


        static byte[] SerializeMsgIntoLargeBuffer(object msgObj)
        {
            byte[] buffer = null;
            int finalSize = 0;
            MemoryStream memStream = new MemoryStream();            

            try {                                
                //serialize the actual message object
                formatter.Serialize(memStream, msgObj);

                finalSize = (int)memStream.Position;
            }
            catch (Exception e) {
                MyDebug.Error("MP", "Error serializing message " + e.ToString());
            }
            finally {
                buffer = memStream.ToArray();
                memStream.Close();
            }
            
            return buffer;
        }

        // part = offset in large buffer
        // part bytes = num bytes in this part
        // largebuffer = large msg buffer
        static void SendPartMessageObject(UserID receiver, int offset, int bytesThisPart, int totalNumBytes, byte [] largeBuffer)
        {
            int finalSize = 0;
            MemoryStream memStream = new MemoryStream(packetBuffer, true);
            BinaryWriter binaryWriter = new BinaryWriter(memStream);

            try {
                // header information
                binaryWriter.Write(CurrentGameID);
                binaryWriter.Write((int)NetworkGameHelper.MsgType.PartMessage);

                // part headers
                binaryWriter.Write(offset); //start byte
                binaryWriter.Write(bytesThisPart); //bytes this part
                binaryWriter.Write(totalNumBytes); //total bytes across all parts

                //actual bytes
                binaryWriter.Write(largeBuffer, offset, bytesThisPart);

                finalSize = (int)memStream.Position;
            }
            catch (Exception e) {
                MyDebug.Error("MP", "Error serializing part message " + e.ToString());
                return;
            }
            finally {
                binaryWriter.Close();
            }

            bool result = p2pService.SendMessage(receiver, packetBuffer, (uint)finalSize);

            if (result == false)
            {
                MyDebug.Error("MP", "Failed to send PART MESSAGE to " + receiver.ToString());
                return;
            }
        }

        static void HandlePartMsg(UserID sender)
        {
            int offset = binaryReader.ReadInt32();
            int bytes = binaryReader.ReadInt32();
            int totalBytes = binaryReader.ReadInt32();

            // start of message = big buffer needs to be constructed
            if (offset == 0)
            {
                // not enough space in memory for the buffer create bigger buffer
                if (receivedLargeMsgBuffer == null || receivedLargeMsgBuffer.Length < totalBytes)
                    receivedLargeMsgBuffer = new byte[totalBytes];
            }

            // copy packet buffer to largeMsgBuffer
            binaryReader.Read(receivedLargeMsgBuffer, offset, bytes);

            // ok next!
            SendMessage(sender, NetworkGameHelper.MsgType.PartMessageReceived, "PART_RECEIVED");
        }


        static void SendNextLargeMsgPart()
        {
            int totalBytes = currentLargeMsg.Length;

            int bytesPerMsg = packetBuffer.Length / 2 - 1000; //ensure we have some empty space for header information in the packet
            int totalNumMessages = (totalBytes + (bytesPerMsg - 1)) / bytesPerMsg;

            // end of message
            if (nextLargeMsgPartToSend >= totalNumMessages)
            {
                currentLargeMsg = null; // clear the buffer since we could need a big chunk of mem

                if (largeMsgFinishedCallback != null)
                {
                    largeMsgFinishedCallback();
                }
                return;
            }

            // send the next offset
            int offset = nextLargeMsgPartToSend * bytesPerMsg;
            int bytesLeftToSend = totalBytes - offset;
            int bytesThisMessage = bytesLeftToSend < bytesPerMsg ? bytesLeftToSend : bytesPerMsg;

            SendPartMessageObject(largeMsgRecipient, offset, bytesThisMessage, totalBytes, currentLargeMsg);

            nextLargeMsgPartToSend++;
        }
        #endregion
    }
}
