/*
 * Runs at most one acquisition at a time for a socket connection and sends its results to the
 * browser. SetParameters stores the parameters, and BeginAcquisition hands them to the subclass.
 * The subclass starts its device routine through RunAcquisitionTask on the thread pool, with a
 * token that CancelAcquisition or closing the socket cancels. The routine sends data through the
 * Send helpers, which apply the static size limits. When the routine ends, the parameters and
 * token are cleared, so each run needs a fresh SetParameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Agent.Common.Models;
using Agent.Common.Properties;
using FellowOakDicom;
using Serilog;
using IniParser.Model;
using System.Net.WebSockets;
using System.Threading.Tasks;
using GalneZo.Common;

namespace Agent.Common.WebSockets
{
	/// <summary>
	/// The base for acquisition behaviors.
	/// </summary>
	public abstract class AcquisitionBehaviorBase : WebSocketBehavior
	{
		#region Public Delegates

		/// <summary>
		/// The method to handle sanitizing an image before sending.
		/// </summary>
		/// <param name="image">The image to prepare.</param>
		/// <param name="category">The image category selected when acquiring.</param>
		/// <param name="deviceName">The device name selected when acquiring.</param>
		/// <returns>A byte array array.</returns>
		public delegate byte[][] SanitizeImageDelegate(byte[] image, string category, string deviceName);

		#endregion

		#region Protected Constants

		protected const int TimeoutWait = 15000;
		protected const int ProcessCloseWait = 5000;
		protected const int ExtraLongWait = 1000;
		protected const int LongWait = 250;
		protected const int MediumWait = 100;
		protected const int ShortWait = 25;

		#endregion

		#region Private Fields

		/// <summary>
		/// Set only by SetParameters and cleared in RunAcquisitionTask's finally block, so it holds
		/// a value only between a SetParameters message and the end of the next run.
		/// </summary>
		private AcquisitionParameters _parameters;

		/// <summary>
		/// Non-null while an acquisition task is running; RunAcquisitionTask uses it as the guard
		/// that refuses a second concurrent run.
		/// </summary>
		private CancellationTokenSource _acquisitionTaskCTS = null;

		#endregion

		#region Public Static Properties

		public static IniData IniData { get; set; }

		public static bool CompressVolumes { get; set; }

		public static bool RetainLastVolume { get; set; }

		/// <summary>
		/// Limits in megabytes: the Send helpers multiply by 1024 * 1024, so a limit of 10 rejects
		/// anything over 10,485,760 bytes.
		/// </summary>
		public static int OversizeImageLimit { get; set; }
		
		public static int OversizeModelLimit { get; set; }

		public static int OversizeVolumeLimit { get; set; }

		/// <summary>
		/// Called by subclasses with raw image bytes; element 0 of the result is sent as the image
		/// and element 1 as the thumbnail, so it must be set before any image acquisition.
		/// </summary>
		public static SanitizeImageDelegate SanitizeImageHandler { get; set; }

		#endregion

		#region Protected Methods

		protected override async Task OnMessage(AgentMessage agentMessage)
		{
			// Order matters: SetParameters must arrive before BeginAcquisition, which passes
			// whatever _parameters currently holds.
			switch (agentMessage.Message)
			{
				case "SetParameters":
					await SetParameters(MessageBroker.Deserialize<AcquisitionParameters>(agentMessage.Data));
					break;
				case "BeginAcquisition":
					await BeginAcquisition(_parameters);
					break;
				case "CancelAcquisition":
					CancelAcquisitionTask();
					break;
				default:
					await base.OnMessage(agentMessage);
					break;
			}
		}

		protected abstract Task BeginAcquisition(AcquisitionParameters parameters);

		protected override Task OnClose()
		{
			CancelAcquisitionTask();

			return base.OnClose();
		}

		protected async Task RunAcquisitionTask(Func<AcquisitionParameters, CancellationToken, Task> action)
		{
			if (_acquisitionTaskCTS != null)
			{
				await SendError("An existing acquisition task is already running!");

				return;
			}

			_acquisitionTaskCTS = new CancellationTokenSource();
			CancellationToken acquisitionTaskCT = _acquisitionTaskCTS.Token;
			// The lambda reads _parameters when it starts on the pool thread; passing the token to
			// Task.Run also marks the task cancelled if cancellation comes before it starts.
			Task acquisitionTask = Task.Run(() => action(_parameters, acquisitionTaskCT), acquisitionTaskCT);

			try
			{
				// Awaiting unwraps the task's exception, so a cancelled task surfaces as
				// OperationCanceledException, which TaskCanceledException derives from.
				await acquisitionTask;
			}
			catch (OperationCanceledException)
			{
				Log.Information("Acquisition task was cancelled.");
			}
			catch (AggregateException exception)
			{
				// Reached when the routine itself throws an AggregateException; any cancellation
				// among the inner exceptions counts as a cancel and suppresses all error reports.
				AggregateException flattenedException = exception.Flatten();
				bool containsCancellation = flattenedException.InnerExceptions.Any(e => e.GetType() == typeof(OperationCanceledException) || e.GetType() == typeof(TaskCanceledException));
				if (containsCancellation)
				{
					Log.Information("Acquisition task was cancelled.");
				}
				else
				{
					foreach (Exception innerException in flattenedException.InnerExceptions)
					{
						await SendError("Acquisition task errored.", innerException);
					}
				}
			}
			catch (Exception exception)
			{
				await SendError("Acquisition task errored.", exception);
			}
			finally
			{
				_parameters = null;
				_acquisitionTaskCTS?.Dispose();
				_acquisitionTaskCTS = null;
				acquisitionTask.Dispose();

				// A cancelled task sends AcquisitionCancelled and a successful one sends
				// AcquisitionComplete; a faulted task sends neither.
				if (acquisitionTask.IsCanceled)
				{
					await SendAgentMessage("AcquisitionCancelled");
				}
				else if (!acquisitionTask.IsFaulted)
				{
					await SendAgentMessage("AcquisitionComplete");
				}
			}
		}

		protected void CancelAcquisitionTask()
		{
			_acquisitionTaskCTS?.Cancel();
		}

		/// <summary>
		/// Oversize images produce an error and nothing is sent; otherwise the image frame and then
		/// the thumbnail frame are sent, but only while the socket is open.
		/// </summary>
		protected async Task SendImageAndThumbnail(byte[] image, byte[] thumbnail)
		{
			if (image.Length > OversizeImageLimit * 1024 * 1024)
			{
				await SendError("Retrieved image was too large.");

				return;
			}

			if (WebSocket.State == WebSocketState.Open)
			{
				await SendMessage(image);
				await SendMessage(thumbnail);
			}
			else
			{
				Log.Error("Image and thumbnail were not sent to browser because WebSocket was closed.");
			}
		}

		protected async Task SendModelAndThumbnail(byte[] model)
		{
			if (model.Length > OversizeModelLimit * 1024 * 1024)
			{
				await SendError("Retrieved image was too large.");

				return;
			}

			if (WebSocket.State == WebSocketState.Open)
			{
				await SendMessage(model);
				await SendMessage(Resources.CADCAM);
			}
			else
			{
				Log.Error("Model was not sent to browser because WebSocket was closed.");
			}
		}

		protected async Task SendVolumeAndThumbnail(string[] paths)
		{
			DicomAnonymizer anonymizer = new DicomAnonymizer();
			string[] outputPaths = new string[paths.Length];

			// Both temp paths are fixed, so each call first removes the previous volume and
			// retained copy, keeping only the latest. Deleting volumePath also lets the later
			// ZipFile.Open in Create mode and File.Move succeed, since both throw when the target
			// already exists.
			string volumePath = Path.Combine(Path.GetTempPath(), "LastAgentVolume.dat");
			string recoveryPath = Path.Combine(Path.GetTempPath(), "AgentRetainedVolume");

			if (File.Exists(volumePath))
			{
				File.Delete(volumePath);
			}

			if (Directory.Exists(recoveryPath))
			{
				Directory.Delete(recoveryPath, true);
			}

			// Copy raw volume to a directory, unanonymized, if retaining for later recovery manual anonymization.
			if (RetainLastVolume)
			{
				Directory.CreateDirectory(recoveryPath);

				foreach (string path in paths)
				{
					string filename = Path.GetFileName(path);
					File.Copy(path, Path.Combine(recoveryPath, filename));
				}
			}

			// Prepare the files for sending/zipping.
			for (int i = 0; i < paths.Length; i++)
			{
				await SendAgentMessage("Compressing", new Progress { Current = i + 1, Total = paths.Length });

				// outputPaths holds the caller's own paths, so the anonymization below saves over
				// the original files and the cleanup deletes them.
				outputPaths[i] = paths[i];
			}

			// Anonymize the dicom files. Prepare the volume for sending.
			for (int i = 0; i < paths.Length; i++)
			{
				await SendAgentMessage("Anonymizing", new Progress { Current = i + 1, Total = paths.Length });

				Exception exception = null;
				try
				{
					DicomFile dicomFile = await DicomFile.OpenAsync(outputPaths[i], FileReadOption.ReadAll);
					anonymizer.AnonymizeInPlace(dicomFile);
					RemoveEmptySubSequences(dicomFile,
						new DicomTag[]
						{
							DicomTag.SharedFunctionalGroupsSequence,
							DicomTag.PerFrameFunctionalGroupsSequence
						},
						new DicomTag[]
						{
							DicomTag.PlanePositionSequence,
							DicomTag.FrameContentSequence,
							DicomTag.PixelValueTransformationSequence
						}
					);

					await dicomFile.SaveAsync(outputPaths[i]);
				}
				catch (Exception ex)
				{
					exception = ex;
				}

				// Reason for exception outside of catch block is exceptions are not captured with a request message context.
				if (exception != null)
				{
					await SendError("Error anonymizing dicom volume!", exception);

					// On failure every file of the volume is deleted, including ones already
					// anonymized, and nothing is sent.
					foreach (string path in outputPaths)
					{
						File.Delete(path);
					}

					return;
				}
			}

			// Zip dicom files if more than one. Place the dcm file in volumePath.
			if (outputPaths.Length > 1)
			{
				// volumePath stays on disk after sending, so a later
				// ImageRecoveryBehavior.StoreImage can move it into the recovery folder.
				using (ZipArchive archive = ZipFile.Open(volumePath, ZipArchiveMode.Create))
				{
					// Create zip archive for dicom files in the output directory.
					for (int i = 0; i < paths.Length; i++)
					{
						await SendAgentMessage("Combining", new Progress { Current = i + 1, Total = paths.Length });

						// Each entry takes the file's name with a .dcm extension, so scan7.tmp
						// becomes scan7.dcm; a single-file volume is instead sent as a plain file
						// under the .dat path.
						archive.CreateEntryFromFile(outputPaths[i], Path.ChangeExtension(Path.GetFileName(outputPaths[i]), ".dcm"), CompressionLevel.Fastest);
					}
				}
			}
			// Move the last dcm file to volumePath.
			else
			{
				File.Move(outputPaths[0], volumePath);
			}

			// Delete the remaining files.
			foreach (string path in outputPaths)
			{
				File.Delete(path);
			}

			// Download prepared volume.
			await SendFileInBlocks(volumePath, OversizeVolumeLimit);

			// Send the temporary thumbnail for volumes.
			await SendMessage(Resources.VOLUME);
		}

		/// <summary>
		/// Recursively remove empty sub-sequences to prevent the DICOM serializer from failing.
		/// </summary>
		/// <param name="dicomFile">The DICOM file to remove empty <see cref="DicomSequence"/> objects from.</param>
		/// <param name="sequences">The tags of the sequences to search.</param>
		/// <param name="subSequences">The tags of the sub-sequences to remove when empty.</param>
		private void RemoveEmptySubSequences(DicomFile dicomFile, DicomTag[] sequences, DicomTag[] subSequences)
		{
			// Looks only at items directly inside each named sequence. Sequences that are absent
			// are skipped, and a sub-sequence is removed only when it has zero items.
			foreach (DicomTag sequenceTagName in sequences)
			{
				if (dicomFile.Dataset.TryGetSequence(sequenceTagName, out DicomSequence dicomSequence))
				{
					foreach (DicomDataset dicomDataset in dicomSequence.Items)
					{
						foreach (DicomTag subSequenceTagName in subSequences)
						{
							if (dicomDataset.TryGetSequence(subSequenceTagName, out DicomSequence subSequence))
							{
								if (subSequence.Items.Count == 0)
								{
									dicomDataset.Remove(new DicomTag[] { subSequenceTagName });
								}
							}
						}
					}
				}
			}
		}

		#endregion
		#region Private Methods

		/// <summary>
		/// A null payload sends an error and leaves any earlier parameters in place. A non-null one
		/// replaces them, with a warning if the previous set was never consumed by a run.
		/// </summary>
		private async Task SetParameters(AcquisitionParameters parameters)
		{
			if (_parameters != null)
			{
				Log.Warning("Acquisition parameters were set before existing parameters were cleared!");
			}

			if (parameters == null)
			{
				await SendError("SetParameters was sent without parameters data!");
			}
			else
			{
				_parameters = parameters;
			}
		}

		#endregion
	}
}
