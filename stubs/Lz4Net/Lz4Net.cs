// Stand-in for the Lz4Net NuGet package, which no registry here serves: only the members that
// ZipTcpClientEx calls, handing the LZ4 frame work on to K4os.Compression.LZ4.Streams.
using System;
using System.IO;
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Streams;

namespace Lz4Net
{
    public enum Lz4Mode
    {
        Fast,
    }

    public class Lz4CompressionStream : IDisposable
    {
        private readonly Stream mStream;

        /// <summary>
        /// The mode argument is ignored and encoding always uses the fastest K4os level, while the
        /// library picks its level from the mode.
        /// </summary>
        public Lz4CompressionStream(Stream targetStream, Lz4Mode mode, bool leaveOpen)
        {
            mStream = LZ4Stream.Encode(targetStream, LZ4Level.L00_FAST, 0, leaveOpen);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            mStream.Write(buffer, offset, count);
        }

        public void Flush()
        {
            mStream.Flush();
        }

        public void Close()
        {
            mStream.Close();
        }

        public void Dispose()
        {
            mStream.Dispose();
        }
    }

    public class Lz4DecompressionStream : IDisposable
    {
        private readonly Stream mStream;

        public Lz4DecompressionStream(Stream sourceStream, bool leaveOpen)
        {
            mStream = LZ4Stream.Decode(sourceStream, 0, leaveOpen);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return mStream.Read(buffer, offset, count);
        }

        public void Dispose()
        {
            mStream.Dispose();
        }
    }
}
