/*
 * Runs one WebSocket connection for a behavior subclass. BeginReceiving queues OnOpen, reads whole
 * messages while the socket stays Open, and queues OnClose in a finally block. Each complete
 * message is wrapped in a WebSocketMessage and queued on _sendScheduler to the private
 * OnMessage(object). That method routes binary data to OnMessage(byte[]), text that deserializes
 * to an AgentMessage to OnMessage(AgentMessage), and any other text to OnMessage(string);
 * subclasses override these. On the way out, SendAgentMessage and SendError write JSON text frames
 * and SendFileInBlocks streams binary blocks, and every send checks the socket state first.
 * WebSocket and RequestAborted must be set before BeginReceiving is called.
 */
namespace Agent.Common.WebSockets
{
    using Agent.Common.Models;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Serilog;
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Web Socket Behavior
    /// </summary>
    public abstract class WebSocketBehavior : IDisposable
    {
        /// <summary>
        /// OnOpen, every message handler and OnClose are all queued through this scheduler. Its
        /// CancellationToken is passed to every SendAsync, so cancelling it in Dispose also signals
        /// sends that are still in progress.
        /// </summary>
        private readonly SingleThreadTaskScheduler _sendScheduler = new SingleThreadTaskScheduler();

        // 50MB transfers
        private const int TransferBlockSize = 50 * 1024 * 1024;

        #region Properties
        /// <summary>
        /// Gets or sets the end point.
        /// </summary>
        /// <value>
        /// The end point.
        /// </value>
        public string EndPoint { get; set; }

        /// <summary>
        /// Gets or sets the name of the behavior.
        /// </summary>
        /// <value>
        /// The name of the behavior.
        /// </value>
        public string BehaviorName { get; set; }

        /// <summary>
        /// Gets or sets the request aborted.
        /// </summary>
        /// <value>
        /// The request aborted.
        /// </value>
        public CancellationToken RequestAborted { get; set; }

        /// <summary>
        /// Gets or sets the web socket.
        /// </summary>
        /// <value>
        /// The web socket.
        /// </value>
        public WebSocket WebSocket { get; set; }
        #endregion
        #region Receive
        /// <summary>
        /// Begins the receiving.
        /// </summary>
        /// <returns>Task</returns>
        public async Task BeginReceiving()
        {
            // OnOpen is awaited before the first receive, so open handling finishes before any
            // message handler is queued.
            await Schedule(OnOpen);
            try
            {
                // The state is checked once per whole message. A Close frame makes ReceiveMessage
                // call CloseAsync, which moves the socket out of Open and ends this loop.
                while (WebSocket.State == WebSocketState.Open)
                {
                    await ReceiveMessage();
                }
            }
            finally
            {
                // Because this sits in finally, OnClose also runs when ReceiveAsync throws, for
                // example on RequestAborted cancellation. The exception still propagates
                // afterwards.
                await Schedule(OnClose);
            }
        }

        /// <summary>
        /// Release all resource used by the object.
        /// </summary>
        public void Dispose()
        {
            // The token is cancelled first so that anything using it is signalled, and only then
            // is the scheduler released.
            _sendScheduler.Cancel();
            _sendScheduler.Dispose();
        }
        #endregion
        #region Rcv Message
        /// <summary>
        /// Gathers the frames of one message into memoryStream until EndOfMessage is set. Each read
        /// returns at most 16384 bytes, so a 40,000-byte message needs at least three reads, for
        /// example 16384 + 16384 + 7232.
        /// </summary>
        private async Task ReceiveMessage()
        {
            using (var memoryStream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    var buffer = new ArraySegment<byte>(new byte[16384]);
                    result = await WebSocket.ReceiveAsync(buffer, RequestAborted);

                    if (buffer.Array != null)
                    {
                        // Only result.Count bytes are written, because a read can fill just part
                        // of the 16 KB buffer.
                        memoryStream.Write(buffer.Array, buffer.Offset, result.Count);
                    }

                    if (result.EndOfMessage)
                    {
                        break;
                    }

                    // Cancellation stops the gathering even when the message is incomplete.
                    if (RequestAborted.IsCancellationRequested)
                    {
                        break;
                    }

                } while (!RequestAborted.IsCancellationRequested);

                // After cancellation the partial message is dropped and not dispatched.
                if (RequestAborted.IsCancellationRequested)
                {
                    return;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Echoes the peer's close status (Empty if it sent none) to finish the close
                    // handshake. CancellationToken.None keeps this call from being cancelled
                    // together with RequestAborted.
                    await WebSocket.CloseAsync(
                        result.CloseStatus ?? WebSocketCloseStatus.Empty,
                        result.CloseStatusDescription,
                        CancellationToken.None);
                    return;
                }

                // The frame type decides binary versus text. For text, the WebSocketMessage
                // constructor decodes the bytes as UTF-8.
                var websocketMessage = new WebSocketMessage(
                    memoryStream.ToArray(), result.MessageType == WebSocketMessageType.Binary);

                // The loop awaits the task returned by Schedule, so the next message is read only
                // after that task completes. The method group binds to OnMessage(object), the only
                // overload that fits Func<object, Task>.
                await Schedule(OnMessage, websocketMessage);
            }
        }
        #endregion
        #region Scheduler
        private Task Schedule(Func<Task> function)
        {
            return _sendScheduler.Schedule(function);
        }

        private Task Schedule(Func<object, Task> function, object state)
        {
            return _sendScheduler.Schedule(function, state);
        }
        #endregion
        #region On Connection
        /// <summary>
        /// Handle Before Open
        /// </summary>
        /// <returns>Task</returns>
        protected virtual Task OnOpen()
        {
            Log.Information(EndPoint + ":" + BehaviorName + " Opened.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handle Before Close
        /// </summary>
        /// <returns>Task</returns>
        protected virtual Task OnClose()
        {
            Log.Information(EndPoint + ":" + BehaviorName + " Closed.");
            return Task.CompletedTask;
        }
        #endregion
        #region On Message
        /// <summary>
        /// On Message Agent
        /// </summary>
        /// <param name="agentMessage">Agent Message</param>
        /// <returns>Task</returns>
        protected virtual Task OnMessage(AgentMessage agentMessage)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// On Message Binary
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>Task</returns>
        protected virtual Task OnMessage(byte[] data)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// On Message Text
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>Task</returns>
        protected virtual Task OnMessage(string text)
        {
            return Task.CompletedTask;
        }

        private async Task OnMessage(object obj)
        {
            // The cast relies on Schedule always being given a WebSocketMessage as state.
            var webSocketMessage = (WebSocketMessage)obj;
            if (webSocketMessage.IsBinary)
            {
                Log.Information($"{EndPoint}:{BehaviorName} Message received. Data length: {webSocketMessage.Data.Length}");
                await OnMessage(webSocketMessage.Data);
            }
            else
            {
                // If MessageBroker returns null, the text is passed on raw to OnMessage(string)
                // instead of being treated as an agent message.
                var agentMessage = MessageBroker.Deserialize<AgentMessage>(webSocketMessage.Text);
                if (agentMessage == null)
                {
                    Log.Information(EndPoint + ":" + BehaviorName + " Message received. Text: " + webSocketMessage.Text);
                    await OnMessage(webSocketMessage.Text);
                }
                else
                {
                    // Messages that carry patient details are logged in their redacted form. Every
                    // other message, and any whose Data does not deserialize, is logged as the
                    // original text.
                    Log.Information(EndPoint + ":" + BehaviorName + " Message received. Text: " + (GetRedactedText(agentMessage) ?? webSocketMessage.Text));
                    await OnMessage(agentMessage);
                }
            }
        }
        #endregion
        #region Send Message
        /// <summary>
        /// Send a message to the browser without any secondary message data.
        /// </summary>
        /// <param name="message">Message</param>
        /// <returns>Task</returns>
        protected async Task SendAgentMessage(string message)
        {
            // Data stays null, so the browser receives only the message name.
            string jsonMessage = MessageBroker.Serialize(new AgentMessage { Message = message });
            await SendMessage(jsonMessage);
        }

        /// <summary>
        /// Sends a message to the browser with secondary message data.
        /// </summary>
        /// <param name="message">Message name</param>
        /// <param name="data">Message JSON data</param>
        /// <returns>Task</returns>
        protected async Task SendAgentMessage(string message, object data)
        {
            // data is serialized to a JSON string and then embedded as a string value in the outer
            // JSON. For example, a block count of 3 becomes Data "3".
            string jsonMessage = MessageBroker.Serialize(new AgentMessage { Message = message, Data = MessageBroker.Serialize(data) });
            await SendMessage(jsonMessage);
        }

        /// <summary>
        /// Sends a message to the browser with secondary message data.
        /// </summary>
        /// <param name="message">Message name</param>
        /// <param name="data">Message JSON serialized data</param>
        /// <returns>Task</returns>
        protected async Task SendAgentMessage(string message, string data)
        {
            // data must already be JSON. Because a string argument selects this overload over the
            // object one, a plain string is not quoted again.
            string jsonMessage = MessageBroker.Serialize(new AgentMessage { Message = message, Data = data });
            await SendMessage(jsonMessage);
        }

        protected async Task SendError(string message)
        {
            await SendError(message, null);
        }

        protected async Task SendError(Exception ex)
        {
            await SendError(null, ex);
        }

        protected async Task SendError(string message, Exception ex)
        {
            Log.Error(ex, EndPoint + ":" + BehaviorName + " Error occurred. Message: " + message);
            // The error is serialized on its own rather than wrapped in an AgentMessage, with
            // Message set to Errored. A null message or exception becomes an empty string.
            var agentError = new AgentErrorMessage { Message = AgentMessage.Errored, ErrorMessage = message ?? string.Empty, ErrorDetail = ex?.Message ?? string.Empty };
            var agentErrorText = MessageBroker.Serialize(agentError);
            await SendMessage(agentErrorText);
        }

        /// <summary>
        /// oversizeLimit is in megabytes. The file is first checked against that limit and the
        /// block count announced, then the file is sent as binary frames of TransferBlockSize each,
        /// with the last one shorter.
        /// </summary>
        protected async Task SendFileInBlocks(string file, int oversizeLimit)
        {
            using (var imageFile = File.OpenRead(file))
            {
                // send error when the file exceeds the limit (in megabytes)
                if (imageFile.Length > (long)oversizeLimit * 1024 * 1024)
                {
                    // For example, an oversizeLimit of 100 allows up to 104,857,600 bytes. The
                    // long cast keeps the multiplication from overflowing int for limits of 2048
                    // MB or more.
                    await SendError(AgentErrorMessage.OversizeImageError);
                    return;
                }

                // inform browser the number of blocks
                int transferBlocks = (int)Math.Ceiling((double)imageFile.Length / TransferBlockSize);
                // A 120 MB file (125,829,120 bytes) gives ceil(2.4) = 3, sent as 50, 50 and 20 MB.
                // An exactly 100 MB file gives 2: the third read returns 0 and sends nothing. An
                // empty file announces 0 blocks.
                await SendAgentMessage(AgentMessage.BlockTransfer, transferBlocks);
                
                // send the block data
                int bytesRead;
                // A single 50 MB buffer is reused for every block.
                var buffer = new byte[TransferBlockSize];
                do
                {
                    // read data and write only the number of bytes that were read (it could be less)
                    bytesRead = await imageFile.ReadAsync(buffer, 0, buffer.Length, RequestAborted);
                    if (bytesRead == buffer.Length)
                    {
                        if (WebSocket.State == WebSocketState.Open)
                        {
                            // The next read overwrites the buffer, so this send has to complete
                            // before the loop continues.
                            await SendMessage(buffer);
                        }
                        else
                        {
                            Log.Error(EndPoint + ":" + BehaviorName + " Block transfer was interrupted because WebSocket was closed.");
                            // Returning here leaves the browser with fewer blocks than the count
                            // it was told to expect.
                            return;
                        }
                    }
                    else if (bytesRead > 0)
                    {
                        // The final partial block is copied into an array of exact size, because
                        // SendMessage sends the whole array.
                        var smallBuffer = new byte[bytesRead];
                        Array.Copy(buffer, smallBuffer, smallBuffer.Length);
                        if (WebSocket.State == WebSocketState.Open)
                        {
                            await SendMessage(smallBuffer);
                        }
                        else
                        {
                            Log.Error(EndPoint + ":" + BehaviorName + " Block transfer was interrupted because WebSocket was closed.");
                            return;
                        }
                    }
                } while (bytesRead == buffer.Length);
            }
        }

        protected async Task SendMessage(byte[] data)
        {
            Log.Information($"{EndPoint}:{BehaviorName} Sending: {data.Length} bytes.");
            // In any other state the data is dropped with only a warning, and the caller is not
            // told.
            if (WebSocket.State == WebSocketState.Open)
            {
                var segment = new ArraySegment<byte>(data);
                // The whole array goes out as a single binary message, with endOfMessage set to
                // true.
                await WebSocket.SendAsync(segment, WebSocketMessageType.Binary, true, _sendScheduler.CancellationToken);
            }
            else
            {
                Log.Warning(EndPoint + ":" + BehaviorName + " The message was not sent to the browser because the WebSocket is not in the open state.");
            }
        }

        private async Task SendMessage(string data)
        {
            // The complete outgoing JSON is logged before the send.
            Log.Information(EndPoint + ":" + BehaviorName + " Sending: " + data);
            if (WebSocket.State == WebSocketState.Open)
            {
                var segment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(data));
                await WebSocket.SendAsync(segment, WebSocketMessageType.Text, true, _sendScheduler.CancellationToken);
            }
            else
            {
                Log.Warning(EndPoint + ":" + BehaviorName + " The message was not sent to the browser because the WebSocket is not in the open state.");
            }
        }
        #endregion
        /// <summary>
        /// Returns a log-safe copy of SetParameters, OpenImage and ShareImage messages. It returns
        /// null for any other message, or when Data deserializes to null, and the caller then logs
        /// the raw text.
        /// </summary>
        private static string GetRedactedText(AgentMessage agentMessage)
        {
            string redactedText = null;
            switch (agentMessage.Message)
            {
                case AgentMessage.SetParameters:
                    AcquisitionParameters parameters = MessageBroker.Deserialize<AcquisitionParameters>(agentMessage.Data);
                    // Without data there is nothing to redact; the handler answers the message.
                    if (parameters == null)
                    {
                        break;
                    }

                    // First and last name, birth date and gender are overwritten. Every other
                    // field keeps its received value in the logged copy.
                    parameters.FirstName = "REDACTED";
                    parameters.LastName = "REDACTED";
                    parameters.DateOfBirth = 0;
                    parameters.Gender = "REDACTED";
                    
                    // The copy is rebuilt with the same nested-JSON shape as the incoming message.
                    redactedText = MessageBroker.Serialize(new AgentMessage() { Message = agentMessage.Message, Data = MessageBroker.Serialize(parameters) });
                    break;
                // OpenImage follows the same redaction as SetParameters.
                case AgentMessage.OpenImage:
                    OpenImage openImage = MessageBroker.Deserialize<OpenImage>(agentMessage.Data);
                    if (openImage == null)
                    {
                        break;
                    }

                    openImage.FirstName = "REDACTED";
                    openImage.LastName = "REDACTED";
                    openImage.DateOfBirth = 0;
                    openImage.Gender = "REDACTED";

                    redactedText = MessageBroker.Serialize(new AgentMessage() { Message = agentMessage.Message, Data = MessageBroker.Serialize(openImage) });
                    break;
                // ShareImage follows the same redaction as SetParameters.
                case AgentMessage.ShareImage:
                    ShareImage shareImage = MessageBroker.Deserialize<ShareImage>(agentMessage.Data);
                    if (shareImage == null)
                    {
                        break;
                    }

                    shareImage.FirstName = "REDACTED";
                    shareImage.LastName = "REDACTED";
                    shareImage.DateOfBirth = 0;
                    shareImage.Gender = "REDACTED";

                    redactedText = MessageBroker.Serialize(new AgentMessage() { Message = agentMessage.Message, Data = MessageBroker.Serialize(shareImage) });
                    break;
            }
            // Stays null for any message name not listed above.
            return redactedText;
        }
    }
}
