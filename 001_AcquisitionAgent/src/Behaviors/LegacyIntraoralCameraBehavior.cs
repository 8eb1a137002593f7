/*
 * Acquires intraoral camera images either through a DtxClient session or through the dialog of
 * LegacyCaptureWrapper. Two device names map to the DtxClient worker and one to the dialog worker.
 * Both workers send Initialize and Arm first. For each captured image they send Trigger, then
 * ImageReady, then the image with a thumbnail. The DtxClient worker reserves the device and may
 * already receive an image during Reserve. If it does not, it calls Acquire, and a reservation is
 * released in finally. The dialog worker polls until an image arrives, the dialog closes or
 * cancellation is requested.
 */
using System;
using System.Threading;
using Acquisition_Agent.DirectShow;
using Acquisition_Agent.Wrappers.DtxStudioBridge;
using Agent.Common.Behaviors;
using Agent.Common.Models;

namespace Acquisition_Agent.Behaviors
{
    public class LegacyIntraoralCameraBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case DeviceNames.DexisDexcam4:
                case DeviceNames.DexisCariVu:
                    RunAcquisitionTask(AcquireDtxStudio);
                    break;
                case DeviceNames.LegacyCaptureDevice:
                    RunAcquisitionTask(AcquireLegacyCapture);
                    break;

                default:
                    Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        /// <summary>
        /// Each task is awaited with Wait(cancellationToken), which throws
        /// OperationCanceledException when the token fires. A faulted task arrives as an
        /// AggregateException and is unwrapped below.
        /// </summary>
        private void AcquireDtxStudio(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var client = new DtxClient();
            // isReserved is set only after Reserve completes. If Reserve fails or is cancelled,
            // finally does not call Release.
            var isReserved = false;

            try
            {
                // Connect and Reserve
                client.Connect().Wait(cancellationToken);
                SendAgentMessage(AgentMessageIdentifiers.Initialize);

                SendAgentMessage(AgentMessageIdentifiers.Arm);

                // The Reserve callback sets this captured local, and it is read after Reserve's
                // Wait returns to decide whether Acquire is needed.
                var isPendingImage = false;
                // The callback builds DeviceAttributes from the device serial number and the
                // column value of the imager pixel spacing, then sends Trigger, ImageReady and the
                // bitmap.
                client.Reserve("IOCAMERA", parameters.IsSingleAcquisition,
                               (device, image, bitmap) =>
                                   {
                                       isPendingImage = true;
                                       SendAgentMessage(AgentMessageIdentifiers.Trigger);

                                       var deviceAttributes = new DeviceAttributes
                                                                  {
                                                                      SerialNumber = device.serialNumber,
                                                                      PixelSpacing = image.imagerPixelSpacing.column
                                                                  };
                                       SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);

                                       SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                                   }).Wait(cancellationToken);

                isReserved = true;

                // If an image already arrived while reserving, we are done
                if (isPendingImage)    // also for non single acquisition this should return everytime when we have the captured image
                {
                    // Returning here still runs finally, so the reservation is released.
                    return;
                }

                // We should get notifications about device states while
                // waiting for the next acquisition
                client.Acquire(parameters.IsSingleAcquisition, cancellationToken,
                               deviceState =>
                                   {
                                       // Only this state string has an effect: it turns into
                                       // CancelAcquisitionTask. Other device states are ignored.
                                       if (deviceState == "acquireAborted.notification")
                                       {
                                           CancelAcquisitionTask();
                                       }
                                   },
                               (device, image, bitmap) =>
                                   {
                                       // This callback matches the one given to Reserve, except
                                       // that it does not set isPendingImage.
                                       SendAgentMessage(AgentMessageIdentifiers.Trigger);

                                       var deviceAttributes = new DeviceAttributes
                                                                  {
                                                                      SerialNumber = device.serialNumber,
                                                                      PixelSpacing = image.imagerPixelSpacing.column
                                                                  };
                                       SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);

                                       SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                                   }).Wait(cancellationToken);
            }
            catch (AggregateException aex)
            {
                // GetBaseException yields the innermost exception, so callers see the underlying
                // error instead of the aggregate wrapper.
                throw aex.GetBaseException();
            }
            finally
            {
                // IoCapture locks the device while it is reserved, so make sure to always release it
                // Note the agent doesn't know about a running IO Capture session after it was cancelled!
                // This means the waiting is mandatory, otherwise Exceptions will be thrown on client.Release()
                if (isReserved)
                {
                    // The release is waited on for at most five seconds. On timeout Wait returns
                    // false without throwing.
                    client.Release().Wait(TimeSpan.FromSeconds(5));
                }
            }
        }

        /// <summary>
        /// The worker shows the capture dialog and polls it. Single acquisition stops after the
        /// first image, otherwise images are collected until the dialog closes or cancellation is
        /// requested.
        /// </summary>
        private void AcquireLegacyCapture(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessageIdentifiers.Initialize);

            SendAgentMessage(AgentMessageIdentifiers.Arm);

            LegacyCaptureWrapper.ShowDialog();

            // The first poll happens only after one LongWait following ShowDialog.
            System.Threading.Thread.Sleep(LongWait);

            // finally frees the dialog on every way out, including cancellation and send failures.
            try
            {
                // Each pass checks for an available image, sends Trigger, ImageReady and the
                // image, then sleeps LongWait.
                while (LegacyCaptureWrapper.IsDialogShown() && !cancellationToken.IsCancellationRequested)
                {
                    if (LegacyCaptureWrapper.IsImageAvailable())
                    {
                        SendAgentMessage(AgentMessageIdentifiers.Trigger);
                        SendAgentMessage(AgentMessageIdentifiers.ImageReady, new DeviceAttributes());
                        SendImageAndThumbnail(LegacyCaptureWrapper.GetImage(), parameters.Category, parameters.Name);

                        if (parameters.IsSingleAcquisition)
                        {
                            break;
                        }
                    }

                    System.Threading.Thread.Sleep(LongWait);
                }

                // Check, whether the capture window has closed manually alias IsCancelled
                if (!(LegacyCaptureWrapper.IsDialogShown()))
                {
                    // A dialog that is no longer shown counts as a user cancel. After a
                    // single-acquisition break the dialog is still shown, so no cancel is raised.
                    CancelAcquisitionTask();
                }
                // This throws if cancellation was requested, including through the
                // CancelAcquisitionTask call above.
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                // release this library, or it will crash the next time
                LegacyCaptureWrapper.FreeDialog();
            }
        }
    }
}
