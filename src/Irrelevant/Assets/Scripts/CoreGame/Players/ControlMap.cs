using System;
using System.Collections.Generic;
using System.Collections;

using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// Per-hex control state in flat arrays indexed Y * width + X, sized when InitForNewGame runs;
    /// every other call needs that first.
    /// </summary>
    internal static class ControlMap
    {
        /// <summary>
        /// byte.MaxValue marks no owner, so at most 255 players can be stored.
        /// </summary>
        private static byte[] playerMap = null;
        /// <summary>
        /// -1 marks no settlement.
        /// </summary>
        private static int[] settlementMap = null;
        private static BitArray borderMap = null;

        private static int width;
        private static int height;

        // Sets NoControl everywhere
        public static void InitForNewGame()
        {
            width = SMap.Current.Width;
            height = SMap.Current.Height;

            playerMap = new byte[width * height];
            settlementMap = new int[width * height];
            borderMap = new BitArray(width * height);
            for (int i = 0; i < playerMap.Length; ++i)
            {
                playerMap[i] = byte.MaxValue;
                settlementMap[i] = -1;
            }
        }


        public static void SetControl(Settlement st, SPos pos)
        {
            int index = pos.Y * width + pos.X;
            // Owner index is cut to a byte; an index of 255 would read as unowned.
            byte owner = (byte)st.Owner.Index;
            playerMap[index] = owner;
            int id = st.UniqueID;
            settlementMap[index] = id;

            // A square is a border if any neighbour is unclaimed, owned by another player,
            // or belongs to a different settlement of the same player

            bool border=false;
            foreach (SPos n in pos.Neighbours(width, height))
            {
                int nindex = n.Y * width + n.X;
                byte downer = playerMap[nindex];

                // not owned OR owned by another player triggers a border
                if (downer == byte.MaxValue)
                {
                    border = true;
                }
                else if (downer == owner)
                {
                    // Both sides of a boundary between two settlements of the same player become
                    // borders.
                    if (settlementMap[nindex] != id)
                    {
                        borderMap[nindex] = true;
                        border = true; // Only a border if next to a DIFFERENT settlement
                    }
                    else
                    {
                        // Same settlement: the neighbour may no longer be a border
                        UpdateBorderStatus(n);
                    }
                }
                else
                {
                    // Marks the neighbour owned by the other player as a border too.
                    borderMap[nindex] = true;
                    border = true;
                }
            }

            // Now record if we are a border
            borderMap[index] = border;
        }

        /// <summary>
        /// All hexes are claimed before any borders are worked out, so hexes in the same batch see
        /// each other as the same settlement.
        /// </summary>
        public static void SetControl(Settlement st, System.Collections.Generic.IEnumerable<SPos> positions)
        {
            byte owner = (byte)st.Owner.Index;
            int id = st.UniqueID;

            foreach (SPos pos in positions)
            {
                int index = pos.Y * width + pos.X;
                playerMap[index] = owner;
                settlementMap[index] = id;
            }

            foreach (SPos pos in positions)
            {
                int index = pos.Y * width + pos.X;

                // A square is a border if any neighbour is unclaimed, owned by another player,
                // or belongs to a different settlement of the same player

                bool border = false;
                foreach (SPos n in pos.Neighbours(width, height))
                {
                    int nindex = n.Y * width + n.X;
                    byte downer = playerMap[nindex];

                    // not owned OR owned by another player triggers a border
                    if (downer == byte.MaxValue)
                    {
                        border = true;
                    }
                    else if (downer == owner)
                    {
                        if (settlementMap[nindex] != id)
                        {
                            borderMap[nindex] = true;
                            border = true; // Only a border if next to a DIFFERENT settlement
                        }
                        else
                        {
                            // Same settlement: the neighbour may no longer be a border
                            UpdateBorderStatus(n);
                        }
                    }
                    else
                    {
                        borderMap[nindex] = true;
                        border = true;
                    }
                }

                // Now record if we are a border
                borderMap[index] = border;
            }
        }

        public static void SetNoControl(SPos pos)
        {
            int index = pos.Y * width + pos.X;
            playerMap[index] = byte.MaxValue;
            settlementMap[index] = -1;

            // Having no control, we can't be a border
            borderMap[index] = false;

            // Border all neighbours, if they are not unclaimed.  They must border us.
            foreach (SPos n in pos.Neighbours(width, height))
            {
                int nindex = n.Y * width + n.X;
                // Any owned neighbour of an unclaimed hex is a border.
                if (playerMap[nindex] != byte.MaxValue) // It's a border if you both have territory.
                    borderMap[nindex] = true;
            }
        }

        public static void SetNoControl(System.Collections.Generic.IEnumerable<SPos> positions)
        {
            foreach (SPos pos in positions)
            {
                int index = pos.Y * width + pos.X;
                playerMap[index] = byte.MaxValue;
                settlementMap[index] = -1;

                // Having no control, we can't be a border
                borderMap[index] = false;
            }

            // Border all neighbours, if they are not unclaimed.  They must border us.
            foreach (SPos pos in positions)
            {
                foreach (SPos n in pos.Neighbours(width, height))
                {
                    int nindex = n.Y * width + n.X;
                    if (playerMap[nindex] != byte.MaxValue) // It's a border if you both have territory.
                        borderMap[nindex] = true;
                }
            }
        }

        /// <summary>
        /// Returns -1 for no owner, else the player index.
        /// </summary>
        public static int OwnerIndex(SPos pos)
        {
            byte b = playerMap[pos.Y * width + pos.X];
            if (b == byte.MaxValue) return -1;
            else return b;
        }
        public static int SettlementID(SPos pos)
        {
            int id = settlementMap[pos.Y * width + pos.X];
            if (id == -1) return -1;
			else return id;
        }
        /// <summary>
        /// Null when no settlement controls the hex.
        /// </summary>
        public static Settlement ControllingSettlement(SPos pos)
        {
            int id = settlementMap[pos.Y * width + pos.X];
            if (id == -1) return null;
            else return Settlement.FindFromID(id, false);
        }
        public static bool IsBorder(SPos pos)
        {
            return borderMap[pos.Y*width + pos.X];
        }

        /// <summary>
        /// A border hex counts as external when a neighbour on the map has a different player
        /// value, which includes unowned.
        /// </summary>
        public static bool HasExternalBorder(SPos pos)
        {
            if (!borderMap[pos.Y * width + pos.X]) return false;

            byte owner = playerMap[pos.Y * width + pos.X];
            SMap map = SMap.Current;

            // Offset rows: odd rows shift right, so the diagonal neighbours depend on row parity.
            bool oddRow = (pos.Y & 1) == 1;
            SPos n1 = oddRow ? new SPos(pos.X    , pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
            if (map.OnMap(n1) && playerMap[n1.Y * width + n1.X] != owner)
                return true;

            SPos n2 = oddRow ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X    , pos.Y + 1);
            if (map.OnMap(n2) && playerMap[n2.Y * width + n2.X] != owner)
                return true;

            SPos n3 = new SPos(pos.X + 1, pos.Y);
            if (map.OnMap(n3) && playerMap[n3.Y * width + n3.X] != owner)
                return true;

            SPos n4 = oddRow ? new SPos(pos.X + 1, pos.Y - 1) : new SPos(pos.X    , pos.Y - 1);
            if (map.OnMap(n4) && playerMap[n4.Y * width + n4.X] != owner)
                return true;

            SPos n5 = oddRow ? new SPos(pos.X    , pos.Y - 1) : new SPos(pos.X - 1, pos.Y - 1);
            if (map.OnMap(n5) && playerMap[n5.Y * width + n5.X] != owner)
                return true;

            SPos n6 = new SPos(pos.X - 1, pos.Y);
            if (map.OnMap(n6) && playerMap[n6.Y * width + n6.X] != owner)
                return true;

            return false;
        }

        /// <summary>
        /// Internal means next to a different settlement of the same player.
        /// </summary>
        public static bool HasInternalBorder(SPos pos)
        {
            if (!borderMap[pos.Y * width + pos.X]) return false;

            byte owner = playerMap[pos.Y * width + pos.X];
            int id = settlementMap[pos.Y * width + pos.X];
            SMap map = SMap.Current;

            bool oddRow = (pos.Y & 1) == 1;
            SPos n1 = oddRow ? new SPos(pos.X    , pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
            if (map.OnMap(n1) && settlementMap[n1.Y * width + n1.X] != id && playerMap[n1.Y * width + n1.X] == owner)
                return true;

            SPos n2 = oddRow ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X    , pos.Y + 1);
            if (map.OnMap(n2) && settlementMap[n2.Y * width + n2.X] != id && playerMap[n2.Y * width + n2.X] == owner)
                return true;

            SPos n3 = new SPos(pos.X + 1, pos.Y);
            if (map.OnMap(n3) && settlementMap[n3.Y * width + n3.X] != id && playerMap[n3.Y * width + n3.X] == owner)
                return true;

            SPos n4 = oddRow ? new SPos(pos.X + 1, pos.Y - 1) : new SPos(pos.X    , pos.Y - 1);
            if (map.OnMap(n4) && settlementMap[n4.Y * width + n4.X] != id && playerMap[n4.Y * width + n4.X] == owner)
                return true;

            SPos n5 = oddRow ? new SPos(pos.X    , pos.Y - 1) : new SPos(pos.X - 1, pos.Y - 1);
            if (map.OnMap(n5) && settlementMap[n5.Y * width + n5.X] != id && playerMap[n5.Y * width + n5.X] == owner)
                return true;

            SPos n6 = new SPos(pos.X - 1, pos.Y);
            if (map.OnMap(n6) && settlementMap[n6.Y * width + n6.X] != id && playerMap[n6.Y * width + n6.X] == owner)
                return true;

            return false;
        }

        public static bool HasInternalBorderToDraw(SPos pos)
        {
            // Like HasInternalBorder, but only looks at three of the six neighbours,
            // so an edge shared by two settlements is drawn from one side only
            if (!borderMap[pos.Y * width + pos.X]) return false;

            byte owner = playerMap[pos.Y * width + pos.X];
            int id = settlementMap[pos.Y * width + pos.X];
            SMap map = SMap.Current;

            bool oddRow = (pos.Y & 1) == 1;
            SPos n1 = oddRow ? new SPos(pos.X    , pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
            if (map.OnMap(n1) && settlementMap[n1.Y * width + n1.X] != id && playerMap[n1.Y * width + n1.X] == owner)
                return true;

            SPos n2 = oddRow ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X    , pos.Y + 1);
            if (map.OnMap(n2) && settlementMap[n2.Y * width + n2.X] != id && playerMap[n2.Y * width + n2.X] == owner)
                return true;

            SPos n3 = new SPos(pos.X + 1, pos.Y);
            if (map.OnMap(n3) && settlementMap[n3.Y * width + n3.X] != id && playerMap[n3.Y * width + n3.X] == owner)
                return true;

            return false;
        }

        /// <summary>
        /// Works the flag out again from all neighbours; stops at the first reason to be a border.
        /// </summary>
        private static void UpdateBorderStatus(SPos pos)
        {
            byte owner = playerMap[pos.Y * width + pos.X];
            int id = settlementMap[pos.Y * width + pos.X];

            bool b = false;
            foreach (SPos n in pos.Neighbours(width, height))
            {
                int nindex = n.Y * width + n.X;
                byte downer = playerMap[nindex];

                // not owned OR owned by another player triggers a border
                if (downer == byte.MaxValue || downer != owner)
                {
                    b = true; 
                    break;
                }
                else
                {
                    if (settlementMap[nindex] != id)
                    {
                        b = true; 
                        break;
                    }
                }
            }

            // Now record if we are a border
            borderMap[pos.Y * width + pos.X] = b;
        }
    }
}
