using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebSocketsHost.Tests
{
    // The example host, started in-process on a free loopback port with its folders under a temp directory.
    public static class Host
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "WebSocketsHostTests-" + Guid.NewGuid().ToString("N"));
        public static readonly int Port;

        static Host()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Program.Configure(Root);
            _ = Program.Run(Port, CancellationToken.None);
        }
    }
}
