// Test helper: starts SQL Server's stand-in (stubs/SqlServerStub) in-process, once for all tests,
// on a free port of 127.0.0.1 with a temporary data folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SqlServerStub;

namespace AlraVo.Tests
{
    internal static class Stub
    {
        private static readonly TdsServer server = Start(0);

        /// <summary>
        /// The running stub's address, as "127.0.0.1,port"
        /// </summary>
        public static string Address { get { return String.Format("127.0.0.1,{0}", server.Port); } }

        /// <summary>
        /// Starts a stub on the given port (0 = any free port) over a new temporary data folder
        /// </summary>
        public static TdsServer Start(int port)
        {
            TdsServer stub = new TdsServer(port, Path.Combine(Path.GetTempPath(), "alravo-tests-" + Guid.NewGuid().ToString("N")));
            stub.Start();
            return stub;
        }

        /// <summary>
        /// A loopback port that nothing listens on
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
