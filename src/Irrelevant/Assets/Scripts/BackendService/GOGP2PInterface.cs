/*
 * Moves peer-to-peer packets between Galaxy networking and P2PManager. Update drains every waiting
 * packet into one caller-supplied buffer and passes each to P2PManager.HandleRawMessage, and
 * SendMessage sends reliably. SetBuffer must run before Update, because reads go into that buffer
 * and use its length as the limit.
 */
using UnityEngine;
using Galaxy.Api;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.BackendService
{
    class GOGP2PInterface : IP2PService
    {
        byte[] packetBuffer;
        /// <summary>
        /// Reused for every read: Galaxy writes the sender here, and a new UserID wraps it for each
        /// packet.
        /// </summary>
        GalaxyID packetSenderID = new GalaxyID();

        public GOGP2PInterface()
        {
        }
        public void SetBuffer(byte[] buffer)
        {
            packetBuffer = buffer;
        }
        public void Update()
        {
            for (;;)
            {
                uint rcvPacketSize = 0;
                if (!GalaxyInstance.Networking().IsP2PPacketAvailable(ref rcvPacketSize))
                {
                    // No more packets waiting.
                    break;
                }



                uint packetsize = 0;
                bool success = GalaxyInstance.Networking().ReadP2PPacket(packetBuffer, (uint)packetBuffer.Length, ref packetsize, ref packetSenderID);
                // A failed read is logged and ends this Update call. Any remaining packets wait
                // for the next call.
                if (!success)
                {
                    MyDebug.Error("GOG", "Failed to read P2P message packet");
                    break;
                }

                // Packets under 8 bytes are skipped and never reach P2PManager.
                if (packetsize < 8)
                {
                    continue;
                }

                P2PManager.HandleRawMessage(new UserID(packetSenderID), packetBuffer, packetsize);
            }
        }
        public bool SendMessage(UserID receiver, byte[] msgBuffer, uint msgLength)
        {
            bool success = GalaxyInstance.Networking().SendP2PPacket(receiver.GalaxyID, msgBuffer, msgLength, P2PSendType.P2P_SEND_RELIABLE);
            if (!success)
            {
                MyDebug.Error("GOG", "Failed to send message to " + receiver.GalaxyID);
            }
            return success;
        }

        public int MaxMessageSize()
        {
            return 1200;
        }
    }
}
