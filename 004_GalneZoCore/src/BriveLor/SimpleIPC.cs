using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace BriveLor
{
	/// <summary>
	/// Class containing all methods used for IPC (<b>I</b>nter-<b>P</b>rocess <b>C</b>ommunication) Pipe Messaging.
	/// </summary>
	/// <remarks>
	///	Uses NamedPipeServerStream()/NamedPipeClientStream interfaces since we are using .Net core
	///
	///	Inter-process communication between processes complicated given .NET managed code, 
	///	and reflects the basic nature of asynchronous communication with processes 
	///	which may or may not be .NET managed (or even a process which is running on a different machine).
	/// </remarks>
	public static class SimpleIPC
	{
		//a reasonable wait timeout to wait for messages with.
		private const int PipeConnectWait = 500;

		/// <summary>
		/// Client Pipe "endpoint name". Do not use this endpoint for other apps.
		/// </summary>
		public const string ClientPipeName = "TALBETRO Client Pipe";

		/// <summary>
		/// Config Pipe "endpoint name". Do not use this endpoint for other apps.
		/// </summary>
		public const string ConfigPipeName = "TALBETRO Config Pipe";

		/// <summary>
		/// Server Pipe "endpoint name". Do not use this endpoint for other apps.
		/// </summary>
		public const string ServerPipeName = "TALBETRO Server Pipe";

		/// <summary>
		/// Started "message" used to tell the pipe a new instance of this app has started.
		/// </summary>
		public const string StartedMessage = "TALBETRO_Started";

		/// <summary>
		/// Shutdown "message" used to tell the pipe that this app or process is shutting down.
		/// </summary>
		public const string ShutdownMessage = "TALBETRO_Shutdown";

		/// <summary>
		/// Starts a named pipe server for communicating within the same process.  
		/// NOTE: The <see cref="Task.Run(Action, CancellationToken)"/> and threads below are NOT deprecated 
		/// - they are for "asynchronous" I/O, not for parallelism.
		/// </summary>
		/// <param name="pipeName">The name of the pipe to run - this will be prepended with "PIPE\".</param>
		/// <param name="pipeCts">The <see cref="CancellationTokenSource"/> used to stop the pipe while running.</param>
		/// <param name="pipeProgress">The <see cref="Progress{string}"/> meant to provide callback messages received on the pipe.</param>
		public static void StartPipeServer(string pipeName, CancellationTokenSource pipeCts, IProgress<string> pipeProgress)
		{
			// detach and run as a task
			_ = Task.Run(async () =>
			{
				// Each pass creates a fresh single-instance, inbound-only server, takes one
				// connection and one message, then disposes it; the loop rebuilds the server until
				// cancellation is requested.
				do
				{
					//open the pipe
					NamedPipeServerStream pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
					try
					{
						//spin waiting for a connection.
						await pipeServer.WaitForConnectionAsync(pipeCts.Token);
						if (pipeServer.IsConnected)
						{
							using (StreamReader sr = new StreamReader(pipeServer))
							{
								// ReadToEndAsync completes only when the client closes its end, so
								// one connection carries exactly one message. A client that closes
								// without writing is reported as an empty string.
								string message = await sr.ReadToEndAsync();
								pipeServer.Disconnect();
								// The message is reported after the client is disconnected, so the
								// pipe is released before the callback runs.
								pipeProgress.Report(message);
							}
						}
					}
					finally
					{
						await pipeServer.DisposeAsync();
					}
				}
				while (!pipeCts.IsCancellationRequested);
				// Reached only when the loop ends on cancellation; throwing here marks the task as
				// cancelled. The continuation then disposes pipeCts, so callers must not use it
				// after the server stops.
				pipeCts.Token.ThrowIfCancellationRequested();
			}, pipeCts.Token).ContinueWith((Task t) =>
			{
				//cleanup the pipeCts when finished in case the task didn't know to
				pipeCts.Dispose();
			});
		}

		/// <summary>
		/// Sends a pipe message via the specified pipe.
		/// </summary>
		/// <param name="pipeName">The name of the pipe to send messages to - this should match an actual NamedPipeServerStream name.</param>
		/// <param name="message">The string message to send.</param>
		public static void SendPipeMessage(string pipeName, string message)
		{
			// "." targets the local machine. CurrentUserOnly must match the server's option, so
			// only a server running as the same user accepts the connection.
			using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly))
			{
				// Throws TimeoutException if no server is listening within 500 ms; nothing is sent
				// in that case.
				pipeClient.Connect(PipeConnectWait);

				using (StreamWriter sw = new StreamWriter(pipeClient))
				{
					// Disposing the writer and client closes the pipe, and that ends the server's
					// ReadToEndAsync for this message.
					sw.Write(message);
					sw.Flush();
				}
			}
		}
	}
}
