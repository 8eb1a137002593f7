/*
 * Base class for WebSocket endpoints that logs lifecycle events and wraps each outbound message in
 * an AgentMessage envelope. Incoming text is deserialized into an AgentMessage, logged and handed
 * to the abstract OnMessage overload that subclasses implement. The outbound paths
 * (SendAgentMessage, Error and SendInBlocks) check ReadyState and then go through the private Send
 * overloads. Those overloads check the state again and log and swallow any send exception.
 * BehaviorName prefixes most log lines, so it should be set before the connection opens.
 */
using System;
using System.IO;
using GalneZo.Common;

using WebSocketSharp.Server;

using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    public abstract class LoggedBehavior : WebSocketBehavior
    {
        /// <summary>
        /// Size of each binary chunk sent by SendInBlocks: 50 MiB, that is 52,428,800 bytes.
        /// </summary>
        private const int TransferBlockSize = 1024 * 1024 * 50;

        public String BehaviorName { get; set; }

        /// <summary>
        /// Exposes the base State so that subclasses and the send helpers can check whether the
        /// connection is open before writing.
        /// </summary>
        protected WebSocketSharp.WebSocketState ReadyState => State;

        protected override void OnOpen()
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Opened.");
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Closed.");
        }

        /// <summary>
        /// A send interruption is only logged at info level, because routing it through Error would
        /// try to send an error message over the same interrupted connection.
        /// </summary>
        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            if (e.Message == "Sending the data has been interrupted.")
            {
                MessageBroker.Logger.LogInfo(BehaviorName + " Errored while sending an error. Message: " + e.Message);
            }
            else
            {
                Error(e.Message, e.Exception);
            }
        }

        protected void Error(String message)
        {
            Error(message, null);
        }

        protected void Warning(String message)
        {
            MessageBroker.Logger.LogWarning(BehaviorName + " Warning: " + message);
        }

        /// <summary>
        /// Logs the message, the exception and its inner exception, then tells the browser through
        /// an AgentErrorMessage if the socket is still open. ErrorDetail falls back to an empty
        /// string when no exception is given, so the field is always filled.
        /// </summary>
        protected void Error(String message, Exception exception)
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Errored. Message: " + message);

            if (exception != null)
            {
                MessageBroker.Logger.LogError($"Exception: {exception}");
            }

            if (exception?.InnerException != null)
            {
                MessageBroker.Logger.LogError($"Inner Exception: {exception.InnerException}");
            }

            if (ReadyState == WebSocketSharp.WebSocketState.Open)
            {
                var errorMessage = new AgentErrorMessage { Message = "Errored", ErrorMessage = message, ErrorDetail = exception?.Message ?? string.Empty };

                var agentMessage = MessageBroker.Serialize(errorMessage);
                
                Send(agentMessage);
            }
            else
            {
                MessageBroker.Logger.LogWarning("Error message was not sent to browser because WebSocket was closed.");
            }
        }

        /// <summary>
        /// When Deserialize returns null, the frame is dropped with no log entry and no reply;
        /// valid messages are logged with their raw text before dispatch.
        /// </summary>
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            var agentMessage = MessageBroker.Deserialize<AgentMessage>(e.Data);
            if (agentMessage == null)
            {
                return;
            }

            MessageBroker.LogMessage(BehaviorName, agentMessage, e.Data);
            
            OnMessage(agentMessage);
        }

        protected void SendAgentMessage(String message)
        {
            var agentMessage = MessageBroker.Serialize(new AgentMessage { Message = message });

            if (ReadyState == WebSocketSharp.WebSocketState.Open)
            {
                Send(agentMessage);
            }
            else
            {
                MessageBroker.Logger.LogWarning($"Agent message was not sent to browser because WebSocket was closed. Message: {agentMessage}");
            }
        }

        /// <summary>
        /// Double-encodes: data is serialized to JSON first and that text becomes the Data string
        /// inside the envelope, so the receiver must parse Data a second time. A plain string
        /// argument binds to the String overload below instead and is not re-encoded.
        /// </summary>
        protected void SendAgentMessage(String message, Object data)
        {
            var json = MessageBroker.Serialize(data);
            var agentMessage = MessageBroker.Serialize(new AgentMessage { Message = message, Data = json });

            if (ReadyState == WebSocketSharp.WebSocketState.Open)
            {
                Send(agentMessage);
            }
            else
            {
                MessageBroker.Logger.LogWarning($"Agent message was not sent to browser because WebSocket was closed. Message: {agentMessage}");
            }
        }

        /// <summary>
        /// Places data in the envelope as it is, so callers can pass JSON text they already hold
        /// without it being quoted again.
        /// </summary>
        protected void SendAgentMessage(String message, String data)
        {
            var agentMessage = MessageBroker.Serialize(new AgentMessage { Message = message, Data = data });

            if (ReadyState == WebSocketSharp.WebSocketState.Open)
            {
                Send(agentMessage);
            }
            else
            {
                MessageBroker.Logger.LogWarning($"Agent message was not sent to browser because WebSocket was closed. Message: {agentMessage}");
            }
        }

        /// <summary>
        /// Checks ReadyState again because the socket can close between a caller's check and this
        /// point. Any exception from the base send is logged and swallowed, so callers never learn
        /// that a send failed.
        /// </summary>
        private void Send(String data)
        {
            MessageBroker.Logger.LogInfo(BehaviorName + " Sending: " + data);

            if (ReadyState != WebSocketSharp.WebSocketState.Open)
            {
                MessageBroker.Logger.LogWarning("The message was not sent to the browser because the WebSocket is not in the open state.");
                
                return;
            }
            
            try
            {
                base.Send(data);
            }
            catch (Exception exception)
            {
                MessageBroker.Logger.LogError("Error sending in " + BehaviorName);
                MessageBroker.Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Binary counterpart used for file blocks; it logs only the byte count, not the payload.
        /// </summary>
        private void Send(Byte[] data)
        {
            MessageBroker.Logger.LogInfo($"{BehaviorName} Sending: {data.Length} bytes.");

            if (ReadyState != WebSocketSharp.WebSocketState.Open)
            {
                MessageBroker.Logger.LogWarning("The message was not sent to the browser because the WebSocket is not in the open state.");
                
                return;
            }
            
            try
            {
                base.Send(data);
            }
            catch (Exception exception)
            {
                MessageBroker.Logger.LogError("Error sending in " + BehaviorName);
                MessageBroker.Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Streams a file as one BlockTransfer message carrying the block count, followed by that
        /// many binary frames. oversizeLimit is in MiB; a larger file gets an error message and
        /// nothing else.
        /// </summary>
        protected void SendInBlocks(String file, Int32 oversizeLimit)
        {
            // The limit is widened to long before multiplying, so a limit such as 3000 MiB
            // (3,145,728,000 bytes) does not overflow Int32.
            using (Stream stream = File.OpenRead(file))
            {
                // Reject the file if the oversize limit has been reached
                if (stream.Length > (((long) oversizeLimit) * 1024 * 1024))
                {
                    Error("Retrieved image was too large.", null);
                    return;
                }

                // Round the number of blocks up by one
                var numberOfBlocks = (Int32) Math.Ceiling(stream.Length / (Double)TransferBlockSize);

                // Sent before any data so the client knows how many frames to expect. The Int32
                // goes through the Object overload, so Data holds its JSON text. Example: a 120
                // MiB file gives 2.4, rounded up to 3 blocks of 50, 50 and 20 MiB; an exact 100
                // MiB file gives 2.
                SendAgentMessage("BlockTransfer", numberOfBlocks);

                Int32 bytesRead;
                // One buffer is reused for every read, so it still holds bytes from the previous
                // block after a short read.
                var buffer = new Byte[TransferBlockSize];

                // Read each chunk in the file
                do
                {
                    // The loop continues only while a read fills the whole buffer. When the file
                    // size is an exact multiple of the block size, the last full block is followed
                    // by a read that returns 0 and sends nothing, which matches the announced
                    // count.
                    bytesRead = stream.Read(buffer, 0, buffer.Length);

                    // If this is not the last block
                    if (bytesRead == buffer.Length)
                    {
                        if (ReadyState == WebSocketSharp.WebSocketState.Open)
                        {
                            Send(buffer);
                        }
                        else
                        {
                            // Returning here stops the transfer midway, so the client has received
                            // fewer blocks than were announced.
                            MessageBroker.Logger.LogError($"Block transfer was interrupted because WebSocket was closed.");
                            return;
                        }
                    }
                    // So this last block (if not an exact multiple) was not the same size as the earlier blocks and another full block is not needed if it was an exact multiple
                    else if (bytesRead > 0)
                    {
                        // Copy the contents of the buffer to a smaller array (otherwise clients with no knowledge of the lack of local bounds checking will request nulls)
                        var compactedArray = new Byte[bytesRead];
                        // Copying only bytesRead bytes keeps leftover data from the previous block
                        // out of the final frame.
                        Array.Copy(buffer, compactedArray, compactedArray.Length);

                        if (ReadyState == WebSocketSharp.WebSocketState.Open)
                        {
                            Send(compactedArray);
                        }
                        else
                        {
                            MessageBroker.Logger.LogError($"Block transfer was interrupted because WebSocket was closed.");
                            return;
                        }
                    }
                }
                while (bytesRead == buffer.Length);
            }
        }

        /// <summary>
        /// Subclass hook that receives each successfully deserialized message.
        /// </summary>
        protected abstract void OnMessage(AgentMessage agentMessage);
    }
}
