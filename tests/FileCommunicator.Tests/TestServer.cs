using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Valsanex.FileCommunicator;
using Valsanex.Tool.Net;
using Xunit;

namespace FileCommunicator.Tests
{
    /// <summary>
    /// A FileServer on a free loopback port sharing real temporary folders.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public string Root { get; private set; }
        public int Port { get; private set; }
        public FileServer Server { get; private set; }

        /// <summary>
        /// Shares are named Share0 to Share(n-1) and live in Root/share0 onward. Root is removed on
        /// Dispose.
        /// </summary>
        public TestServer(Dictionary<string, FileServer.UserInfo> users = null, int shareCount = 1)
        {
            Root = NewTempDir();
            var names = new string[shareCount];
            var dirs = new string[shareCount];
            for (int i = 0; i < shareCount; i++)
            {
                names[i] = "Share" + i;
                dirs[i] = Directory.CreateDirectory(Path.Combine(Root, "share" + i)).FullName;
            }
            // Port 0 lets the system choose a free loopback port, which is released again before
            // FileServer binds it.
            Port = FreePort();
            Server = new FileServer(Port, names, dirs, users);
        }

        public string Share(int shareNo = 0)
        {
            return Path.Combine(Root, "share" + shareNo);
        }

        public FileClient Login(string user = null, string password = null, ZipTcpClient.CompressionMethod mode = ZipTcpClient.CompressionMethod.NoZip)
        {
            var client = new FileClient("localhost", Port, mode);
            bool isReadOnly;
            if (!client.StartSession(user, password, out isReadOnly))
                throw new InvalidOperationException("login refused");
            return client;
        }

        /// <summary>
        /// Checks the users "user/pass" and "ro:readonly/pw" of a server on the port.
        /// </summary>
        public static FileClient AssertUsersLogIn(int port)
        {
            var client = new FileClient("localhost", port, ZipTcpClient.CompressionMethod.NoZip);
            bool isReadOnly;
            // With users configured, missing or wrong credentials are refused, and the same client
            // may try StartSession again.
            Assert.False(client.StartSession(null, null, out isReadOnly));
            Assert.False(client.StartSession("user", "wrong", out isReadOnly));
            Assert.True(client.StartSession("ro", "pw", out isReadOnly));
            Assert.True(isReadOnly);
            // The writable login is done last, so the returned client can write.
            Assert.True(client.StartSession("user", "pass", out isReadOnly));
            Assert.False(isReadOnly);
            return client;
        }

        public static string NewTempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fc-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static byte[] WriteFile(string path, int size)
        {
            var bytes = new byte[size];
            // Seeding with the size makes the content repeatable: equal sizes give equal bytes,
            // and size 0 gives an empty file.
            new Random(size).NextBytes(bytes);
            // Creates parent folders such as "dir" or "data/sub" first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
