using System;
using System.Collections;
using System.Collections.Generic;
using Cydato;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// One flag per hex of a map, such as the hexes a player has explored. Saved games hold it as
    /// bytes: the width and height as two little-endian 16 bit numbers, then the flags row by row.
    /// </summary>
    public class MapMask
    {
        private readonly int width;
        private readonly int height;
        private readonly BitArray bits;

        public MapMask(SMap map)
        {
            width = map.Width;
            height = map.Height;
            bits = new BitArray(width * height);
        }

        public MapMask(byte[] data)
        {
            width = data[0] | (data[1] << 8);
            height = data[2] | (data[3] << 8);
            byte[] flags = new byte[data.Length - 4];
            Array.Copy(data, 4, flags, 0, flags.Length);
            bits = new BitArray(flags);
            bits.Length = width * height;
        }

        public byte[] ConvertToBytes()
        {
            byte[] data = new byte[4 + (bits.Length + 7) / 8];
            data[0] = (byte)(width & 0xff);
            data[1] = (byte)(width >> 8);
            data[2] = (byte)(height & 0xff);
            data[3] = (byte)(height >> 8);
            bits.CopyTo(data, 4);
            return data;
        }

        private bool OnMap(int x, int y)
        {
            return x >= 0 && y >= 0 && x < width && y < height;
        }

        /// <summary>
        /// Whether the hex is set; false off the map.
        /// </summary>
        public bool Set(int x, int y)
        {
            return OnMap(x, y) && bits[y * width + x];
        }

        public bool Set(SPos pos)
        {
            return Set(pos.X, pos.Y);
        }

        /// <summary>
        /// Sets every hex within radius of center.
        /// </summary>
        public void Update(SPos center, int radius)
        {
            foreach (SPos p in center.GetHexesWithin(radius, width, height))
                bits[p.Y * width + p.X] = true;
        }

        public void SetAllSquares()
        {
            bits.SetAll(true);
        }

        public void CopyFrom(MapMask other)
        {
            for (int i = 0; i < bits.Length && i < other.bits.Length; ++i)
                bits[i] = other.bits[i];
        }

        /// <summary>
        /// The smallest rectangle holding every set hex; empty (0 wide) when none is set.
        /// </summary>
        public Rectangle GetLimits()
        {
            int minX = width, minY = height, maxX = -1, maxY = -1;
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    if (!bits[y * width + x])
                        continue;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
            if (maxX == -1)
                return new Rectangle(0, 0, 0, 0);
            return new Rectangle(minX, minY, maxX + 1 - minX, maxY + 1 - minY);
        }

        /// <summary>
        /// The set hexes joined to start through set hexes that touch a hex which is not set:
        /// the inside edge of the region around start. Empty when start is not set.
        /// </summary>
        public List<SPos> GetInnerBorderOfRegion(SPos start)
        {
            List<SPos> border = new List<SPos>();
            if (!Set(start))
                return border;
            HashSet<SPos> seen = new HashSet<SPos> { start };
            Queue<SPos> open = new Queue<SPos>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                SPos p = open.Dequeue();
                bool edge = false;
                foreach (SPos n in p.Neighbours(width, height))
                {
                    if (!Set(n))
                        edge = true;
                    else if (seen.Add(n))
                        open.Enqueue(n);
                }
                if (edge)
                    border.Add(p);
            }
            return border;
        }
    }
}
