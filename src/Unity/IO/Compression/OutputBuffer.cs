namespace Unity.IO.Compression
{
    /// <summary>
    /// Writes bits and bytes into a byte array, least significant bit first as deflate needs.
    /// Bits wait in a small buffer until a whole byte is ready.
    /// </summary>
    internal class OutputBuffer
    {
        private byte[] byteBuffer;
        private int pos;
        private uint bitBuf;
        private int bitCount;

        public void UpdateBuffer(byte[] output)
        {
            byteBuffer = output;
            pos = 0;
        }

        public int BytesWritten
        {
            get { return pos; }
        }

        public int FreeBytes
        {
            get { return byteBuffer.Length - pos; }
        }

        /// <summary>
        /// The bytes that the waiting bits take once flushed, counted high.
        /// </summary>
        public int BitsInBuffer
        {
            get { return (bitCount / 8) + 1; }
        }

        public void WriteBits(int n, uint bits)
        {
            bitBuf |= bits << bitCount;
            bitCount += n;
            while (bitCount >= 8)
            {
                byteBuffer[pos++] = (byte)bitBuf;
                bitBuf >>= 8;
                bitCount -= 8;
            }
        }

        /// <summary>
        /// Pads the waiting bits with zeros out to a byte boundary.
        /// </summary>
        public void FlushBits()
        {
            if (bitCount > 0)
            {
                byteBuffer[pos++] = (byte)bitBuf;
            }
            bitBuf = 0;
            bitCount = 0;
        }

        public void WriteUInt16(ushort value)
        {
            byteBuffer[pos++] = (byte)value;
            byteBuffer[pos++] = (byte)(value >> 8);
        }

        public void WriteBytes(byte[] bytes, int offset, int count)
        {
            if (bitCount == 0)
            {
                System.Array.Copy(bytes, offset, byteBuffer, pos, count);
                pos += count;
                return;
            }
            for (int i = 0; i < count; i++)
            {
                WriteBits(8, bytes[offset + i]);
            }
        }
    }
}
