/*
 * Writes one deflate stored block: a three-bit header, alignment to a byte boundary, the length
 * and its one's complement, then raw input bytes, which are consumed.
 */
namespace Unity.IO.Compression
{
    using System;

    internal class CopyEncoder
    {
        private const int PaddingSize = 5;
        private const int MaxUncompressedBlockSize = 0x10000;

        public void GetBlock(DeflateInput input, OutputBuffer output, bool isFinal)
        {
            int count = 0;
            if (input != null)
            {
                // Leaves five bytes of padding plus buffered bits free; with null input an empty
                // block is still written.
                count = Math.Min(input.Count, output.FreeBytes - 5 - output.BitsInBuffer);
                if (count > 0xfffb)
                {
                    count = 0xfffb;
                }
            }
            if (isFinal)
            {
                output.WriteBits(3, 1);
            }
            else
            {
                output.WriteBits(3, 0);
            }
            output.FlushBits();
            this.WriteLenNLen((ushort) count, output);
            if ((input != null) && (count > 0))
            {
                output.WriteBytes(input.Buffer, input.StartIndex, count);
                input.ConsumeBytes(count);
            }
        }

        private void WriteLenNLen(ushort len, OutputBuffer output)
        {
            output.WriteUInt16(len);
            // NLEN is the bitwise complement of LEN; 5 gives 0xFFFA.
            ushort num = (ushort) ~len;
            output.WriteUInt16(num);
        }
    }
}
