using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using rail;

namespace Irrelevant.Assets.Scripts.BackendService
{
    /// <summary>
    /// Polls WeGame P2P data into a single caller-supplied buffer. Each packet is handed off before
    /// the next read overwrites the buffer.
    /// </summary>
    class WeGameP2PInterface : IP2PService
    {
        byte[] packetBuffer;

        /// <summary>
        /// Must be set before Update runs, because the packet reads use this buffer's length.
        /// </summary>
        public void SetBuffer(byte[] buffer)
        {
            packetBuffer = buffer;
        }

        public void Update()
        {
            IRailNetwork network = rail_api.RailFactory().RailNetworkHelper();
            uint size;
            while (network.IsDataReady(WeGameManager.PlayerID, out size))
            {
                RailID sender = new RailID();
                if (network.ReadData(WeGameManager.PlayerID, sender, packetBuffer, (uint)packetBuffer.Length) != RailResult.Success)
                {
                    MyDebug.Error("Rail", "Failed to read P2P message packet");
                    break;
                }

                // Packets too short to hold the header are dropped.
                if (size < P2PManager.MESSAGE_HEADER_SIZE)
                {
                    continue;
                }

                P2PManager.HandleRawMessage(new UserID(sender.id_), packetBuffer, size);
            }
        }

        public bool SendMessage(UserID receiver, byte[] msgBuffer, uint msgLength)
        {
            RailResult result = rail_api.RailFactory().RailNetworkHelper().SendReliableData(WeGameManager.PlayerID, new RailID(receiver.GenericId), msgBuffer, msgLength);
            if (result != RailResult.Success)
            {
                MyDebug.Error("Rail", "Failed to send message to " + receiver.GenericId + " " + result);
            }
            return result == RailResult.Success;
        }

        public int MaxMessageSize()
        {
            // A packet larger than the read buffer could not be read on the other side.
            return packetBuffer.Length;
        }
    }
}
