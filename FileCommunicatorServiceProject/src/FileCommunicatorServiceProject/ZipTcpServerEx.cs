/*
 * Plugs LZ4 into the base TCP server by routing its compress and decompress hooks to the static
 * helpers in ZipTcpClientEx, so both ends share one format.
 */
using System;
using System.Net.Sockets;
using Valsanex.Tool.Net;
using Lz4Net;

namespace Valsanex.FileCommunicator
{
    public class ZipTcpServerEx : ZipTcpServer
    {
        public ZipTcpServerEx(int nPort, Func<byte[], byte[]> processRequest)
            : base(nPort, processRequest)
        {
        }

        protected override byte[] AddonCompress(byte[] responseBytes)
        {
            return ZipTcpClientEx.Lz4Compress(responseBytes);
        }

        protected override byte[] AddonDecompress(byte[] responseBytes)
        {
            return ZipTcpClientEx.Lz4Decompress(responseBytes);
        }
    }
}
