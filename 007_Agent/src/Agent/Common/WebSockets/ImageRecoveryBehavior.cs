/*
 * Keeps acquired images on disk so they can be sent again later. StoreImage writes the last binary
 * frame, or for volumes moves the temp volume file left by SendVolumeAndThumbnail. The file is
 * named from the acquired time and content type, with an INI .dat side file holding the category
 * and patient IDs. A BeginAcquisition named Recovery lists the stored files of the requested kind
 * and resends each one with its attributes. RemoveImage deletes a stored file and its .dat, first
 * moving volumes into the cache folder so CacheBehavior can still serve them.
 */
using Agent.Common.Models;
using Agent.Common.Properties;
using IniParser;
using IniParser.Model;
using GalneZo.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Common.WebSockets
{
	/// <summary>
	/// The behavior for storing and recovering acquired images.
	/// </summary>
	public class ImageRecoveryBehavior : AcquisitionBehaviorBase
	{
		#region Public Static Properties

		public static string RecoveryPath { get; set; }
		
		#endregion

		/// <summary>
		/// Holds the latest binary frame until StoreImage consumes it, so the client must send the
		/// bytes before the StoreImage message; a newer frame replaces one that was not consumed.
		/// </summary>
		private byte[] _rawData;

		#region Protected Methods

		protected override Task OnMessage(byte[] data)
		{
			if (_rawData != null)
			{
				Log.Warning("Recovery raw data was set before existing raw data was cleared!");
			}
	
			_rawData = data;

			return Task.CompletedTask;
		}
		
		protected override async Task OnMessage(AgentMessage agentMessage)
		{
			switch (agentMessage.Message)
			{
				case "StoreImage":
					StoreImage(MessageBroker.Deserialize<ImageRecoveryDeviceAttributes>(agentMessage.Data));
					break;
				case "RemoveImage":
					RemoveImage(MessageBroker.Deserialize<ImageRecoveryDeviceAttributes>(agentMessage.Data));
					break;
				default:
					await base.OnMessage(agentMessage);
					break;
			}
		}

		protected override async Task BeginAcquisition(AcquisitionParameters parameters)
		{
			// Runs through RunAcquisitionTask, so recovery is serialized and cancellable like
			// other acquisitions.
			if (parameters.Name == "Recovery")
			{
				await RunAcquisitionTask(AcquireImageRecovery);
			}
			else
			{
				await SendError("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.");
			}
		}

		#endregion
		#region Private Methods

		private async Task AcquireImageRecovery(AcquisitionParameters parameters, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			List<string> filePaths = new List<string>();
			// A missing folder ends the run normally, so the client still receives
			// AcquisitionComplete.
			if (!Directory.Exists(RecoveryPath))
			{
				Log.Warning("Image recovery path does not exist! No images to recover.");

				return;
			}
			
			// Load model files
			if (parameters.Category == "ThreeDeeModel" && !parameters.IsImageAcquisition)
			{
				// Models and volumes are listed only for their category when this is not an image
				// acquisition; every other combination falls through to images.
				filePaths.AddRange(Directory.GetFiles(RecoveryPath, "*.ply", SearchOption.TopDirectoryOnly));
				filePaths.AddRange(Directory.GetFiles(RecoveryPath, "*.stl", SearchOption.TopDirectoryOnly));
			}
			// Load volume files
			else if (parameters.Category == "ThreeDeeVolume" && !parameters.IsImageAcquisition)
			{
				filePaths.AddRange(Directory.GetFiles(RecoveryPath, "*.dcm", SearchOption.TopDirectoryOnly));
				filePaths.AddRange(Directory.GetFiles(RecoveryPath, "*.zip", SearchOption.TopDirectoryOnly));
			}
			// Load image files
			else
			{
				filePaths.AddRange(Directory.GetFiles(RecoveryPath, "*.png", SearchOption.TopDirectoryOnly));
				filePaths.AddRange(Directory.GetFiles(RecoveryPath, "*.jpg", SearchOption.TopDirectoryOnly));
			}

			// Files are named by acquired time, so sorting the paths within the one folder orders
			// them by that name.
			filePaths.Sort();
			Log.Information($"Sending recovery information for {filePaths.Count} images.");

			foreach (string filePath in filePaths)
			{
				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					// Get the image's attributes.
					string contentType = GalneZo.Common.Extensions.FromExtensionToContentType(Path.GetExtension(filePath));
					// AcquiredTime is the file name without extension, the same value StoreImage
					// used to name the file.
					ImageRecoveryDeviceAttributes imageAttributes = new ImageRecoveryDeviceAttributes
					{
						AcquiredTime = Path.GetFileNameWithoutExtension(filePath),
						ContentType = contentType,
						IsRecovery  = true
					};

					ApplyDatFileAttributes(filePath, imageAttributes);

					// Abort sending this image if recovery is set for this patient only, and the image does not match the requested patient.
					if (parameters.RecoverThisPatientOnly && imageAttributes.ExternalPatientId != parameters.ExternalPatientId)
					{
						continue;
					}

					// Send the image or model.
					if (contentType == "application/ply" || contentType == "application/sla")
					{
						byte[] model = File.ReadAllBytes(filePath);

						await SendAgentMessage("ImageReady", imageAttributes);
						await SendModelAndThumbnail(model);
					}
					else if (contentType == "application/dicom" || contentType == "application/zip")
					{
						// Volumes are streamed from disk under the volume size limit and get the
						// VOLUME resource as their thumbnail.
						await SendAgentMessage("ImageReady", imageAttributes);
						await SendFileInBlocks(filePath, OversizeVolumeLimit);
						await SendMessage(Resources.VOLUME);
					}
					else
					{
						byte[] image = File.ReadAllBytes(filePath);
						// The sanitize handler receives the requested category and device name;
						// result[0] is sent as the image and result[1] as the thumbnail.
						byte[][] result = SanitizeImageHandler(image, parameters.Category, parameters.Name);

						await SendAgentMessage("ImageReady", imageAttributes);
						await SendImageAndThumbnail(result[0], result[1]);
					}
				}
				// Throw the exception with the image file path for context.
				catch (Exception exception)
				{
					// The wrapped exception ends the whole run, so later files are not sent and
					// RunAcquisitionTask reports the error.
					throw new Exception("An error occurred loading recovery image: " + filePath, exception);
				}
			}
		}

		private static void ApplyDatFileAttributes(string imagePath, ImageRecoveryDeviceAttributes deviceAttributes)
		{
			// The side file shares the image path with a .dat extension, so recovery/img1.png
			// pairs with recovery/img1.dat.
			string datFilePath = Path.ChangeExtension(imagePath, "dat");
			if (!File.Exists(datFilePath))
			{
				return;
			}

			// If an exception occurs, the attributes are not critical. Log and ignore.
			try
			{
				FileIniDataParser parser = new FileIniDataParser();
				IniData iniData = parser.ReadFile(datFilePath);

				string category = iniData["Info"]["Category"];
				string externalPatientId = iniData["Info"]["ExternalPatientId"];
				// All three values are read before any is assigned, so a bad PatientId leaves the
				// attributes untouched rather than half filled.
				long patientId = long.Parse(iniData["Info"]["PatientId"]);

				deviceAttributes.Category = category;
				deviceAttributes.ExternalPatientId = externalPatientId;
				deviceAttributes.PatientId = patientId;
			}
			catch (Exception exception)
			{
				Log.Warning(exception, "An error occurred reading recovery dat file, ignoring: " + datFilePath);
			}
		}

		private void StoreImage(ImageRecoveryDeviceAttributes imageAttributes)
		{
			if (!Directory.Exists(RecoveryPath))
			{
				Log.Warning("Image recovery path does not exist! Attempting to create.");

				Directory.CreateDirectory(RecoveryPath);
			}

			// GetFileName keeps only the last segment of AcquiredTime as the base name.
			string fileName = Path.GetFileName(imageAttributes.AcquiredTime);
			string fileExtension = GalneZo.Common.Extensions.FromContentTypeToExtension(imageAttributes.ContentType);

			string filePath = Path.Combine(RecoveryPath, fileName);
			// The .dat path is derived before the extension is swapped, so both files share one
			// base name, which is the same derivation that RemoveImage and ApplyDatFileAttributes
			// rely on.
			string datFilePath = Path.ChangeExtension(filePath, "dat");
			filePath = Path.ChangeExtension(filePath, fileExtension);

			// Write the image.
			if (imageAttributes.ContentType == "application/dicom" || imageAttributes.ContentType == "application/zip")
			{
				// Takes the volume file that SendVolumeAndThumbnail left in the temp folder;
				// File.Move throws if that file is absent or if filePath already exists.
				File.Move(Path.Combine(Path.GetTempPath(), "LastAgentVolume.dat"), filePath);
			}
			else
			{
				if (_rawData == null)
				{
					throw new Exception("Image data not available for storage!");
				}

				File.WriteAllBytes(filePath, _rawData);

				// Cleared after writing, so the next StoreImage needs a new binary frame.
				_rawData = null;
			}

		 	// Write the dat file if category is available. It may not be available in certain cases like recovering images from cache.
			if (!string.IsNullOrEmpty(imageAttributes.Category))
			{
				IniData iniData = new IniData();

				iniData["Info"]["Category"] = imageAttributes.Category;
				iniData["Info"]["ExternalPatientId"] = imageAttributes.ExternalPatientId;
				// Invariant culture writes plain digits, such as 42, for the value
				// ApplyDatFileAttributes parses back.
				iniData["Info"]["PatientId"] = imageAttributes.PatientId.ToString(CultureInfo.InvariantCulture);

				FileIniDataParser parser = new FileIniDataParser();
				parser.WriteFile(datFilePath, iniData);
			}

			Log.Information("Recovery image stored: " + filePath);
		}

		private void RemoveImage(ImageRecoveryDeviceAttributes imageAttributes)
		{
			string fileName = Path.GetFileName(imageAttributes.AcquiredTime);
			string fileExtension = GalneZo.Common.Extensions.FromContentTypeToExtension(imageAttributes.ContentType);

			// The paths are rebuilt exactly as StoreImage built them, so the same attributes
			// locate the same file and .dat.
			string filePath = Path.Combine(RecoveryPath, fileName);
			string datFilePath = Path.ChangeExtension(filePath, "dat");
			filePath = Path.ChangeExtension(filePath, fileExtension);

			if (!File.Exists(filePath))
			{
				Log.Warning("Recovery image does not exist: " + filePath);
				
				return;
			}

			try
			{
				// Move volume images to cache so they do not need to be redownloaded and thus disappear from image browser.
				if (imageAttributes.ContentType == "application/dicom" || imageAttributes.ContentType == "application/zip")
				{
					string cachePath = CacheBehavior.CachePath;
					if (!Directory.Exists(cachePath))
					{
						if (CacheBehavior.IsTemporaryCache)
						{
							Log.Warning("Temporary cache path does not exist! Attempting to create.");

							try
							{
								Directory.CreateDirectory(cachePath);
							}
							catch (Exception exception)
							{
								Log.Warning(exception, "Temporary cache path could not be created! " + cachePath);

								Log.Information("Recovery image removed: " + filePath);

								// The early returns still run the finally block, so the recovery
								// file and its .dat are deleted even though the volume was not
								// cached.
								return;
							}
						}
						else
						{
							Log.Warning("Cache path could not be accessed! " + cachePath);

							Log.Information("Recovery image removed: " + filePath);

							return;
						}
					}

					// Move recovery image to cache. Retain the original file extension. Cache does not know what galnezo file type is.
					string cacheFilePath = Path.Combine(cachePath, Path.GetFileName(imageAttributes.GUID));
					// The cache name is the GUID's file name with the stored extension: GUID abc
					// and recovery file t1.zip give cache/abc.zip, which CacheBehavior serves when
					// asked for that name.
					cacheFilePath = Path.ChangeExtension(cacheFilePath, Path.GetExtension(filePath));

					// Move instead of copy here because normally the recovery is next to do a removal, meaning the recovery must be deleted anyway.
					File.Move(filePath, cacheFilePath);

					Log.Information("Recovery image moved: " + filePath);
				}
				// Remove all other images.
				else
				{
					Log.Information("Recovery image removed: " + filePath);
				}
			}
			finally
			{
				// Delete the recovery image if it is still present.
				try
				{
					// After a successful move the file is already gone, and File.Delete does not
					// throw for a missing path; other failures are only logged.
					File.Delete(filePath);
				}
				catch (Exception exception)
				{
					Log.Warning(exception, "Failed to delete recovery image: " + filePath);
				}

				// Remove the dat file if it exists.
				try
				{
					File.Delete(datFilePath);
				}
				catch (Exception exception)
				{
					Log.Warning(exception, "Failed to delete recovery dat file: " + datFilePath);
				}
			}
		}
		
		#endregion
	}
}
