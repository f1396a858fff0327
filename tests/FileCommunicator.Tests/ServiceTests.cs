/*
 * Starts the service class in-process through its non-public OnStart and OnStop methods. It
 * expects a folder named ServiceShare under the current directory to be served as share Main on
 * port 31321 with the usual users. It then checks that stopping closes the port.
 */
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using System.Linq;
using Valsanex.FileCommunicator;
using Xunit;

namespace FileCommunicator.Tests
{
    public class ServiceTests
    {
        static void Call(Service service, string method, params object[] args)
        {
            // Reflection is needed because these methods are not public; an exception inside them
            // arrives wrapped in TargetInvocationException.
            typeof(Service).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void OnStartServesTheConfiguredShareAndUsers()
        {
            var share = Path.GetFullPath("ServiceShare");
            Directory.CreateDirectory(share);
            File.WriteAllText(Path.Combine(share, "served.txt"), "x");
            var service = new Service();
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                var client = TestServer.AssertUsersLogIn(31321);
                Assert.Equal(new[] { "Main" }, client.GetShareNames());
                Assert.Equal(new[] { "served.txt" }, client.GetFileNames().Select(info => info.FileName));
            }
            finally
            {
                Call(service, "OnStop");
                Directory.Delete(share, true);
            }
            // After OnStop nothing listens on the port, so a connection attempt fails.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", 31321));
        }
    }
}
