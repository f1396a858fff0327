/*
 * Client-side partner of the server. The base TCP client gets LZ4 for its compression hooks, and
 * the two static helpers do the actual conversion, which ZipTcpServerEx also uses.
 */
using System.Linq;
using System.IO;
using System.Net.Sockets;
using Valsanex.Tool.Net;
using Lz4Net;

namespace Valsanex.FileCommunicator
{
    public class ZipTcpClientEx : ZipTcpClient
    {
        public ZipTcpClientEx(string strHost, int nPort,
                            CompressionMethod compressionMethod)
            : base(strHost, nPort, compressionMethod)
        {
        }

        public ZipTcpClientEx(string strHost, int nPort,
                            CompressionMethod compressionMethod,
                            CompressionMethod uploadCompressionMethod)
            : base(strHost, nPort, compressionMethod, uploadCompressionMethod)
        {
        }

        /// <summary>
        /// Compresses a whole byte array with LZ4 in Fast mode and returns the compressed bytes.
        /// </summary>
        public static byte[] Lz4Compress(byte[] responseBytes)
        {
            using (MemoryStream compressMs = new MemoryStream())
            {
                using (Lz4CompressionStream compressorStream = new Lz4CompressionStream(compressMs, Lz4Mode.Fast, false))
                {
                    compressorStream.Write(responseBytes, 0, responseBytes.Length);
                    compressorStream.Flush();
                    // Closing the compressor writes its remaining data into compressMs before
                    // ToArray runs. ToArray still works on a MemoryStream after it is closed.
                    compressorStream.Close();
                    return compressMs.ToArray();
                }
            }
        }

        /// <summary>
        /// Reverses Lz4Compress by reading the whole compressed array into a new byte array.
        /// </summary>
        public static byte[] Lz4Decompress(byte[] responseBytes)
        {
            using (MemoryStream inputStream = new MemoryStream(responseBytes))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
                    using (Lz4DecompressionStream deCompressorStream = new Lz4DecompressionStream(inputStream, leaveOpen: false))
                    {
                        int nReadBytes = 0;
                        byte[] buffer = new byte[8192];
                        // Reads 8 KB chunks until Read returns 0, so output of any size is
                        // collected.
                        while ((nReadBytes = deCompressorStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outputStream.Write(buffer, 0, nReadBytes);
                        }
                    }
                    // Called after the decompressor is disposed. The result is the complete
                    // decompressed data.
                    return outputStream.ToArray();
                }
            }
        }

        protected override byte[] AddonCompress(byte[] responseBytes)
        {
            return Lz4Compress(responseBytes);
        }

        protected override byte[] AddonDecompress(byte[] responseBytes)
        {
            return Lz4Decompress(responseBytes);
        }
    }
}
