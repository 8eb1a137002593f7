using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Agent.Common.Models;
using Newtonsoft.Json;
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

    // A websocket client speaking the browser's JSON messages.
    public sealed class HostClient : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public HostClient(string path)
        {
            _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Host.Port}{path}"), CancellationToken.None).Wait(10000);
            Assert.Equal(WebSocketState.Open, _socket.State);
        }

        public void Send(string message, object data = null)
        {
            var json = JsonConvert.SerializeObject(new AgentMessage { Message = message, Data = data as string ?? (data == null ? null : JsonConvert.SerializeObject(data)) });
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public void Send(byte[] data)
        {
            _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
        }

        public byte[] ReceiveBinary()
        {
            var frame = Receive(out var type);
            Assert.True(type == WebSocketMessageType.Binary, "Expected binary, got " + Encoding.UTF8.GetString(frame));
            return frame;
        }

        public string ReceiveMessage(string expected)
        {
            var frame = Receive(out var type);
            Assert.Equal(WebSocketMessageType.Text, type);
            var message = JsonConvert.DeserializeObject<AgentMessage>(Encoding.UTF8.GetString(frame));
            Assert.Equal(expected, message.Message);
            return message.Data;
        }

        private byte[] Receive(out WebSocketMessageType type)
        {
            var buffer = new byte[1 << 16];
            using (var stream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    var task = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Assert.True(task.Wait(20000), "No frame received");
                    result = task.Result;
                    stream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                type = result.MessageType;
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(5000);
            _socket.Dispose();
        }
    }
}
