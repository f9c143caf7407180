/*
 * Reads or writes deflate data over one wrapped stream, in the direction fixed at construction.
 * Each Write is cut into blocks that CopyEncoder encodes into the reused outBytes array through
 * OutputBuffer, and each block's bytes go straight to the wrapped stream. Each Read is forwarded
 * to an inner System.IO.Compression stream. Compressed output is only complete after Dispose,
 * which the finished flag lets act once.
 */
namespace Unity.IO.Compression
{
    using System;
    using System.IO;

    /// <summary>
    /// A deflate (RFC 1951) stream over another stream. Compressing writes stored blocks through
    /// CopyEncoder and ends the data with a final empty block when disposed; decompressing hands
    /// on to System.IO.Compression, which reads any deflate data. Disposing also closes the
    /// wrapped stream.
    /// </summary>
    public class DeflateStream : Stream
    {
        /// <summary>
        /// Length of outBytes, so it bounds how many bytes one WriteBlock call can pass to the
        /// wrapped stream.
        /// </summary>
        private const int BufferSize = 8192;

        private readonly Stream baseStream;
        private readonly CompressionMode mode;
        /// <summary>
        /// Set only in Decompress mode and null in Compress mode, which is what Read tests.
        /// </summary>
        private readonly Stream inflater;
        /// <summary>
        /// The encoder, its output view and the array behind it are shared by every block, so each
        /// block must be written out before the next one is encoded.
        /// </summary>
        private readonly CopyEncoder encoder = new CopyEncoder();
        private readonly OutputBuffer output = new OutputBuffer();
        private readonly byte[] outBytes = new byte[BufferSize];
        /// <summary>
        /// Set before the final block is written, so a second Dispose neither writes another final
        /// block nor disposes the wrapped stream again.
        /// </summary>
        private bool finished;

        public DeflateStream(Stream stream, CompressionMode mode)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            baseStream = stream;
            this.mode = mode;
            if (mode == CompressionMode.Decompress)
            {
                // leaveOpen is true, so disposing the inflater leaves the wrapped stream open and
                // Dispose closes it separately.
                inflater = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress, true);
            }
        }

        public override bool CanRead
        {
            get { return mode == CompressionMode.Decompress && baseStream.CanRead; }
        }

        public override bool CanWrite
        {
            get { return mode == CompressionMode.Compress && baseStream.CanWrite; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            baseStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (inflater == null)
            {
                throw new InvalidOperationException("Stream was opened for compression");
            }
            return inflater.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (mode != CompressionMode.Compress)
            {
                throw new InvalidOperationException("Stream was opened for decompression");
            }
            // The loop relies on each GetBlock call consuming input and lowering input.Count; a
            // count of 0 writes no block at all.
            DeflateInput input = new DeflateInput();
            input.Buffer = buffer;
            input.StartIndex = offset;
            input.Count = count;
            while (input.Count > 0)
            {
                WriteBlock(input, false);
            }
        }

        private void WriteBlock(DeflateInput input, bool isFinal)
        {
            // Rebinds output to outBytes before each block, and BytesWritten is then taken as that
            // block's length.
            output.UpdateBuffer(outBytes);
            encoder.GetBlock(input, output, isFinal);
            baseStream.Write(outBytes, 0, output.BytesWritten);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && !finished)
                {
                    finished = true;
                    if (mode == CompressionMode.Compress)
                    {
                        // Null input with isFinal true asks only for the closing block, and it is
                        // written even if Write was never called.
                        WriteBlock(null, true);
                        baseStream.Flush();
                    }
                    else
                    {
                        inflater.Dispose();
                    }
                    // Reached in both modes, after the inflater in Decompress mode.
                    baseStream.Dispose();
                }
            }
            finally
            {
                // Runs even when writing the final block throws, but finished is already true by
                // then, so a later Dispose will not retry the final block.
                base.Dispose(disposing);
            }
        }
    }
}
