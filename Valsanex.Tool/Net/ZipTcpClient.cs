/*
 * Sends one request per TCP connection and returns the reply. The request is compressed with one
 * method, and the server is asked to compress the reply with another. Send frames the request,
 * Connect opens the socket with retries, ReadBytes reads the reply header and body, and Decompress
 * restores the body. GZip is built in, while Lz4 goes through virtual hooks. The static helpers
 * are shared with ZipTcpServer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;

namespace Valsanex.Tool.Net
{
    /// <summary>
    /// 圧縮付き TCP 要求/応答クライアント (通信形式は ZipTcpServer を参照)
    /// </summary>
    public class ZipTcpClient
    {
        /// <summary>
        /// Each value is cast to one header byte, so the declared order fixes the wire codes;
        /// reordering or inserting members changes what the server reads.
        /// </summary>
        public enum CompressionMethod
        {
            NoZip,
            Lz4,
            GZip,
        }

        private string mHost;
        private int mPort;
        private CompressionMethod mCompressionMethod;
        private CompressionMethod mUploadCompressionMethod;

        public ZipTcpClient(string strHost, int nPort, CompressionMethod compressionMethod)
            : this(strHost, nPort, compressionMethod, CompressionMethod.NoZip)
        {
        }

        /// <param name="compressionMethod">応答の圧縮方式</param>
        /// <param name="uploadCompressionMethod">要求の圧縮方式</param>
        public ZipTcpClient(string strHost, int nPort, CompressionMethod compressionMethod, CompressionMethod uploadCompressionMethod)
        {
            mHost = strHost;
            mPort = nPort;
            mCompressionMethod = compressionMethod;
            mUploadCompressionMethod = uploadCompressionMethod;
        }

        public byte[] Send(byte[] request, int nRetryCnt)
        {
            return Send(request, nRetryCnt, mCompressionMethod, mUploadCompressionMethod);
        }

        /// <summary>
        /// 別スレッドで送信し、応答を callback、例外を onException に渡す
        /// </summary>
        public void SendAsync(byte[] request, object asyncState, Action<object, byte[]> callback, Action<object, Exception> onException, int nRetryCnt, bool noZip = false)
        {
            // The callback is inside the try, so an exception thrown by the callback itself also
            // reaches onException. Both run on the background thread, and noZip forces NoZip in
            // both directions.
            StartThread(() =>
            {
                try
                {
                    var response = noZip ? Send(request, nRetryCnt, CompressionMethod.NoZip, CompressionMethod.NoZip)
                                         : Send(request, nRetryCnt);
                    callback(asyncState, response);
                }
                catch (Exception ex)
                {
                    onException(asyncState, ex);
                }
            });
        }

        /// <summary>
        /// Example: a 10-byte NoZip request becomes 16 bytes: the response method byte, the request
        /// method byte, the length 10 written with BitConverter, then the body. Compression happens
        /// before connecting, so a compression failure opens no socket.
        /// </summary>
        private byte[] Send(byte[] request, int nRetryCnt, CompressionMethod responseMethod, CompressionMethod requestMethod)
        {
            var body = Compress(request, requestMethod, AddonCompress);
            var sendBytes = new byte[6 + body.Length];
            sendBytes[0] = (byte)responseMethod;
            sendBytes[1] = (byte)requestMethod;
            Array.Copy(BitConverter.GetBytes(body.Length), 0, sendBytes, 2, 4);
            Array.Copy(body, 0, sendBytes, 6, body.Length);

            using (var client = Connect(nRetryCnt))
            using (var stream = client.GetStream())
            {
                stream.Write(sendBytes, 0, sendBytes.Length);

                // The status byte is followed by an int. On status 0 the int is the body length;
                // otherwise it is the server's error code, which is rethrown as ServerException.
                var result = ReadBytes(stream, 5);
                int nValue = BitConverter.ToInt32(result, 1);
                if (result[0] != 0)
                    throw new ZipTcpServer.ServerException(nValue);

                return Decompress(ReadBytes(stream, nValue), responseMethod, AddonDecompress);
            }
        }

        private TcpClient Connect(int nRetryCnt)
        {
            // nRetryCnt counts extra attempts. With 2, up to three connects are tried with 100 ms
            // pauses, and the third SocketException propagates; other exceptions are not retried.
            for (int nTry = 0; ; nTry++)
            {
                try
                {
                    return new TcpClient(mHost, mPort);
                }
                catch (SocketException)
                {
                    if (nTry >= nRetryCnt)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Lz4 is delegated to these hooks. Without an override, choosing Lz4 in either direction
        /// throws NotSupportedException.
        /// </summary>
        protected virtual byte[] AddonCompress(byte[] bytes)
        {
            throw new NotSupportedException("LZ4 is not supported by ZipTcpClient.");
        }

        protected virtual byte[] AddonDecompress(byte[] bytes)
        {
            throw new NotSupportedException("LZ4 is not supported by ZipTcpClient.");
        }

        internal static byte[] Compress(byte[] bytes, CompressionMethod method, Func<byte[], byte[]> addonCompress)
        {
            if (method == CompressionMethod.Lz4)
                return addonCompress(bytes);
            if (method != CompressionMethod.GZip)
                return bytes;

            using (var outputStream = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray, so that its final block and
                // footer reach the MemoryStream.
                using (var gzipStream = new GZipStream(outputStream, CompressionMode.Compress))
                {
                    gzipStream.Write(bytes, 0, bytes.Length);
                }
                return outputStream.ToArray();
            }
        }

        internal static byte[] Decompress(byte[] bytes, CompressionMethod method, Func<byte[], byte[]> addonDecompress)
        {
            if (method == CompressionMethod.Lz4)
                return addonDecompress(bytes);
            if (method != CompressionMethod.GZip)
                return bytes;

            using (var gzipStream = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var outputStream = new MemoryStream())
            {
                gzipStream.CopyTo(outputStream);
                return outputStream.ToArray();
            }
        }

        internal static void StartThread(ThreadStart start)
        {
            var thread = new Thread(start);
            // Background threads do not keep the process alive once the foreground threads end.
            thread.IsBackground = true;
            thread.Start();
        }

        internal static byte[] ReadBytes(Stream stream, int nLength)
        {
            var buffer = new byte[nLength];
            int nPos = 0;
            // Read may return fewer bytes than requested, so the loop repeats until nLength bytes
            // arrive. A zero return means the peer closed the connection.
            while (nPos < nLength)
            {
                int nReadBytes = stream.Read(buffer, nPos, nLength - nPos);
                if (nReadBytes <= 0)
                    throw new IOException("Connection closed.");
                nPos += nReadBytes;
            }
            return buffer;
        }
    }
}
