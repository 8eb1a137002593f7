/*
 * Serves files from a cache folder on request. The requested path is reduced to its file name and
 * looked up in CachePath; a match is sent in blocks followed by a thumbnail frame, and a miss is
 * answered with CachedImageUnavailable.
 */
using System.IO;
using System.Threading.Tasks;
using Agent.Common.Models;
using Serilog;

namespace Agent.Common.WebSockets
{
	/// <summary>
	/// The cache behavior for the Agent WebSocket.
	/// </summary>
	public class CacheBehavior : WebSocketBehavior
	{
		#region Public Static Properties

		public static string CachePath { get; set; }

		public static bool IsTemporaryCache { get; set; }

		#endregion
		#region Protected Methods

		protected override async Task OnMessage(AgentMessage agentMessage)
		{
			if (agentMessage.Message == "RequestCachedImage")
			{
				await RequestCachedImage(agentMessage.Data);
			}
			else
			{
				await base.OnMessage(agentMessage);
			}
		}

		#endregion
		#region Private Methods

		private async Task RequestCachedImage(string imagePath)
		{
			// Only the file name is kept, so a request for a/b/x.dcm reads CachePath/x.dcm.
			string cachePath = Path.Combine(CachePath, Path.GetFileName(imagePath));
			if (File.Exists(cachePath))
			{
				await SendFileInBlocks(cachePath, AcquisitionBehaviorBase.OversizeVolumeLimit);
				await SendEmptyThumbnail();

				Log.Information("Cached image sent: " + cachePath);

				// A temporary cache serves each file once, deleting it after sending.
				if (IsTemporaryCache)
				{
					File.Delete(cachePath);

					Log.Information("Temporarily cached image removed: " + cachePath);
				}
			}
			else
			{
				await SendAgentMessage("CachedImageUnavailable");

				Log.Information("Cached image not available: " + cachePath);
			}
		}

		private async Task SendEmptyThumbnail()
		{
			// Sent as the thumbnail frame that follows the file; its first three bytes are set and
			// the rest are zero.
			byte[] jfifHeader = new byte[132];
			jfifHeader[0] = 0xFF;
			jfifHeader[1] = 0xD8;
			jfifHeader[2] = 0xFF;

			await SendMessage(jfifHeader);
		}

		#endregion
	}
}
