using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Agent.Common.Models;
using Newtonsoft.Json;
using Xunit;

namespace WebSocketsHost.Tests
{
    // A real websocket client (System.Net.WebSockets) speaking the browser's JSON messages.
    public sealed class AgentClient : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private const int Timeout = 20000;

        public AgentClient(string path)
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

        public T ReceiveMessage<T>(string expected)
        {
            var frame = Receive(out var type);
            Assert.Equal(WebSocketMessageType.Text, type);
            var json = Encoding.UTF8.GetString(frame);
            Assert.Equal(expected, JsonConvert.DeserializeObject<AgentErrorMessage>(json).Message);
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string ReceiveMessage(string expected) => ReceiveMessage<AgentMessage>(expected).Data;

        private byte[] Receive(out WebSocketMessageType type)
        {
            var buffer = new byte[1 << 20];
            using (var stream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    var task = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Assert.True(task.Wait(Timeout), "No frame received");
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
