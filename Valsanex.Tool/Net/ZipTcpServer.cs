/*
 * Listens on a port on all addresses and answers each connection with exactly one reply built by
 * the supplied callback. The constructor starts a background accept loop that hands each client to
 * Process on its own thread. Process reads the header, decodes the body, calls the callback and
 * writes back either the compressed result or an error code. Dispose stops the listener, which
 * ends the accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using static Valsanex.Tool.Net.ZipTcpClient;

namespace Valsanex.Tool.Net
{
    /// <summary>
    /// 圧縮付き TCP 要求/応答サーバ (接続ごとに別スレッドで処理する)
    /// </summary>
    /// <remarks>
    /// 通信形式 (1 接続で 1 往復、数値は int32 リトルエンディアン):
    ///   要求: [応答の圧縮方式 1byte][要求の圧縮方式 1byte][本体長][圧縮された要求]
    ///   応答: 正常時 [0][本体長][圧縮された応答]、エラー時 [1][エラーコード]
    ///   圧縮方式は ZipTcpClient.CompressionMethod の値 (NoZip = 0, Lz4 = 1, GZip = 2)。
    ///   エラーコードは ServerException のコード、それ以外の例外では ERROR_CODE。
    /// </remarks>
    public class ZipTcpServer : IDisposable
    {
        /// <summary>
        /// Sent as the error code when the failure is not a ServerException.
        /// </summary>
        public const int ERROR_CODE = -1;

        public class ServerException : Exception
        {
            public int Code { get; private set; }

            public ServerException(int code)
                : base("Server error (" + code + ")")
            {
                Code = code;
            }
        }

        private TcpListener mListener;
        private Func<byte[], byte[]> mProcessRequest;

        public ZipTcpServer(int nPort, Func<byte[], byte[]> processRequest)
        {
            mProcessRequest = processRequest;
            mListener = new TcpListener(IPAddress.Any, nPort);
            // Set before Start so the port can be bound again while earlier sockets on it are
            // still closing.
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();

            // The loop keeps its own reference, because Dispose nulls the field. Stopping the
            // listener makes the blocked accept throw, and the catch below ends the thread.
            var listener = mListener;
            StartThread(() =>
            {
                try
                {
                    for (;;)
                    {
                        var client = listener.AcceptTcpClient();
                        StartThread(() => Process(client));
                    }
                }
                catch (Exception)
                {
                    // Dispose で停止
                }
            });
        }

        private void Process(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    // If reading the header fails, the outer catch drops the connection without a
                    // reply, since no status can be sent.
                    var header = ReadBytes(stream, 6);
                    var responseMethod = (CompressionMethod)header[0];
                    byte[] sendBytes;
                    // Any failure while decoding, calling the callback or compressing is turned
                    // into an error reply instead of closing silently.
                    try
                    {
                        var request = Decompress(ReadBytes(stream, BitConverter.ToInt32(header, 2)), (CompressionMethod)header[1], AddonDecompress);
                        // A null result from the callback is sent as an empty body.
                        var response = Compress(mProcessRequest(request) ?? new byte[0], responseMethod, AddonCompress);
                        // Byte 0 stays 0 from array creation, marking success. For example, a
                        // 3-byte response gives 8 bytes: the 0 status, the length 3, then the
                        // body.
                        sendBytes = new byte[5 + response.Length];
                        Array.Copy(BitConverter.GetBytes(response.Length), 0, sendBytes, 1, 4);
                        Array.Copy(response, 0, sendBytes, 5, response.Length);
                    }
                    catch (Exception ex)
                    {
                        sendBytes = new byte[5];
                        sendBytes[0] = 1;
                        var serverException = ex as ServerException;
                        // A ServerException thrown by the callback passes its Code to the client,
                        // which rethrows it as ServerException with the same code.
                        Array.Copy(BitConverter.GetBytes(serverException != null ? serverException.Code : ERROR_CODE), 0, sendBytes, 1, 4);
                    }
                    stream.Write(sendBytes, 0, sendBytes.Length);
                }
            }
            catch (Exception)
            {
                // 切断されたクライアント
            }
        }

        protected virtual byte[] AddonCompress(byte[] bytes)
        {
            throw new NotSupportedException("LZ4 is not supported by ZipTcpServer.");
        }

        protected virtual byte[] AddonDecompress(byte[] bytes)
        {
            throw new NotSupportedException("LZ4 is not supported by ZipTcpServer.");
        }

        /// <summary>
        /// The null check makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (mListener != null)
            {
                mListener.Stop();
                mListener = null;
            }
        }
    }
}
