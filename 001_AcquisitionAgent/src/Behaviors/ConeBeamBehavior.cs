/*
 * Acquires a cone-beam volume through one of two device wrappers and forwards the DICOM files it
 * produces. BeginAcquisition picks a worker by device name and passes it to RunAcquisitionTask,
 * which calls it with the parameters and a cancellation token. Each worker sends Initialize, Arm,
 * Trigger and ImageReady in that order while driving its wrapper. It then hands the top-level .dcm
 * files of a fixed temp directory to SendVolumeAndThumbnail. The temp directories are cleared
 * before each run and deleted again at the end of a run that completes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using Acquisition_Agent.Wrappers.NCI;
using Acquisition_Agent.Wrappers.Owandy;

namespace Acquisition_Agent.Behaviors
{
    public class ConeBeamBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            // An unmatched name is only reported through Error, and no acquisition task is started
            // for it.
            switch (parameters.Name)
            {
                case "Owandy":
                    RunAcquisitionTask(AcquireOwandyVolume);
                    break;
                case DeviceNames.KavoDevices:
                    RunAcquisitionTask(AcquireKavoVolume);
                    break;
                default:
                    Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        private void AcquireOwandyVolume(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            // Launch Owandy
            cancellationToken.ThrowIfCancellationRequested();
            // If the call succeeded but cancellation was requested meanwhile, the acquisition is
            // finished before the throw below. Each explicit exit after a successful call runs
            // FinishLastAcquisition.
            var success = OwandyWrapper.AcquireImageOrVolume();
            if (success && cancellationToken.IsCancellationRequested)
            {
                OwandyWrapper.FinishLastAcquisition();
            }

            // Handle cancellation
            cancellationToken.ThrowIfCancellationRequested();
            // The failure check comes after the cancellation check, so a cancelled run ends as a
            // cancellation rather than with this error.
            if (!success)
            {
                throw new Exception("Owandy AcquireImageOrVolume did not return success!");
            }

            SendAgentMessage(AgentMessageIdentifiers.Initialize);

            // Simulate Armed
            SendAgentMessage(AgentMessageIdentifiers.Arm);

            // Get Owandy image information
            if (!OwandyWrapper.GetImageOrVolume())
            {
                OwandyWrapper.FinishLastAcquisition();
                throw new Exception("An error occurred retrieving the Owandy image information.");
            }

            // A zero flag means the device returned a plain image, which this volume-only behavior
            // rejects after closing the acquisition.
            if (OwandyWrapper.ImageInfo.dwIsVolume == 0)
            {
                OwandyWrapper.FinishLastAcquisition();
                throw new Exception("Invalid image type returned for volume acquisition!");
            }

            // Simulate Triggered
            SendAgentMessage(AgentMessageIdentifiers.Trigger);

            // Save Owandy volume
            var tempPathInstance = Path.Combine(Path.GetTempPath(), "OwandyVolumeTemp");
            // A directory left from an earlier run is removed, so the later *.dcm scan sees only
            // files that this SaveVolume call wrote.
            if (Directory.Exists(tempPathInstance))
            {
                Directory.Delete(tempPathInstance, true);
            }

            if (!OwandyWrapper.SaveVolume(tempPathInstance, parameters))
            {
                OwandyWrapper.FinishLastAcquisition();
                throw new Exception("An error occurred saving the Owandy volume.");
            }

            OwandyWrapper.FinishLastAcquisition();

            // Only top-level .dcm files are collected. An empty result is still passed on after
            // ImageReady.
            var files = Directory.GetFiles(tempPathInstance, "*.dcm", SearchOption.TopDirectoryOnly);
            SendAgentMessage(AgentMessageIdentifiers.ImageReady, new DeviceAttributes());
            SendVolumeAndThumbnail(files);

            // This cleanup runs only when no exception was thrown earlier. Otherwise the directory
            // stays until the next run deletes it.
            if (Directory.Exists(tempPathInstance))
            {
                Directory.Delete(tempPathInstance, true);
            }
        }

        private void AcquireKavoVolume(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The instance and final paths both go to NciWrapper.Open, but results are read only
            // from the final one. Both are emptied and recreated, so the scan only sees this run's
            // output.
            var tempPathInstance = Path.Combine(Path.GetTempPath(), "KavoImageTemp");
            var tempPathFinal = Path.Combine(Path.GetTempPath(), "KavoVolumeTemp");
            if (Directory.Exists(tempPathInstance))
            {
                Directory.Delete(tempPathInstance, true);
            }
            Directory.CreateDirectory(tempPathInstance);

            if (Directory.Exists(tempPathFinal))
            {
                Directory.Delete(tempPathFinal, true);
            }
            Directory.CreateDirectory(tempPathFinal);

            // Try to launch Kavo Imaging
            if (!NciWrapper.IsNciInstalled())
            {
                // The installation is checked before LoadLibrary loads the library from
                // AgentSettings.NciLibraryPath.
                throw new Exception("IAM driver is not installed or is out of date.");
            }
            NciWrapper.LoadLibrary(AgentSettings.NciLibraryPath);
            var openCode = NciWrapper.Open(parameters, tempPathInstance, tempPathFinal);
            // A -2 result gets one Close-and-reopen retry. Any other non-zero code, or a second
            // failure, closes the wrapper and throws with that code: -2 then 0 continues, while -2
            // then -2 throws "Code: -2".
            if (openCode == -2)
            {
                NciWrapper.Close();
                openCode = NciWrapper.Open(parameters, tempPathInstance, tempPathFinal);
            }
            if (openCode != 0)
            {
                NciWrapper.Close();
                throw new Exception($"An error occurred opening NCI! Code: {openCode}");
            }
            NciWrapper.Show();

            SendAgentMessage(AgentMessageIdentifiers.Initialize);

            // Simulate Armed
            SendAgentMessage(AgentMessageIdentifiers.Arm);
            // Wait until NCI has captured an image or canceled
            while (!NciWrapper.IsCancelled && !cancellationToken.IsCancellationRequested)
            {
                // The loop polls every LongWait until the user cancels in NCI, the token is
                // cancelled, or NciWrapper.Images holds a path ending in .dcm, compared
                // case-insensitively.
                Thread.Sleep(LongWait);

                // New images => NCI jobs are done
                if (NciWrapper.Images.Any(i => Path.GetExtension(i).ToLower() == ".dcm"))
                {
                    break;
                }
            }

            // The files are read from the final directory however the loop ended, so they may be
            // empty after a cancellation.
            var files = Directory.GetFiles(tempPathFinal, "*.dcm", SearchOption.TopDirectoryOnly);

            // User canceled capture in NCI
            // Send a cancel message if it's a single image capture mode expecting 1 image as otherwise the udp masters will hang. 
            // When in mixedMode user may want to just cancel image acquition so we return the agent to ready in Ready()
            if (files.Length == 0 && NciWrapper.IsCancelled)
            {
                CancelAcquisitionTask();
            }

            // Close runs before the token check below, so the NCI session is closed whether or not
            // the run goes on.
            NciWrapper.Close();

            // Handle cancellation
            cancellationToken.ThrowIfCancellationRequested();

            // Simulate Trigger
            SendAgentMessage(AgentMessageIdentifiers.Trigger);

            // Send image ready
            SendAgentMessage(AgentMessageIdentifiers.ImageReady, new DeviceAttributes());

            // The files are sent after Trigger and ImageReady, the same order as the other worker.
            SendVolumeAndThumbnail(files);

            // remove temporary directory
            if (Directory.Exists(tempPathInstance))
            {
                Directory.Delete(tempPathInstance, true);
            }

            // remove temporary directory
            if (Directory.Exists(tempPathFinal))
            {
                Directory.Delete(tempPathFinal, true);
            }
        }
    }
}
