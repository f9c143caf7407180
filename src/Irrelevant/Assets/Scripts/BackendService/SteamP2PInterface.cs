/*
 * Implements IP2PService over Steamworks P2P networking on channel 0. Update drains every waiting
 * packet into the buffer given by SetBuffer. Packets from senders in P2PManager.ExpectedSenders
 * that are at least a message header long go to P2PManager.HandleRawMessage. Outgoing messages are
 * sent reliably on the same channel. Session requests are accepted only from expected senders or,
 * while in a lobby, from joined players, and connection failures are passed to NetworkGameHelper.
 */
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Steamworks;

namespace Irrelevant.Assets.Scripts.BackendService
{
    public class SteamP2PInterface : IP2PService
    {
        private static Callback<P2PSessionRequest_t> sessionRequestCallback;
        private static Callback<P2PSessionConnectFail_t> sendFailCallback;

        /// <summary>
        /// Must be supplied through SetBuffer before Update reads its Length. It is reused for
        /// every packet, so HandleRawMessage has to finish with the data before the next read
        /// overwrites it.
        /// </summary>
        byte[] packetBuffer;

        public SteamP2PInterface()
        {
            sessionRequestCallback = Callback<P2PSessionRequest_t>.Create(P2PSessionRequestHandler);
            sendFailCallback = Callback<P2PSessionConnectFail_t>.Create(SendFailedHandler);
        }

        public void SetBuffer(byte[] buffer)
        {
            packetBuffer = buffer;
        }

        public void Update()
        {
            uint length = 0;
            while (SteamNetworking.IsP2PPacketAvailable(out length, 0))
            {
                uint readSize = 0;
                CSteamID senderID;
                bool success = SteamNetworking.ReadP2PPacket(packetBuffer, (uint)packetBuffer.Length, out readSize, out senderID, 0);
                // A failed read ends this frame's loop; packets still queued are tried again on
                // the next Update.
                if (!success)
                {
                    MyDebug.Error("Steam", "Failed to read P2P message packet");
                    break;
                }

                // Packets from unknown senders, or shorter than the header, are still read and
                // then discarded, which removes them from the queue.
                bool recognized = P2PManager.ExpectedSenders.Exists(x => x.SteamIDIsValid && x.SteamID == senderID);
                if (!recognized)
                {
                    continue;
                }
                if (readSize < P2PManager.MESSAGE_HEADER_SIZE)
                {
                    continue;
                }

                P2PManager.HandleRawMessage(new UserID(senderID), packetBuffer, readSize);
            }
        }

        public int MaxMessageSize()
        {
            // Steam's limit for one reliable packet.
            return 1024 * 1024;
        }

        public bool SendMessage(UserID receiver, byte[] msgBuffer, uint msgLength)
        {
            // Channel 0 matches the channel Update reads from.
            bool success = SteamNetworking.SendP2PPacket(receiver.SteamID, msgBuffer, msgLength, EP2PSend.k_EP2PSendReliable, 0);
            if (!success)
            {
                MyDebug.Error("Steam", "Failed to send message to " + receiver.SteamID);
            }

            return success;
        }

        private static void P2PSessionRequestHandler(P2PSessionRequest_t req)
        {
            bool accept = P2PManager.ExpectedSenders.Exists(x => x.SteamIDIsValid && x.SteamID == req.m_steamIDRemote);
            // With no match in either list no call is made, so the session is not accepted.
            if (!accept && GameLobby.InLobby)
            {
                accept = GameLobby.JoinedPlayers.Exists(x => x.ID.SteamID == req.m_steamIDRemote);
            }

            if (accept)
            {
                SteamNetworking.AcceptP2PSessionWithUser(req.m_steamIDRemote);
            }
        }

        private static void SendFailedHandler(P2PSessionConnectFail_t data)
        {
            NetworkGameHelper.OnFailedToSendMessage(new UserID(data.m_steamIDRemote));
        }
    }
}
