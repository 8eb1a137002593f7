/*
 * Runs image acquisition for X-ray sensors. OnMessage feeds requests in, and BeginAcquisition
 * picks one routine per device name and hands it to the base class's RunAcquisitionTask; each
 * routine then polls a wrapper or native library until an image is available. Routines report
 * progress to the client with the agent messages Initialized, Armed, Triggered and ImageReady,
 * then pass the image to SendImageAndThumbnail. While waiting they watch the CancellationToken
 * and, on cancellation, mostly release the device before throwing OperationCanceledException. The
 * only instance state is _deviceFilter, which a SetDeviceFilter message sets and AcquireSchick and
 * AcquireSirona read; AcquireFusion doubles as the fallback for AcquireDexisSensors and
 * AcquireDtxStudioBridge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ImageUtility;
using Acquisition_Agent.Wrappers.Acuity;
using Acquisition_Agent.Wrappers.AgentNative;
using Acquisition_Agent.Wrappers.BAE;
using Acquisition_Agent.Wrappers.Carestream;
using Acquisition_Agent.Wrappers.DCAir;
using Acquisition_Agent.Wrappers.DtxStudioBridge;
using Acquisition_Agent.Wrappers.Fusion;
using Acquisition_Agent.Wrappers.GxPicture;
using Acquisition_Agent.Wrappers.Hamamatsu;
using Acquisition_Agent.Wrappers.Handy;
using Acquisition_Agent.Wrappers.IRayPluto;
using Acquisition_Agent.Wrappers.Jazz;
using Acquisition_Agent.Wrappers.Owandy;
using Acquisition_Agent.Wrappers.Planmeca;
using Acquisition_Agent.Wrappers.Progeny;
using Acquisition_Agent.Wrappers.Schick;
using Acquisition_Agent.Wrappers.Sirona;
using Acquisition_Agent.Wrappers.Vatech;
using Acquisition_Agent.Wrappers.XDR;
using Acquisition_Agent.Wrappers.e2v;
using IniParser;
using JazzClientSDK_NET;
using JazzSDKTypes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Acquisition_Agent.Models;
using Agent.Common;
using Agent.Common.Models;
using BitFactory.Logging;

namespace Acquisition_Agent.Behaviors
{
    /// <summary>
    /// Every Acquire routine takes (AcquisitionParameters, CancellationToken) and returns nothing,
    /// which is the shape BeginAcquisition hands to RunAcquisitionTask; a routine reports errors to
    /// its caller only by throwing out of it.
    /// </summary>
    public class IntraoralSensorBehavior : AcquisitionBehavior
    {
        /// <summary>
        /// Filter name from the most recent SetDeviceFilter message. It stays null until one
        /// arrives and is never cleared, so it carries over into every later AcquireSchick and
        /// AcquireSirona run on this instance.
        /// </summary>
        private string _deviceFilter;

        /// <summary>
        /// The base handler runs first, then two extra message types are handled here; any other
        /// message name falls through the switch with no effect in this class.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            base.OnMessage(agentMessage);
            
            switch (agentMessage.Message)
            {
                case "SetParameters":
                    // A SetParameters message is answered with a DeviceFilters list, but only for
                    // the device names SendDeviceFilters recognises.
                    SendDeviceFilters(MessageBroker.Deserialize<AcquisitionParameters>(agentMessage.Data));
                    break;
                case "SetDeviceFilter":
                    // The deserialized filter is stored for later acquisitions; a null result
                    // leaves the previous filter in place.
                    SetDeviceFilter(MessageBroker.Deserialize<DeviceFilter>(agentMessage.Data));
                    break;
            }
        }

        /// <summary>
        /// Maps the device name to one routine and starts it through RunAcquisitionTask. The name
        /// must match a case label exactly, including letter case.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "Acuity":
                    RunAcquisitionTask(AcquireAcuity);
                    break;
                case "DexisSensors":
                    RunAcquisitionTask(AcquireDexisSensors);
                    break;
                case "DexisPlatinum":
                    RunAcquisitionTask(AcquireDtxStudioBridge);
                    break;
                case "GendexGxs700":
                    RunAcquisitionTask(AcquireFusion);
                    break;
                case "PlanmecaProSensor":
                    RunAcquisitionTask(AcquirePlanmeca);
                    break;
                case "VisualixGxs":
                // These four names share AcquireGendex, which passes parameters.Name on to
                // SelectGxPictureDevice, so the name also chooses the device there.
                case "VisualixEhd":
                case "DigeXam":
                case "GxPictureSensor":
                    RunAcquisitionTask(AcquireGendex);
                    break;
                // Both names run AcquireSchick; only Schick33 also calls
                // SchickWrapper.CheckBinningOption inside it.
                case "SchickCdrElite":
                case "Schick33":
                    RunAcquisitionTask(AcquireSchick);
                    break;
                case "SironaIOSS":
                    RunAcquisitionTask(AcquireSirona);
                    break;
                case "SoProSoPix":
                    RunAcquisitionTask(AcquireSoPix);
                    break;
                case "SoProSoPixGen2":
                    RunAcquisitionTask(AcquireSoPixGen2);
                    break;
                case "CarestreamRvg":
                    RunAcquisitionTask(AcquireCarestreamRvg);
                    break;
                case "ProgenyClearVision":
                    RunAcquisitionTask(AcquireClearVision);
                    break;
                case "Hamamatsu":
                    RunAcquisitionTask(AcquireHamamatsu);
                    break;
                case "E2VIntraoral":
                    RunAcquisitionTask(AcquireE2V);
                    break;
                case "Owandy":
                    RunAcquisitionTask(AcquireOwandy);
                    break;
                case "DCAir":
                    RunAcquisitionTask(AcquireDCAir);
                    break;
                // All four names share AcquireBAE, which passes parameters.Name to
                // BAEWrapper.Initialize and ArmDevices.
                case "CARINA":
                case "ClioPrime":
                case "GEM":
                case "Duo":
                    RunAcquisitionTask(AcquireBAE);
                    break;
                case "JazzSolo":
                    RunAcquisitionTask(AcquireJazzSolo);
                    break;
                case "XDR":
                    RunAcquisitionTask(AcquireXDR);
                    break;
                case "Handy":
                    RunAcquisitionTask(AcquireHandy);
                    break;
                case "iRayPluto":
                    RunAcquisitionTask(AcquireIRayPluto);
                    break;
                case "Vatech":
                    RunAcquisitionTask(AcquireVatech);
                    break;
                // An unmatched name is reported through Error and no acquisition task is started,
                // so the client receives no Initialized message for it.
                default:
                    Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.");
                    break;
            }
        }

        /// <summary>
        /// Answers a SetParameters request with the filter choices for the named device. Only
        /// Schick33 and SironaIOSS produce a reply; a null parameter set or any other name,
        /// SchickCdrElite included, sends nothing.
        /// </summary>
        private void SendDeviceFilters(AcquisitionParameters parameters)
        {
            if (parameters == null)
            {
                return;
            }
            
            switch (parameters.Name)
            {
                case "Schick33":
                    SendSchickDeviceFilters();
                    break;
                case "SironaIOSS":
                    SendSironaDeviceFilters();
                    break;
            }
        }

        /// <summary>
        /// The Schick33 list is fixed and needs no contact with the device; Default names the entry
        /// the client should preselect.
        /// </summary>
        private void SendSchickDeviceFilters()
        {
            DeviceFilters schickDeviceFilters = new DeviceFilters
            {
                Filters = new[] {"No Filter", "Endodontic", "Periodontic", "General", "Caries", "Hygiene"},
                Default = "General"
            };

            SendAgentMessage("DeviceFilters", schickDeviceFilters);
        }

        /// <summary>
        /// Builds the filter list from the sensor family of the single connected sensor, so the
        /// service must be running and exactly one sensor attached. Any exception is caught at the
        /// bottom, logged, and answered with an empty Filters array, so a failure still produces a
        /// DeviceFilters message and the exception goes no further.
        /// </summary>
        private void SendSironaDeviceFilters()
        {
            try
            {
                var sirona = new SironaWrapper();

                if (!sirona.Initialize())
                {
                    // The exceptions thrown in this method only route control into the catch block
                    // below, where their messages are logged.
                    throw new Exception("Sirona acquisition service is unavailable.");
                }
                
                // Devices without a sensor are dropped before counting, so a connected unit with
                // no sensor counts as zero.
                var devices = sirona.GetConnectedDevices().Where(d => d.HasSensor).ToArray();
                
                if (devices.Length == 0)
                {
                    SendAgentMessage("DeviceFilters", new DeviceFilters {Filters = new string[0]});
                    throw new Exception("No sensors are connected.");
                }
                
                if (devices.Length > 1)
                {
                    SendAgentMessage("DeviceFilters", new DeviceFilters {Filters = new string[0]});
                    throw new Exception("Multiple sensors are connected.");
                }
                
                var sensorInfo = sirona.GetSensorInfo(devices[0].DeviceId);
                
                DeviceFilters sironaDeviceFilters;
                
                // Each known family gets its own list and default; an unknown family name throws
                // and so ends in the empty-list reply.
                switch (sensorInfo.Family)
                {
                    case "Select":
                        sironaDeviceFilters =
                            new DeviceFilters
                            {
                                Filters = new[] {"No Filter", "Smooth", "EdgeLow", "EdgeHigh", "EdgePro"},
                                Default = "EdgeHigh"
                            };
                        break;
                    case "Supreme":
                        sironaDeviceFilters =
                            new DeviceFilters
                            {
                                Filters = new[]
                                {
                                    "No Filter", "General", "Endodontic", "Periodontic", "Restorative", "Hygiene"
                                },
                                Default = "General"
                            };
                        break;
                    case "Velocity":
                        sironaDeviceFilters =
                            new DeviceFilters
                            {
                                Filters = new[] {"No Filter", "General", "Endodontic", "Periodontic", "Restorative"},
                                Default = "General"
                            };
                        break;
                    default:
                        throw new Exception("Unknown Sirona sensor family: " + sensorInfo.Family);
                }
                
                SendAgentMessage("DeviceFilters", sironaDeviceFilters);
            }
            catch (Exception e)
            {
                SendAgentMessage("DeviceFilters", new DeviceFilters {Filters = new string[0]});
                Program.Logger.LogError($"Error sending Sirona filter data: {e.Message}");
                Program.Logger.LogError(e);
            }
        }

        /// <summary>
        /// Stores the chosen filter without checking it against any list sent earlier, so whatever
        /// string the client sends is later handed to the Schick or Sirona image call.
        /// </summary>
        private void SetDeviceFilter(DeviceFilter deviceFilter)
        {
            if (deviceFilter != null)
            {
                _deviceFilter = deviceFilter.Filter;
            }
        }

        /// <summary>
        /// Drives AcuityWrapper through the initialize, arm, trigger and image stages by polling
        /// its flags every MediumWait. The finally block disarms and frees the wrapper after
        /// success, failure and cancellation alike.
        /// </summary>
        private void AcquireAcuity(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var wrapper = new AcuityWrapper();

            try
            {
                wrapper.Initialize();
                SendAgentMessage("Initialized");

                cancellationToken.ThrowIfCancellationRequested();

                // If the first Arm call returns true, the loop only waits for IsArmed, with no
                // time limit. If it returns false, Arm is retried after each MediumWait until more
                // than 5000 ms have passed since this timestamp, and then no sensor is reported.
                // Example: if MediumWait were 500 ms, about ten retries would run before the
                // exception.
                var armRetryStarted = DateTime.UtcNow;
                var armed = wrapper.Arm();
                while (!wrapper.IsArmed && !cancellationToken.IsCancellationRequested)
                {
                    Thread.Sleep(MediumWait);

                    // Once any Arm call has succeeded, later passes skip both the timeout check
                    // and further Arm calls.
                    if (armed)
                    {
                        continue;
                    }

                    if (DateTime.UtcNow - armRetryStarted > TimeSpan.FromMilliseconds(5000))
                    {
                        throw new Exception("No sensors are connected.");
                    }

                    armed = wrapper.Arm();
                }

                // The arm loop can also end through cancellation, which is turned into
                // OperationCanceledException here before Armed is reported.
                cancellationToken.ThrowIfCancellationRequested();
                SendAgentMessage("Armed");

                while (!wrapper.IsTriggered && !cancellationToken.IsCancellationRequested)
                {
                    Thread.Sleep(MediumWait);
                }

                // The trigger loop ends on a trigger or on cancellation. If a trigger is seen
                // together with a cancel request, the run still goes on to the image.
                if (!wrapper.IsTriggered)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                SendAgentMessage("Triggered");

                // Polls every MediumWait until the wrapper exposes a non-null image.
                while (wrapper.Image == null)
                {
                    Thread.Sleep(MediumWait);
                }

                // This wrapper supplies no serial number or pixel spacing, so an empty attribute
                // set is sent.
                SendAgentMessage("ImageReady", new DeviceAttributes());

                SendImageAndThumbnail(wrapper.Image, parameters.Category, parameters.Name);
            }
            finally
            {
                // Runs after every outcome, including the no-sensor timeout, so Disarm is called
                // even when arming never succeeded.
                wrapper.Disarm();
                wrapper.Free();
            }
        }


        /// <summary>
        /// Acquires through the native library behind AgentNativeWrapper. It falls back to
        /// AcquireFusion when the library file is absent, when initialization fails twice without
        /// another process holding the sensor, or when no device is found. Initialization plus
        /// arming is tried at most twice; the second try block then waits for trigger and image,
        /// converts the 16-bit frame to 8 bits and sends it. Failures that end the method inside
        /// the try blocks call AbortAcquisition first, while a retried failure calls
        /// ReleaseConnection at the start of the second attempt instead.
        /// </summary>
        private void AcquireDexisSensors(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Checks these folders in order and keeps the first one that contains
            // PolarisRemote.dll; null means none of them has it.
            var polarisPath = new[] {
                @"C:\Program Files (x86)\DEXIS Imaging\Polaris\",
                @"C:\Program Files (x86)\Kavo\Polaris\",
                @"C:\DEXIS\"
            }.FirstOrDefault(p => File.Exists(Path.Combine(p, "PolarisRemote.dll")));

            // Without the library the whole request is handed to AcquireFusion, which sends its
            // own Initialized and progress messages.
            if (polarisPath == null)
            {
                Program.Logger.LogDebug("Polaris library was not found. Falling back to fusion.");
                AcquireFusion(parameters, cancellationToken);
                return;
            }

            var polarisDataPath = @"C:\ProgramData\DEXIS Imaging\";
            // The native log file sits in the agent's app data folder, and its name carries the
            // current date as year, day and month, so each day writes to a separate file.
            var polarisLogFile = Path.Combine(AgentSettings.AppDataPath, $"Agent Native_{DateTime.Now:yyyy_dd_MM}.txt");

            // Called before the lock check; the paths below mostly pair it with AbortAcquisition
            // on failure or with NotifyAcquisitionCompleted on success.
            AgentNativeWrapper.NotifyAcquisitionStarting();

            // If another process already holds the sensor lock, the acquisition is aborted at once
            // with a message asking the user to close the other program, and no fallback is tried.
            if (AgentNativeWrapper.HasExternalPolarisLock())
            {
                AgentNativeWrapper.AbortAcquisition();
                throw new Exception("Another application is using the Dexis sensor. Close DEXIS and try again.");
            }

            bool armed = false;
            int retcode;

            // At most two attempts run, and the loop stops early once armed is set. A path that
            // ends an attempt without arming either continues to the next attempt (possible only
            // on the first) or leaves the method by return or throw, so code after the loop always
            // runs with the sensor armed.
            for (var attempt = 1; attempt <= 2 && !armed; attempt++)
            {
                // Before the retry, the driver connection is released and the code waits
                // ExtraLongWait. The lock is then checked again, because the released sensor may
                // now be held elsewhere.
                if (attempt > 1)
                {
                    Program.Logger.LogInfo("Polaris init/arm failed; releasing driver and retrying once.");
                    AgentNativeWrapper.ReleaseConnection();
                    Thread.Sleep(ExtraLongWait);

                    if (AgentNativeWrapper.HasExternalPolarisLock())
                    {
                        AgentNativeWrapper.AbortAcquisition();
                        throw new Exception("Another application is using the Dexis sensor. Close DEXIS and try again.");
                    }
                }

                // Called on every attempt with the library folder, the data folder, the
                // debug-logging switch and the log file path found above.
                retcode = AgentNativeWrapper.InitializeAgentNative(polarisPath, polarisDataPath, AgentSettings.EnableDebugLogging, polarisLogFile);

                try
                {
                    AgentNativeWrapper.CheckReturn("Initialize", retcode);
                }
                catch (Exception e)
                {
                    // A failed initialize on the first attempt is only logged, and the loop moves
                    // on to the second attempt.
                    if (attempt < 2)
                    {
                        Program.Logger.LogWarning($"Polaris Initialize failed (attempt {attempt}): {e.Message}");
                        continue;
                    }

                    // On the second failure the lock decides the outcome. A lock held elsewhere
                    // becomes the user-facing busy message; otherwise the driver is aborted and
                    // the request falls back to AcquireFusion.
                    if (AgentNativeWrapper.HasExternalPolarisLock())
                    {
                        Program.Logger.LogWarning($"Error initializing polaris while another process holds the lock. Message: {e.Message}");
                        AgentNativeWrapper.AbortAcquisition();
                        throw new Exception("Another application is using the Dexis sensor. Close DEXIS and try again.");
                    }

                    Program.Logger.LogWarning($"Error initializing polaris. Falling back to fusion. Message: {e.Message}");
                    AgentNativeWrapper.AbortAcquisition();
                    AcquireFusion(parameters, cancellationToken);
                    return;
                }

                var deviceCount = 0;
                // A non-zero return code from the count call throws straight out of the method,
                // without a retry or an abort.
                retcode = AgentNativeWrapper.GetDeviceCount(ref deviceCount);
                AgentNativeWrapper.CheckReturn(nameof(AgentNativeWrapper.GetDeviceCount), retcode);

                // With no device found, AcquireFusion handles the request. AbortAcquisition runs
                // after AcquireFusion whether it succeeds or throws, and any exception,
                // cancellation included, is rethrown unchanged.
                if (deviceCount == 0)
                {
                    Program.Logger.LogDebug("No polaris devices were found. Falling back to fusion.");
                    try
                    {
                        AcquireFusion(parameters, cancellationToken);
                        AgentNativeWrapper.AbortAcquisition();
                    }
                    catch (OperationCanceledException)
                    {
                        AgentNativeWrapper.AbortAcquisition();
                        throw;
                    }
                    catch (Exception)
                    {
                        AgentNativeWrapper.AbortAcquisition();
                        throw;
                    }

                    return;
                }

                try
                {
                    // Initialized is sent only after the native side is up and at least one device
                    // has been counted.
                    SendAgentMessage("Initialized");

                    var armStarted = DateTime.UtcNow;

                    // Arm is called repeatedly until it returns 0 or cancellation is requested.
                    // The code maps -8 to no sensor, -9 to multiple sensors, -7 to a retry after
                    // LongWait, and -10 to a lookup of the last API error. Any other non-zero code
                    // becomes a generic error that carries both codes.
                    while (true)
                    {
                        retcode = AgentNativeWrapper.Arm();
                        Program.Logger.LogDebug($"Function: Arm returned: {retcode}");

                        switch (retcode)
                        {
                            case -8:
                                throw new Exception("No sensors are connected.");
                            case -9:
                                throw new Exception("Multiple sensors are connected.");
                            // A -7 result is retried only within 5 seconds of the first Arm call;
                            // after that the same code is reported as calibration files
                            // downloading. Example: if LongWait were 1000 ms, about five retries
                            // would run before that message.
                            case -7:
                                if (DateTime.UtcNow - armStarted > TimeSpan.FromSeconds(5))
                                {
                                    throw new Exception("Calibration files are downloading.");
                                }

                                Thread.Sleep(LongWait);
                                break;
                            case -10:
                                // For -10 the last API error picks the message. A value of 1003 is
                                // reported the same way as the -7 timeout, and any other value is
                                // put into a generic error.
                                var lastArmError = AgentNativeWrapper.GetLastApiError();

                                if (lastArmError == 1003)
                                {
                                    throw new Exception("Calibration files are downloading.");
                                }

                                throw new Exception($"Arm returned an error. Code: {retcode} LastError: {lastArmError}.");
                            case 0:
                                break;
                            default:
                                var lastError = AgentNativeWrapper.GetLastApiError();
                                throw new Exception($"Arm returned an error. Code: {retcode} LastError: {lastError}.");
                        }
                        
                        // The loop leaves on success or on a cancel request; the cancel is turned
                        // into an exception just below.
                        if (cancellationToken.IsCancellationRequested || retcode == 0)
                        {
                            break;
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // A 0 from Arm is followed by polling IsArmed every MediumWait. Whatever
                    // ThrowIfDexisSensorDisconnected throws during this wait reaches the catch
                    // blocks below.
                    while (!cancellationToken.IsCancellationRequested && !AgentNativeWrapper.IsArmed())
                    {
                        AgentNativeWrapper.ThrowIfDexisSensorDisconnected();
                        Thread.Sleep(MediumWait);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    armed = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is never retried: the driver is aborted and the
                    // OperationCanceledException is rethrown.
                    AgentNativeWrapper.AbortAcquisition();
                    throw;
                }
                catch (Exception e)
                {
                    // A failure on the first attempt is retried unless its message is one of these
                    // three, which end the method at once. The match is on the exact message text,
                    // so changing any of the throw messages above changes whether that error is
                    // retried.
                    if (attempt < 2 &&
                        e.Message != "No sensors are connected." &&
                        e.Message != "Multiple sensors are connected." &&
                        e.Message != "Calibration files are downloading.")
                    {
                        Program.Logger.LogWarning($"Polaris init/arm failed (attempt {attempt}): {e.Message}");
                        continue;
                    }

                    AgentNativeWrapper.AbortAcquisition();
                    throw;
                }
            }

            // From here the sensor is armed. Any exception in this block, cancellation included,
            // is logged, followed by AbortAcquisition, and rethrown.
            try
            {
                SendAgentMessage("Armed");

                while (!cancellationToken.IsCancellationRequested && !AgentNativeWrapper.IsTriggered())
                {
                    AgentNativeWrapper.ThrowIfDexisSensorDisconnected();
                    Thread.Sleep(MediumWait);
                }

                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage("Triggered");

                while (!cancellationToken.IsCancellationRequested && !AgentNativeWrapper.IsImageReady())
                {
                    AgentNativeWrapper.ThrowIfDexisSensorDisconnected();
                    Thread.Sleep(MediumWait);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The same binning mode feeds the size query, the image fetch and the pixel
                // spacing, so all three stay consistent.
                var binning = AgentSettings.DexisUseBinnedCapture ? AgentNativeWrapper.BinningMode.Binned : AgentNativeWrapper.BinningMode.UnBinned;

                // The serial is written into a 256-character buffer whose capacity is passed as
                // the limit.
                var sensorSerial = new StringBuilder(256);
                retcode = AgentNativeWrapper.GetSensorSerial(sensorSerial, sensorSerial.Capacity);
                AgentNativeWrapper.CheckReturn(nameof(AgentNativeWrapper.GetSensorSerial), retcode);

                var pixelSpacing = 0;
                retcode = AgentNativeWrapper.GetPixelSpacing(ref pixelSpacing);
                AgentNativeWrapper.CheckReturn(nameof(AgentNativeWrapper.GetPixelSpacing), retcode);

                // The native spacing is divided by 1000 and doubled when binned. Example: a
                // returned 19000 gives 19.0 unbinned and 38.0 binned.
                var deviceAttributes = new DeviceAttributes
                {
                    SerialNumber = sensorSerial.ToString(),
                    PixelSpacing = binning == AgentNativeWrapper.BinningMode.UnBinned ? pixelSpacing / 1000.0 : pixelSpacing * 2 / 1000.0
                };


                var width = 0;
                var height = 0;
                retcode = AgentNativeWrapper.GetImageSize(ref width, ref height, binning);
                AgentNativeWrapper.CheckReturn(nameof(AgentNativeWrapper.GetImageSize), retcode);

                // The native image uses two bytes per pixel, so a 1000 x 1500 frame needs
                // 3,000,000 bytes. The block is freed in the finally below even when GetImage
                // fails.
                var imagePtr = Marshal.AllocHGlobal(width * height * 2);

                try
                {
                    retcode = AgentNativeWrapper.GetImage(imagePtr, width, height, binning);
                    AgentNativeWrapper.CheckReturn(nameof(AgentNativeWrapper.GetImage), retcode);

                    var bufferBytes = new byte[width * height * 2];
                    Marshal.Copy(imagePtr, bufferBytes, 0, bufferBytes.Length);

                    // Keeps only the second byte of each two-byte sample, which in the
                    // little-endian Windows layout is the high byte, to make an 8-bit image.
                    // Example: the sample 0x1234, stored as 34 12, becomes 0x12.
                    var imageBytes = new byte[width * height];
                    for (var i = 0; i < imageBytes.Length; i++)
                    {
                        imageBytes[i] = bufferBytes[i * 2 + 1];
                    }

                    var image = Image.LoadPixelData<L8>(imageBytes, width, height);
                    // The frame is turned 180 degrees before it is sent.
                    image.Mutate(x => x.Rotate(RotateMode.Rotate180));
                    SendAgentMessage("ImageReady", deviceAttributes);

                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                    // Completion is reported to the native side only after the image has been
                    // handed off; if sending fails, the outer catch aborts instead.
                    AgentNativeWrapper.NotifyAcquisitionCompleted();
                }
                finally
                {
                    Marshal.FreeHGlobal(imagePtr);
                }
            }
            catch (Exception e)
            {
                // Logs, aborts the native acquisition and rethrows, for cancellation as well as
                // for errors.
                Program.Logger.LogError("Error acquiring Dexis sensors: " + e.Message);
                AgentNativeWrapper.AbortAcquisition();
                throw;
            }
        }

        /// <summary>
        /// Acquires through a DtxClient service connection, or hands the request to AcquireFusion
        /// when settings force that or the service is not available. Progress arrives through
        /// callbacks passed to Reserve and Acquire. The finally block releases the client, waiting
        /// up to 5 seconds.
        /// </summary>
        private void AcquireDtxStudioBridge(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            if (AgentSettings.DexisForcePlatinumFallback || !DtxClient.IsServiceAvailable())
            {
                AcquireFusion(parameters, cancellationToken);
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            var client = new DtxClient();

            try
            {
                // Each task is waited on with the cancellation token, so a cancel request surfaces
                // as OperationCanceledException from Wait. Task faults arrive wrapped in
                // AggregateException and are unwrapped below.
                client.Connect().Wait(cancellationToken);
                var isPendingImage = false;

                // If the image callback passed to Reserve runs before the reserve task finishes,
                // an image was already waiting. Armed, Triggered and ImageReady are then sent
                // together with the image, and the method returns without calling Acquire or
                // sending Initialized.
                client.Reserve("IOSENSOR", parameters.IsSingleAcquisition,
                        (device, image, bitmap) =>
                        {
                            isPendingImage = true;
                            SendAgentMessage("Armed");
                            SendAgentMessage("Triggered");

                            var deviceAttributes = new DeviceAttributes
                            {
                                SerialNumber = device.serialNumber,
                                PixelSpacing = DtxClient.GetPixelSize(image)
                            };

                            SendAgentMessage("ImageReady", deviceAttributes);
                            SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                        })
                    .Wait(cancellationToken);

                if (isPendingImage)
                {
                    return;
                }

                SendAgentMessage("Initialized");

                var isArmed = false;
                var isExposed = false;

                // The state callback can deliver the same notification more than once; the two
                // flags make Armed and Triggered go out only once per run.
                client.Acquire(parameters.IsSingleAcquisition,
                        cancellationToken,
                        deviceState =>
                        {
                            switch (deviceState)
                            {
                                case "armed.notification":
                                    if (isArmed)
                                    {
                                        return;
                                    }

                                    isArmed = true;
                                    SendAgentMessage("Armed");
                                    return;
                                case "exposed.notification":
                                    if (isExposed)
                                    {
                                        return;
                                    }

                                    isExposed = true;
                                    SendAgentMessage("Triggered");
                                    return;
                                // An abort notification from the service cancels the task through
                                // the base class instead of throwing here.
                                case "acquireAborted.notification":
                                    CancelAcquisitionTask();
                                    return;
                            }
                        },
                        (device, image, bitmap) =>
                        {
                            // Serial number and pixel size come from the device and image objects
                            // the service passes to the callback.
                            var deviceAttributes = new DeviceAttributes
                            {
                                SerialNumber = device.serialNumber,
                                PixelSpacing = DtxClient.GetPixelSize(image)
                            };

                            SendAgentMessage("ImageReady", deviceAttributes);
                            SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                        })
                    .Wait(cancellationToken);
            }
            catch (AggregateException e)
            {
                // Replaces the AggregateException from Task.Wait with its innermost exception, so
                // callers see the original exception type and message.
                throw e.GetBaseException();
            }
            finally
            {
                // Release is waited on for at most 5 seconds; Wait with a timeout returns false
                // when time runs out, so a slow release cannot hold up the method longer than
                // that.
                client.Release().Wait(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Runs FusionWrapper through initialize, enumerate, arm, and waits for ready, X-ray and
        /// image. It then reads the size, the image and the sensor info before disarming and
        /// freeing. Each native return value goes to FusionLib.CheckFusionReturn with the native
        /// function name, so a failure is reported under that name. AcquireDexisSensors and
        /// AcquireDtxStudioBridge also call it as their fallback.
        /// </summary>
        private void AcquireFusion(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fusionWrapper = new FusionWrapper();

            var fusionResult = fusionWrapper.Initialize();
            FusionLib.CheckFusionReturn("fuse_Initialize", fusionResult);
            SendAgentMessage("Initialized");

            fusionResult = fusionWrapper.Enumerate();
            FusionLib.CheckFusionReturn("fuse_EnumerateSensors", fusionResult);

            // Exactly one enumerated sensor is accepted; zero and several sensors are reported
            // with different messages.
            if (fusionWrapper.SensorCount == 0)
            {
                throw new Exception("No sensors are connected.");
            }

            if (fusionWrapper.SensorCount > 1)
            {
                throw new Exception("Multiple sensors are connected.");
            }

            fusionResult = fusionWrapper.Arm();

            // A -5 from arming is mapped to the correction-files message before the generic check,
            // which would otherwise report it under fuse_ArmSensor.
            if (fusionResult == -5)
            {
                throw new Exception("Correction files are not available.");
            }

            FusionLib.CheckFusionReturn("fuse_ArmSensor", fusionResult);

            while (!fusionWrapper.XrayReady && !fusionWrapper.HardwareError) Thread.Sleep(MediumWait);
            // HardwareError ends each of the three waits, and the flag is tested after each one so
            // a fault is not taken as progress.
            if (fusionWrapper.HardwareError) throw new Exception("Hardware error.");

            SendAgentMessage("Armed");

            // This is the one wait that watches the cancellation token; on cancel the sensor is
            // disarmed first, then OperationCanceledException is thrown.
            while (!fusionWrapper.XrayDetected && !fusionWrapper.HardwareError)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    fusionWrapper.Disarm();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);
            }

            if (fusionWrapper.HardwareError) throw new Exception("Hardware error.");

            SendAgentMessage("Triggered");

            while (!fusionWrapper.ImageReady && !fusionWrapper.HardwareError) Thread.Sleep(MediumWait);
            if (fusionWrapper.HardwareError) throw new Exception("Hardware error.");

            // Size is queried before the image is fetched, and the sensor info read afterwards
            // feeds the attributes below.
            fusionResult = fusionWrapper.GetImageSize();
            FusionLib.CheckFusionReturn("fuse_GetImageSize", fusionResult);

            fusionResult = fusionWrapper.GetImage();
            FusionLib.CheckFusionReturn("fuse_GetImage8", fusionResult);

            fusionResult = fusionWrapper.GetSensorInfo();
            FusionLib.CheckFusionReturn("fuse_GetSensorInfo", fusionResult);

            fusionResult = fusionWrapper.Disarm();
            FusionLib.CheckFusionReturn("fuse_DisarmSensor", fusionResult);

            fusionWrapper.Free();

            // The pixel buffer holds one byte per pixel, matching L8, with the dimensions from the
            // size query.
            var image = Image.LoadPixelData<L8>(fusionWrapper.Image, (int) fusionWrapper.Width,
                (int) fusionWrapper.Height);

            var sensorInfo = fusionWrapper.FusionSensorInfo;

            // Pixel spacing is PixelSpacingX when BinningMode is 0, and twice that in any other
            // mode. Example: a PixelSpacingX of 20 becomes 40 when binned.
            var deviceAttributes = new DeviceAttributes
            {
                SerialNumber = sensorInfo.Sensor.SerialNumber,
                PixelSpacing = sensorInfo.BinningMode == 0 ? sensorInfo.PixelSpacingX : sensorInfo.PixelSpacingX * 2
            };

            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Acquires through the Didapi native functions. It initializes, finds the first present
        /// device, selects it, sets binning and the patient state, and starts grabbing. It then
        /// polls device status until the image is finished, and reads, inverts and rotates the
        /// 8-bit image. DIDAPI_patient_selected(0) and DIDAPI_exit close the session on both the
        /// success and the cancel path.
        /// </summary>
        private void AcquirePlanmeca(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            short softwareVersion = 0;
            // The software version returned here is kept and reported in the attributes at the
            // end.
            var didInitializeRetcode = Didapi.DIDAPI_initialize(ref softwareVersion);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_initialize), didInitializeRetcode);
            
            short inquireRetcode = 1;
            short deviceIndex = -1;
            // Device indexes are probed from 0 upward while inquire returns 1 and no device has
            // been chosen; the first index whose bPresent comes back as 3 is selected. Example: if
            // index 0 reports 0 and index 1 reports 3, deviceIndex becomes 1 and the loop stops.
            for (var index = (short) 0; inquireRetcode == 1 && deviceIndex == -1; index++)
            {
                // A 62-byte scratch block is allocated for each probe and freed right after; its
                // contents are not read here.
                var pDeviceData = Marshal.AllocHGlobal(62);

                try
                {
                    short bPresent = 0, bICSSensorAuthorized = 0, bPhidSensorAuthorized = 0, bICSHardwareAuthorized = 0,
                        bPhidHardwareAuthorized = 0;

                    inquireRetcode = Didapi.DIDAPI_inquire_devices(index, pDeviceData, ref bPresent,
                        ref bICSSensorAuthorized, ref bPhidSensorAuthorized, ref bICSHardwareAuthorized,
                        ref bPhidHardwareAuthorized);

                    if (bPresent == 3) deviceIndex = index;
                }
                finally
                {
                    Marshal.FreeHGlobal(pDeviceData);
                }
            }

            // The loop stops on any inquire code other than 1. A final code of 2 is not passed to
            // the checker, but any other value is, before the no-device test runs.
            if (inquireRetcode != 2) Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_devices), inquireRetcode);
            if (deviceIndex == -1) throw new Exception("No sensors are connected.");

            cancellationToken.ThrowIfCancellationRequested();

            var selectDeviceRetcode = Didapi.DIDAPI_select_device(deviceIndex);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_select_device), selectDeviceRetcode);

            // The binning setting becomes 2 when enabled and 1 when not. It is written with
            // DIDAPI_set_Dparam using parameter 108 and reported later as BinningMode.
            var nBinningMode = AgentSettings.PlanmecaUseBinnedCapture ? 2 : 1;
            var setDParamRetcode = Didapi.DIDAPI_set_Dparam(108, nBinningMode);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_set_Dparam), setDParamRetcode);

            // The patient-selected state is set to 1 here and back to 0 on both the cancel path
            // and the success path.
            var setPatientRetcode = Didapi.DIDAPI_patient_selected(1);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), setPatientRetcode);

            SendAgentMessage("Initialized");

            var initializeGrabbingRetcode = Didapi.DIDAPI_init_grabbing(1);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_init_grabbing), initializeGrabbingRetcode);

            // Armed is sent only once the status call stops returning 7; until then the status is
            // polled every LongWait.
            short status = 0;
            while (Didapi.DIDAPI_get_device_status(ref status) == 7) Thread.Sleep(LongWait);

            SendAgentMessage("Armed");

            short sdwRetcode;

            // Each pass first handles cancellation, then sleeps and reads the status. For codes 1
            // and 9 the result of DIDAPI_finish_grabbing replaces sdwRetcode, so the loop ends
            // only when finish_grabbing returns 1; a return of 21 is not checked and polling
            // continues. Code 5 is a timeout, 7 and 8 keep waiting, and anything else goes to the
            // checker.
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // On cancel the patient state is cleared and the session closed before the
                    // exception is thrown.
                    var unselectPatientRetCode = Didapi.DIDAPI_patient_selected(0);
                    Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), unselectPatientRetCode);

                    Didapi.DIDAPI_exit();

                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);

                short sdwStatus = 0;
                sdwRetcode = Didapi.DIDAPI_get_device_status(ref sdwStatus);

                switch (sdwRetcode)
                {
                    case 1:
                    case 9:
                        sdwRetcode = Didapi.DIDAPI_finish_grabbing();
                        if (sdwRetcode != 21) Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_finish_grabbing), sdwRetcode);
                        break;
                    case 5:
                        throw new Exception("Acquisition time out.");
                    case 7:
                        break;
                    case 8:
                        break;
                    default:
                        Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_get_device_status), sdwRetcode);
                        break;
                }
            } while (sdwRetcode != 1);

            SendAgentMessage("Triggered");

            short width = 0, height = 0, width8 = 0, height8 = 0, nPixelSize = 0, nStorageFormat = 0;

            // The image size comes from this inquire call; width and height are shorts, and the
            // buffer below holds one byte per pixel.
            var inquireImageRetcode = Didapi.DIDAPI_inquire_image(-1, -1,
                1, ref width, ref height, ref width8, ref height8, ref nPixelSize, ref nStorageFormat);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_image), inquireImageRetcode);

            // Example: a 600 x 800 image uses 480,000 bytes, both for the unmanaged block and for
            // the managed copy.
            var imagePtr = Marshal.AllocHGlobal(width * height);
            var imageBytes = new byte[width * height];

            try
            {
                var getImageRetcode = Didapi.DIDAPI_get_image(imagePtr, 8, 1, 0, 0, width, height);
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_get_image), getImageRetcode);

                Marshal.Copy(imagePtr, imageBytes, 0, imageBytes.Length);

                // Each byte is inverted as 255 minus the value, so 10 becomes 245 and 0 becomes
                // 255.
                for (var i = 0; i < imageBytes.Length; i++)
                {
                    imageBytes[i] = (byte) (255 - imageBytes[i]);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(imagePtr);
            }

            var setPatientIdRetCode = Didapi.DIDAPI_patient_selected(0);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), setPatientIdRetCode);

            Didapi.DIDAPI_exit();

            var image = Image.LoadPixelData<L8>(imageBytes, width, height);
            // After inversion the image is rotated 90 degrees.
            image.Mutate(x => x.Rotate(RotateMode.Rotate90));

            // nPixelSize from the inquire call is passed on unchanged as the pixel spacing.
            var deviceAttributes = new PlanmecaDeviceAttributes
            {
                SoftwareVersion = softwareVersion,
                BinningMode = nBinningMode,
                PixelSpacing = nPixelSize
            };

            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Acquires through GxPictureWrapper, using the device name to choose the device, and polls
        /// IsImageReady every LongWait. The wrapper is freed on the no-device path, on cancel, and
        /// in the finally block; Commit runs before that final free whether or not the read
        /// succeeded.
        /// </summary>
        private void AcquireGendex(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var wrapper = new GxPictureWrapper();
            wrapper.CreateGxPicture();
            
            SendAgentMessage("Initialized");

            // A false return means the named device was not selected; the wrapper is freed before
            // the exception.
            if (!wrapper.SelectGxPictureDevice(parameters.Name))
            {
                wrapper.FreeGxPicture();
                throw new Exception("No sensors are connected.");
            }

            SendAgentMessage("Armed");

            while (!wrapper.IsImageReady())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    wrapper.FreeGxPicture();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(LongWait);
            }

            // This wrapper reports no separate arm and trigger states, so Triggered is sent only
            // once the image is ready.
            SendAgentMessage("Triggered");

            try
            {
                var deviceAttributes = wrapper.GetDeviceAttributes();
                var image = wrapper.GetImage();

                SendAgentMessage("ImageReady", deviceAttributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch (Exception e)
            {
                // An error while reading the attributes or the image is wrapped with a generic
                // message; the original stays in InnerException.
                throw new Exception("An error occurred during Gendex acquisition.", e);
            }
            finally
            {
                wrapper.Commit();
                wrapper.FreeGxPicture();
            }
        }

        /// <summary>
        /// Acquires through SchickWrapper in auto-acquire mode, polling GetImageStatus every
        /// MediumWait. Status codes are mapped to progress messages and errors. Once status 5 is
        /// seen, the image is fetched with the current _deviceFilter and rotated 270 degrees.
        /// </summary>
        private void AcquireSchick(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var isArmed = false;
            var isTriggered = false;

            // Only the Schick33 name runs the static binning check, before the wrapper instance
            // exists.
            if (parameters.Name == "Schick33")
            {
                SchickWrapper.CheckBinningOption();
            }

            var wrapper = new SchickWrapper();
            wrapper.CreateAcquireCtrl();
            wrapper.SetAutoAcquire(true);

            SendAgentMessage("Initialized");

            var isImageReady = false;

            while (true)
            {
                Thread.Sleep(MediumWait);

                // Codes 0 to 4 and 11 throw, and so does any value not listed. Codes 6, 8 and 9
                // are ignored, and 7 sends Armed once. Code 10 sends Armed and Triggered once
                // each, and 5 sends whichever of those is still missing and marks the image ready.
                // Example: a run that goes from 7 straight to 5 sends Armed on 7 and Triggered on
                // 5.
                var imageStatus = wrapper.GetImageStatus();

                switch (imageStatus)
                {
                    case 0:
                        throw new Exception("Schick error. AutoAcquire not supported.");
                    case 1:
                        throw new Exception("No sensors are connected.");
                    case 2:
                        throw new Exception("Schick error. Firmware not loaded.");
                    case 3:
                        throw new Exception("Schick error.  Sensor does not support AutoAcquire.");
                    case 4:
                        throw new Exception("Schick error. Firmware is corrupt or does not support AutoAcquire.");
                    case 7:
                        if (isArmed)
                        {
                            break;
                        }

                        isArmed = true;
                        SendAgentMessage("Armed");
                        break;
                    case 5:
                        if (!isArmed)
                        {
                            isArmed = true;
                            SendAgentMessage("Armed");
                        }

                        if (!isTriggered)
                        {
                            isTriggered = true;
                            SendAgentMessage("Triggered");
                        }
                        
                        isImageReady = true;

                        break;
                    case 10:
                        if (!isArmed)
                        {
                            isArmed = true;
                            SendAgentMessage("Armed");
                        }

                        if (isTriggered)
                        {
                            break;
                        }

                        isTriggered = true;
                        SendAgentMessage("Triggered");
                        break;
                    case 6:
                    case 8:
                    case 9:
                        break;
                    case 11:
                        throw new Exception("Correction files are not available.");
                    default:
                        throw new Exception($"Schick error. Invalid image status: {imageStatus}");
                }

                // Cancellation is checked after the status is handled but before the ready test,
                // so a cancel wins even in the pass where status 5 arrives; auto-acquire is
                // switched off first.
                if (cancellationToken.IsCancellationRequested)
                {
                    wrapper.SetAutoAcquire(false);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (isImageReady)
                {
                    break;
                }
            }

            wrapper.AcquireImage();
            
            var deviceAttributes = wrapper.GetDeviceAttributes();
            // _deviceFilter may still be null here if no SetDeviceFilter message has arrived.
            var image = wrapper.GetImage(_deviceFilter);
            image.Mutate(x => x.Rotate(RotateMode.Rotate270));
            SendAgentMessage("ImageReady", deviceAttributes);
            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Acquires through SironaWrapper sessions. After checking the service and that exactly one
        /// device has a sensor, it starts a session and polls its status every MediumWait. It sends
        /// Armed and Triggered based on the state and fetches new images whenever TotalImages
        /// grows. In single-acquisition mode it stops after the first new image; otherwise it keeps
        /// collecting until cancelled.
        /// </summary>
        private void AcquireSirona(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var sirona = new SironaWrapper();

                if (!sirona.Initialize())
                {
                    throw new Exception("Sirona acquisition service is unavailable.");
                }
                
                SendAgentMessage("Initialized");
                
                var devices = sirona.GetConnectedDevices().Where(d => d.HasSensor).ToArray();
                
                if (devices.Length == 0)
                {
                    throw new Exception("No sensors are connected.");
                }
                
                if (devices.Length > 1)
                {
                    throw new Exception("Multiple sensors are connected.");
                }

                var session = sirona.StartAcquisition(devices[0].DeviceId);

                try
                {
                    var isArmed = false;
                    var isTriggered = false;
                    // Ids of images already sent; they are used to skip those images when the full
                    // list is fetched again.
                    var imageIds = new List<string>();

                    while (true)
                    {
                        Thread.Sleep(MediumWait);

                        var status = sirona.GetAcquisitionStatus(session.SessionId);

                        // The five fault states throw with the state name. Disarmed sends Armed;
                        // Acquiring through Processing send Triggered, plus Armed if it is still
                        // missing. Done and Attached change nothing, and any other state value
                        // throws ArgumentOutOfRangeException.
                        switch (status.State)
                        {
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Error:
                                throw new Exception("Sirona acquisition status: Error");
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.LowBattery:
                                throw new Exception("Sirona acquisition status: LowBattery");
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.InsufficientStorage:
                                throw new Exception("Sirona acquisition status: InsufficientStorage");
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.NoHardware:
                                throw new Exception("Sirona acquisition status: NoHardware");
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.NoSensor:
                                throw new Exception("Sirona acquisition status: NoSensor");
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Disarmed:
                                if (isArmed)
                                {
                                    break;
                                }

                                isArmed = true;
                                SendAgentMessage("Armed");
                                break;
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Acquiring:
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Exposing:
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Transferring:
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Processing:
                                if (!isArmed)
                                {
                                    isArmed = true;
                                    SendAgentMessage("Armed");
                                }

                                if (isTriggered)
                                {
                                    break;
                                }

                                isTriggered = true;
                                SendAgentMessage("Triggered");
                                break;
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Done:
                            case DSIO.Modality.Api.Sdk.Types.V1.AcquisitionStatus.AcquisitionState.Attached:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        // Images are fetched only when the service reports more of them than have
                        // been sent. Example: with two ids recorded and TotalImages at 3, the list
                        // is fetched and only the unseen id is processed.
                        if (status.TotalImages > imageIds.Count)
                        {
                            var images = sirona.GetAllImages(session.SessionId).ToArray();

                            foreach (var i in images)
                            {
                                if (imageIds.Contains(i.Id))
                                {
                                    continue;
                                }

                                imageIds.Add((i.Id));

                                // Both flags are cleared for each image, so the next exposure in
                                // the same session sends Armed and Triggered again.
                                isArmed = false;
                                isTriggered = false;

                                // PixelSizeX is multiplied by 1000, so 0.019 becomes 19.
                                var deviceAttributes = new DeviceAttributes
                                {
                                    PixelSpacing = i.PixelSizeX * 1000,
                                    SerialNumber = i.DeviceInfo.SerialNumber
                                };

                                // The sensor family and the current _deviceFilter go to GetImage
                                // along with the session id and the image id.
                                var image = sirona.GetImage(session.SessionId, i.Id, i.SensorInfo.Family, _deviceFilter);

                                SendAgentMessage("ImageReady", deviceAttributes);

                                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                // These breaks only leave the foreach; the checks after it decide
                                // whether the polling loop ends too.
                                if (cancellationToken.IsCancellationRequested) break;
                                if (parameters.IsSingleAcquisition) break;
                            }

                            // In single mode the polling loop ends once any image has been sent.
                            // In multi mode only cancellation ends it, and the method then throws
                            // OperationCanceledException instead of returning.
                            if (parameters.IsSingleAcquisition && imageIds.Count > 0)
                            {
                                break;
                            }
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                finally
                {
                    // The session is deleted on every exit from the polling, including errors and
                    // cancellation.
                    sirona.DeleteSession(session.SessionId);
                }
            }
            catch (AggregateException e)
            {
                // AggregateException is unwrapped to its innermost exception, as in
                // AcquireDtxStudioBridge.
                throw e.GetBaseException();
            }
        }

        /// <summary>
        /// Starts MAS2W.EXE from the application folder, points it at a temp folder, and watches
        /// that folder for a .nfo file with a matching .bmp. The .nfo is read as INI data to get
        /// the sensor attributes and the path of the 8-bit image. The program is then asked to
        /// close and killed if it does not exit within ProcessCloseWait; the files are deleted
        /// after the image is sent.
        /// </summary>
        private void AcquireSoPix(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The same folder is used on every run and created on first use; any .nfo already
            // present in it is found by the first scan.
            var tempPath = Path.Combine(Path.GetTempPath(), "SoProSoPix");
            
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            // The folder path is quoted so that spaces in the temp path stay within one argument.
            var launchArguments = $"/image_path \"{tempPath}\"";

            var processInfo =
                Process.Start(Path.Combine(
                    System.Windows.Forms.Application.StartupPath, "MAS2W.EXE"), launchArguments);

            // A null process is reported as no sensor, before any progress message is sent.
            if (processInfo == null)
            {
                throw new Exception("No sensors are connected.");
            }

            // The external program handles the exposure itself, so Initialized and Armed are sent
            // together right after it starts.
            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            var triggered = false;

            while (!triggered && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                // Only the top level of the folder is scanned each MediumWait, and a .nfo is taken
                // only when a .bmp with the same base name exists.
                var infFiles = Directory.GetFiles(tempPath, "*.nfo",
                    SearchOption.TopDirectoryOnly);

                foreach (var infFile in infFiles)
                {
                    var bmpFile = Path.ChangeExtension(infFile, ".bmp");

                    if (!File.Exists(bmpFile))
                    {
                        continue;
                    }

                    var parser = new FileIniDataParser();
                    // Waits LongWait once both files are present. If parsing fails, the failure is
                    // only logged; nothing is deleted, so the same file is tried again on the next
                    // scan.
                    Thread.Sleep(LongWait);

                    IniParser.Model.IniData data;

                    try
                    {
                        data = parser.ReadFile(infFile);
                    }
                    catch (Exception)
                    {
                        Program.Logger.LogWarning("Couldn't parse SOPIX data. " + infFile);
                        continue;
                    }

                    // Closing is requested by starting the same program again with /close; the
                    // first process is then waited on and killed after ProcessCloseWait.
                    Process.Start(Path.Combine(System.Windows.Forms.Application.StartupPath, "MAS2W.EXE"),
                        "/close");
                    // Triggered is sent only here, once a complete result has been found, since no
                    // separate exposure event is read from the program.
                    SendAgentMessage("Triggered");

                    if (!processInfo.WaitForExit(ProcessCloseWait))
                    {
                        processInfo.Kill();
                    }

                    // Values come from the SENSOR and ACQUISITION sections. PixelWidth is parsed
                    // with the invariant culture, so a value such as 0.0185 reads the same
                    // whatever the system locale.
                    var deviceAttributes = new SoPixDeviceAttributes
                    {
                        SerialNumber = data["SENSOR"]["Serial"],
                        Size = data["SENSOR"]["Size"],
                        Type = data["SENSOR"]["Type"],
                        Resolution = data["ACQUISITION"]["Resolution"],
                        PixelSpacing = double.Parse(data["ACQUISITION"]["PixelWidth"], CultureInfo.InvariantCulture)
                    };

                    // The image is loaded from the File8 path written in the .nfo, not from the
                    // .bmp whose presence was checked.
                    var image = Image.Load(data["ACQUISITION"]["File8"]);

                    SendAgentMessage("ImageReady", deviceAttributes);

                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                    // Cleanup runs after the image is sent: the .nfo and File8 are deleted, and
                    // File16 only if it exists.
                    File.Delete(infFile);

                    File.Delete(data["ACQUISITION"]["File8"]);

                    if (File.Exists(data["ACQUISITION"]["File16"]))
                    {
                        File.Delete(data["ACQUISITION"]["File16"]);
                    }

                    triggered = true;

                    break;
                }
            }

            // Reaching this point without a result means cancellation; the program is closed the
            // same way and the cancellation is thrown.
            if (triggered)
            {
                return;
            }

            Process.Start(Path.Combine(System.Windows.Forms.Application.StartupPath, "MAS2W.EXE"),
                "/close");

            if (!processInfo.WaitForExit(ProcessCloseWait))
            {
                processInfo.Kill();
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Same flow as AcquireSoPix, but with its own temp folder and the AXAM.EXE program.
        /// </summary>
        private void AcquireSoPixGen2(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tempPath = Path.Combine(Path.GetTempPath(), "SoProSoPixGen2");

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            // AXAM.EXE directly in the application folder is preferred. Otherwise the path in the
            // AXAM subfolder is used even if that file does not exist, in which case Process.Start
            // throws.
            var axamFlatPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "AXAM.EXE");
            var axamSubPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "AXAM", "AXAM.EXE");
            var axamExePath = File.Exists(axamFlatPath) ? axamFlatPath : axamSubPath;

            var launchArguments = $"/image_path \"{tempPath}\"";

            var processInfo = Process.Start(axamExePath, launchArguments);

            if (processInfo == null)
            {
                throw new Exception("No sensors are connected.");
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            var triggered = false;

            while (!triggered && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                var infFiles = Directory.GetFiles(tempPath, "*.nfo", SearchOption.TopDirectoryOnly);

                foreach (var infFile in infFiles)
                {
                    var bmpFile = Path.ChangeExtension(infFile, ".bmp");

                    if (!File.Exists(bmpFile))
                    {
                        continue;
                    }

                    var parser = new FileIniDataParser();
                    Thread.Sleep(LongWait);

                    IniParser.Model.IniData data;

                    try
                    {
                        data = parser.ReadFile(infFile);
                    }
                    catch (Exception)
                    {
                        Program.Logger.LogWarning("Couldn't parse SOPIX data. " + infFile);
                        continue;
                    }

                    // Closing is requested through a second AXAM.EXE start with /close, as in
                    // AcquireSoPix.
                    Process.Start(axamExePath, "/close");
                    SendAgentMessage("Triggered");

                    if (!processInfo.WaitForExit(ProcessCloseWait))
                    {
                        processInfo.Kill();
                    }

                    var deviceAttributes = new SoPixDeviceAttributes
                    {
                        SerialNumber = data["SENSOR"]["Serial"],
                        Size = data["SENSOR"]["Size"],
                        Type = data["SENSOR"]["Type"],
                        Resolution = data["ACQUISITION"]["Resolution"],
                        PixelSpacing = double.Parse(data["ACQUISITION"]["PixelWidth"], CultureInfo.InvariantCulture)
                    };

                    var image = Image.Load(data["ACQUISITION"]["File8"]);

                    SendAgentMessage("ImageReady", deviceAttributes);

                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                    File.Delete(infFile);

                    File.Delete(data["ACQUISITION"]["File8"]);

                    if (File.Exists(data["ACQUISITION"]["File16"]))
                    {
                        File.Delete(data["ACQUISITION"]["File16"]);
                    }

                    triggered = true;

                    break;
                }
            }

            if (triggered)
            {
                return;
            }

            Process.Start(axamExePath, "/close");

            if (!processInfo.WaitForExit(ProcessCloseWait))
            {
                processInfo.Kill();
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Runs the external acquisition process returned by RvgWrapper.AcquireIO, waits for it to
        /// exit, and takes the last acquired DICOM file. If enabled, the DICOM image is first sent
        /// as a 16-bit grayscale PNG. Pixel spacing and model name are read from the file. A second
        /// external process then produces the final image, which is rotated 180 degrees and sent.
        /// </summary>
        private void AcquireCarestreamRvg(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            RvgWrapper.Initialize();

            var acquireIoProcessInfo = RvgWrapper.AcquireIO(parameters);

            // A null process is reported as no sensor.
            if (acquireIoProcessInfo == null)
            {
                throw new Exception("No sensors are connected.");
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            // The exit of the external process is the only sign of a finished exposure; nothing is
            // sent between Armed and the checks below.
            while (!acquireIoProcessInfo.HasExited && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);
            }

            // On cancel the process is asked to close its main window and given ProcessCloseWait
            // to exit; it is killed if it is still running.
            if (cancellationToken.IsCancellationRequested)
            {
                if (!acquireIoProcessInfo.HasExited)
                {
                    acquireIoProcessInfo.CloseMainWindow();
                    acquireIoProcessInfo.WaitForExit(ProcessCloseWait);

                    if (!acquireIoProcessInfo.HasExited)
                    {
                        acquireIoProcessInfo.Kill();
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            // Checked after a normal exit; a failed run is reported with a hint about drivers.
            if (!RvgWrapper.AcquireWasSuccessful())
            {
                throw new Exception("RVG Acquisition service failed. Ensure the necessary drivers are installed for this device.");
            }

            var acquiredImages = RvgWrapper.GetAcquiredImages();

            // If a successful run produced no files, the base class is asked to cancel the task,
            // and the method then throws if the token is now cancelled.
            if (acquiredImages.Length == 0)
            {
                CancelAcquisitionTask();
                cancellationToken.ThrowIfCancellationRequested();
            }

            SendAgentMessage("Triggered");

            // Several files only produce a logged warning; the last entry in the array is the one
            // used.
            if (acquiredImages.Length > 1)
            {
                Program.Logger.LogWarning("RVG acquisition produced multiple files!");
            }

            var lastFileName = acquiredImages[acquiredImages.Length - 1];

            // When enabled, the DICOM pixels are sent before the processed image: the client
            // receives CarestreamDicomReady, followed by the raw PNG bytes through Send.
            if (AgentSettings.SendCarestreamDicom)
            {
                byte[] dicomImageData;

                // The image is rotated 180 degrees, like the processed image below, and encoded as
                // 16-bit grayscale PNG; with debug logging on, a copy is also written to the temp
                // folder.
                using (var dicomImage = BitmapHelper.LoadDicomFromFile(lastFileName))
                {
                    dicomImage.Mutate(x => x.Rotate(RotateMode.Rotate180));

                    if (AgentSettings.EnableDebugLogging)
                    {
                        dicomImage.Save(Path.Combine(Path.GetTempPath(), "CarestreamDicom.png"),
                            new PngEncoder
                            {
                                BitDepth = PngBitDepth.Bit16,
                                ColorType = PngColorType.Grayscale
                            });
                    }

                    using (var memoryStream = new MemoryStream())
                    {
                        dicomImage.Save(memoryStream,
                            new PngEncoder
                            {
                                BitDepth = PngBitDepth.Bit16,
                                ColorType = PngColorType.Grayscale
                            });
                        
                        dicomImageData = memoryStream.ToArray();
                    }
                }

                SendAgentMessage("CarestreamDicomReady");
                Send(dicomImageData);
            }

            var ioSpacingDicomFile = FellowOakDicom.DicomFile.Open(lastFileName);
            
            // Takes the first ImagerPixelSpacing value times 1000, or 0 when the tag is absent.
            // Example: 0.0185 becomes 18.5.
            var ioPixelSpacing = ioSpacingDicomFile.Dataset.GetValueOrDefault(FellowOakDicom.DicomTag.ImagerPixelSpacing, 0, 0.0d) * 1000;
            
            // The model name, or an empty string, is passed on to the processing step.
            var ioModelName = ioSpacingDicomFile.Dataset.GetSingleValueOrDefault(FellowOakDicom.DicomTag.ManufacturerModelName, string.Empty);
            
            // The presentation file name is the DICOM file name with .pres.xml appended, so
            // img.dcm becomes img.dcm.pres.xml. ProcessImage returns the output path through
            // resultFile.
            var presFile = $"{lastFileName}.pres.xml";

            var resultImageProcessRunInfo = RvgWrapper.ProcessImage(lastFileName, presFile, ioModelName, out var resultFile);

            if (resultImageProcessRunInfo == null)
            {
                throw new Exception(
                    "An error occurred during acquisition. Could not start RVG processing process.");
            }

            // Waits up to TimeoutWait milliseconds for the processing process, checking every
            // MediumWait, and throws if it is still running after that.
            var startTime = DateTime.Now;

            while (!resultImageProcessRunInfo.HasExited && DateTime.Now - startTime < TimeSpan.FromMilliseconds(TimeoutWait))
            {
                Thread.Sleep(MediumWait);
            }

            if (!resultImageProcessRunInfo.HasExited)
            {
                throw new Exception(
                    "An error occurred during acquisition. RVG processing process did not complete.");
            }

            // The processed result is loaded from resultFile and rotated 180 degrees.
            var image = Image.Load(resultFile);
            image.Mutate(x => x.Rotate(RotateMode.Rotate180));

            if (AgentSettings.EnableDebugLogging)
            {
                image.Save(Path.Combine(Path.GetTempPath(), "CarestreamFinished.png"), new PngEncoder {BitDepth = PngBitDepth.Bit8, ColorType = PngColorType.Grayscale});
            }

            // Only pixel spacing is reported; no serial number is read on this path.
            var deviceAttributes = new DeviceAttributes {PixelSpacing = ioPixelSpacing};
            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Acquires through ClearVisionWrapper. It selects the device, then polls GetStatus every
        /// MediumWait until IsImageReady. The capture command is sent once the sensor is being
        /// detected, and Armed and Triggered are reported once each. The device is closed on both
        /// the cancel and the success path.
        /// </summary>
        private void AcquireClearVision(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var wrapper = new ClearVisionWrapper();

            // NO_DEVICES_ARE_PRESENT and COMMUNICATION_ERROR are both reported as no sensor; any
            // other non-success code is reported with its name.
            var deviceList = wrapper.SelectDevice();
            if (deviceList != Progeny.SDK.ProgenyLibraryErrorCode.SUCCESS)
            {
                if (deviceList == Progeny.SDK.ProgenyLibraryErrorCode.NO_DEVICES_ARE_PRESENT || deviceList == Progeny.SDK.ProgenyLibraryErrorCode.COMMUNICATION_ERROR)
                {
                    throw new Exception("No sensors are connected.");
                }

                throw new Exception($"Error returned from SelectDevice: {deviceList}.");
            }

            SendAgentMessage("Initialized");

            var sentCapture = false;
            var armed = false;
            var triggered = false;

            // The first status is read before the loop and each later one after the sleep, so an
            // image that is already ready is noticed without an extra wait.
            var status = wrapper.GetStatus();

            while (!cancellationToken.IsCancellationRequested)
            {
                switch (status)
                {
                    // A missing or bad license is reported with the no-sensor message.
                    case Progeny.SDK.Filters.DeviceStatusType.LICENSE_MISSING_OR_BAD:
                        throw new Exception("No sensors are connected.");
                    case Progeny.SDK.Filters.DeviceStatusType.CORRECTION_FILES_MISSING:
                        throw new Exception("Correction files are not available.");
                    // SendCapture is sent only the first time the sensor is detected; sentCapture
                    // also tells the cancel path whether there is a capture to cancel.
                    case Progeny.SDK.Filters.DeviceStatusType.DETECTING_SENSOR:
                        if (!sentCapture)
                        {
                            sentCapture = true;
                            deviceList = wrapper.SendCapture();

                            if (deviceList != Progeny.SDK.ProgenyLibraryErrorCode.SUCCESS)
                            {
                                throw new Exception($"Error returned from SelectDevice: {deviceList}.");
                            }
                        }

                        break;
                    case Progeny.SDK.Filters.DeviceStatusType.READY_FOR_EXPOSURE:
                        if (!armed)
                        {
                            armed = true;
                            SendAgentMessage("Armed");
                        }

                        break;
                    case Progeny.SDK.Filters.DeviceStatusType.XRAY_DETECTED:
                        if (!triggered)
                        {
                            triggered = true;
                            SendAgentMessage("Triggered");
                        }

                        break;
                    case Progeny.SDK.Filters.DeviceStatusType.ACQUIRING:
                    case Progeny.SDK.Filters.DeviceStatusType.READING_SENSOR:
                    case Progeny.SDK.Filters.DeviceStatusType.PROCESSING_IMAGE:
                        break;
                }

                // IsImageReady ends the loop whatever the last status was; statuses not named in
                // the switch are ignored.
                if (wrapper.IsImageReady)
                {
                    break;
                }

                Thread.Sleep(MediumWait);

                status = wrapper.GetStatus();
            }

            if (cancellationToken.IsCancellationRequested)
            {
                if (sentCapture)
                {
                    wrapper.SendCancelCapture();
                }

                wrapper.CurrentDeviceClose();

                cancellationToken.ThrowIfCancellationRequested();
            }

            // The device is closed before SerialNumber and Image are read from the wrapper.
            wrapper.CurrentDeviceClose();

            var deviceAttributes = new DeviceAttributes {SerialNumber = wrapper.SerialNumber};
            var image = wrapper.Image;

            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Talks to the sensor through IO_API USB calls. It opens the device and pipe and reads the
        /// sensor information to build the serial. The blocking acquisition then runs on a
        /// background thread while this thread watches for cancellation; if that call fails, a
        /// correction-image call is tried the same way. The length of the raw reply picks the
        /// sensor size, and the 16-bit pixels are calibrated if a file exists, auto-exposed with a
        /// mask, cut to 8 bits without the top and bottom three rows, inverted and gamma-corrected.
        /// </summary>
        private void AcquireHamamatsu(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An invalid handle from the open call is reported as no sensor.
            var deviceHandle = IO_API.USB_OpenDevice(0x4400);

            if (deviceHandle == IO_API.INVALID_HANDLE_VALUE)
            {
                throw new Exception("No sensors are connected.");
            }

            if (IO_API.USB_OpenPipe(deviceHandle) == IO_API.INVALID_HANDLE_VALUE)
            {
                throw new Exception("Could not open USB pipe.");
            }

            SendAgentMessage("Initialized");

            var unitIntegration = new IO_API.UnitIntegrationParameter
            {
                Xray_Incident_Threshold = 440,
                Xray_Integration_End_Threshold = 437,
                Integration_Time = 1
            };

            var success = IO_API.HPK_GetSensorInformation(deviceHandle, ref unitIntegration, out var unitSenseInfo);

            if (success != 0)
            {
                throw new Exception($"HPK_GetSensorInformation returned: {success}");
            }

            // The serial string is Sensor_Type as two hex digits followed by Lot_Serial_No as
            // four. Example: 0x1A and 0x03F2 give 1A03F2, which also names the calibration file
            // SN1A03F2.CAL.
            var serialNumberString = unitSenseInfo.Sensor_Type.ToString("X2") +
                                     unitSenseInfo.Lot_Serial_No.ToString("X4");

            if (cancellationToken.IsCancellationRequested)
            {
                IO_API.USB_CloseDevice(deviceHandle);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The integration settings come from AgentSettings; Mode is changed to 8 only for the
            // forced-trigger call on the cancel paths.
            var xrayImage = new IO_API.UnitXrayImage
            {
                Mode = 2,
                IntegParam =
                {
                    Xray_Incident_Threshold = (ushort) AgentSettings.HamamatsuIncidentThreshold,
                    Xray_Integration_End_Threshold = (ushort) AgentSettings.HamamatsuIntegrationEndThreshold,
                    Integration_Time = AgentSettings.HamamatsuIntegrationTime
                }
            };

            // Large enough for the bigger of the two expected replies: 1300 x 1706 x 2 + 16 =
            // 4,435,616 bytes.
            var dataResponseBuffer = new byte[4450000];
            var SensorStatus = new byte[2];
            uint bufferLength = 0;

            // The acquisition call blocks, so it runs on a background thread. Its return value is
            // written into success, and the same call fills the buffer and bufferLength.
            var backgroundThread = new Thread(() =>
                success = IO_API.HPK_SimpleImageAcquisition(deviceHandle, dataResponseBuffer, out bufferLength,
                    SensorStatus))
            {
                IsBackground = true
            };
            backgroundThread.Start();

            SendAgentMessage("Armed");

            // Joining in ShortWait slices lets the wait end either when the thread finishes or
            // when cancellation is requested; once the thread has ended, success holds its result.
            while (backgroundThread.IsAlive && !cancellationToken.IsCancellationRequested)
            {
                backgroundThread.Join(ShortWait);
            }

            // On cancel, the bulk pipe is aborted and a forced trigger reads a dummy frame into
            // the buffer. The worker thread is then aborted and the device closed before
            // OperationCanceledException is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                IO_API.HPK_AbortBulkPipe(deviceHandle);
                xrayImage.Mode = 8;

                IO_API.HPK_ForceTrigAndGetDummy(deviceHandle, dataResponseBuffer, out bufferLength, ref xrayImage);
                backgroundThread.Abort();

                IO_API.USB_CloseDevice(deviceHandle);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A non-zero result from the acquisition is followed by HPK_GetXrayCorrectionImage
            // into the same buffer, run and cancelled the same way; its result replaces success.
            if (success != 0)
            {
                var correctionImageThread = new Thread(() => 
                    success = IO_API.HPK_GetXrayCorrectionImage(deviceHandle, dataResponseBuffer, out bufferLength,
                        ref xrayImage))
                {
                    IsBackground = true
                };
                
                correctionImageThread.Start();
                
                while (correctionImageThread.IsAlive && !cancellationToken.IsCancellationRequested)
                {
                    correctionImageThread.Join(ShortWait);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    IO_API.HPK_AbortBulkPipe(deviceHandle);
                    xrayImage.Mode = 8;
                    IO_API.HPK_ForceTrigAndGetDummy(deviceHandle, dataResponseBuffer, out bufferLength, ref xrayImage);
                    correctionImageThread.Abort();
                    IO_API.USB_CloseDevice(deviceHandle);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }


            // The device is closed and an exception thrown only when both calls have failed.
            if (success != 0)
            {
                IO_API.USB_CloseDevice(deviceHandle);
                throw new Exception($"HPK_SimpleImageAcquisition failed & HPK_GetXrayCorrectionImage returned: {success}");
            }

            SendAgentMessage("Triggered");

            IO_API.USB_CloseDevice(deviceHandle);

            int width;
            int height;
            PointF[] cornerA;
            PointF[] cornerB;

            // The reply length identifies the sensor: 1000 x 1506 pixels at two bytes plus 16 is
            // 3,012,016 bytes, and 1300 x 1706 gives 4,435,616. Any other length throws. Each size
            // has its own pair of triangles covering the top corners of the mask.
            if (bufferLength == 1000u * 1506u * 2u + 16u)
            {
                width = 1000;
                height = 1506;
                cornerA = new PointF[]
                {
                    new PointF(0f, 118f), new PointF(0f, 0f),
                    new PointF(118f, 0f)
                };
                cornerB = new PointF[]
                {
                    new PointF(1000f, 119f), new PointF(1000f, 0f),
                    new PointF(1000f - 119f, 0f)
                };
            }
            else if (bufferLength == 1300u * 1706u * 2u + 16u)
            {
                width = 1300;
                height = 1706;
                cornerA = new PointF[]
                {
                    new PointF(0f, 273f), new PointF(0f, 0f),
                    new PointF(273f, 0f)
                };
                cornerB = new PointF[]
                {
                    new PointF(1300f, 274f), new PointF(1300f, 0f),
                    new PointF(1300f - 274f, 0f)
                };
            }
            else
            {
                throw new Exception($"Invalid buffer length: {bufferLength}");
            }

            var sensorImageData = new byte[width * height * 2];
            // Pixel data starts 14 bytes into the reply, and exactly width x height x 2 bytes are
            // copied.
            Array.Copy(dataResponseBuffer, 14, sensorImageData, 0, sensorImageData.Length);
            
            var tempPointer = IntPtr.Zero;
            var calPointer = IntPtr.Zero;

            try
            {
                tempPointer = Marshal.AllocHGlobal(sensorImageData.Length);
                
                Marshal.Copy(sensorImageData, 0, tempPointer, sensorImageData.Length);
                
                // Calibration is applied only when SN<serial>.CAL exists in the configured folder;
                // otherwise the raw pixels go straight to auto-exposure.
                var calFile = Path.Combine(AgentSettings.HamamatsuCorrectionPath, $"SN{serialNumberString}.CAL");
                
                if (File.Exists(calFile))
                {
                    var calData = File.ReadAllBytes(calFile);
                
                    try
                    {
                        calPointer = Marshal.AllocHGlobal(calData.Length);
                    
                        Marshal.Copy(calData, 0, calPointer, calData.Length);

                        // Each 16-bit pixel is multiplied by the matching 16-bit calibration
                        // value, read from 14 bytes into the file, then divided by 1000 and
                        // clamped to 0..65535. Example: pixel 2000 with factor 1100 becomes 2200,
                        // while pixel 60000 with factor 1200 gives 72000 and is clamped to 65535.
                        // The file must hold at least width x height values after that offset.
                        unsafe
                        {
                            var pixels = (ushort*) (void*) tempPointer;
                            var calibration = (ushort*) (void*) (calPointer + 14);

                            for (var i = 0; i < width * height; i++)
                            {
                                pixels[i] = (ushort) Math.Max(0,
                                    Math.Min(ushort.MaxValue, pixels[i] * calibration[i] / 1000d));
                            }
                        }
                    }
                    finally
                    {
                        if (calPointer != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(calPointer);
                        }
                    }
                }

                // The mask marks the top and bottom three rows and the two top-corner triangles in
                // white. AutoExposure.Apply receives it along with the 16-bit buffer, and the
                // result is then copied back from tempPointer into sensorImageData.
                using (var mask = new Image<L8>(width, height))
                {
                    mask.Mutate(x => x.Fill(Color.White, new RectangleF(0, 0, width, 3))
                        .Fill(Color.White, new RectangleF(0, height - 3, width, 3))
                        .FillPolygon(Color.White, cornerA)
                        .FillPolygon(Color.White, cornerB));
                    
                    AutoExposure.Apply(tempPointer, mask, width, height, true);
                }

                Marshal.Copy(tempPointer, sensorImageData, 0, sensorImageData.Length);

            }
            finally
            {
                if (tempPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tempPointer);
                }
            }

            // The 8-bit image drops three rows at the top and three at the bottom, the same rows
            // the mask covers. start skips three rows of two-byte pixels, which is 6000 bytes for
            // a width of 1000. Each kept pixel is the second byte of its sample, inverted as 255
            // minus the value.
            var imageData = new byte[width * (height - 6)];
            var start = width * 3 * 2;
            
            for (var i = 0; i < imageData.Length; i++)
            {
                imageData[i] = sensorImageData[start + i * 2 + 1];
                imageData[i] = (byte) (255 - imageData[i]);
            }

            var image = Image.LoadPixelData<L8>(imageData, width, height - 6);
            // The gamma setting is stored as a percentage, so 120 gives 1.2.
            ImageUtility.Imaging.Gamma(image, (double) AgentSettings.HamamatsuGamma / 100);

            var deviceAttributes = new DeviceAttributes {SerialNumber = serialNumberString};

            SendAgentMessage("ImageReady", deviceAttributes);
            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Drives the e2vWrapper native API step by step. It searches for one device, opens it,
        /// reads the device info and writes a parameter block chosen by sensor type. It then reads
        /// the sensor info and serial, loads the correction file unless disabled, arms, waits for
        /// an image, reads the image file and closes. Each return code goes through
        /// ThrowSensorExceptionForRetCode, and once the device is open the catch blocks close it
        /// before rethrowing.
        /// </summary>
        private void AcquireE2V(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var ret = 0;

            var hDevice = IntPtr.Zero;

            var devInfo = new e2vWrapper.XRay_DEVICE_INFO();
            var deviceCount = 1;
            // Room for one device path; deviceCount goes in as 1 and comes back with the number of
            // devices found.
            var pcDevice = Marshal.AllocHGlobal(e2vWrapper.MAX_PATH * deviceCount);
            try
            {
                var dwBufSize = (uint) (e2vWrapper.MAX_PATH + 1);

                ret = e2vWrapper.NativeMethods.XRay_SearchDevices(pcDevice, ref deviceCount, dwBufSize);

                // A return of 0 with last error -3 is mapped to the multiple-sensors message
                // before the generic check runs.
                if (ret == 0 && e2vWrapper.NativeMethods.XRay_GetLastError() == -3)
                {
                    throw new Exception("Multiple sensors are connected.");
                }

                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_SearchDevices), IntPtr.Zero);

                if (deviceCount == 0)
                {
                    throw new Exception("No sensors are connected.");
                }

                // The first device path in the buffer is read as an ANSI string and used for both
                // the open call and the device-info call.
                var sDevice = Marshal.PtrToStringAnsi(pcDevice);
                
                ret = e2vWrapper.NativeMethods.XRay_OpenDevice(sDevice, ref hDevice);

                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_OpenDevice), hDevice);

                ret = e2vWrapper.NativeMethods.XRay_GetDeviceInfo(sDevice, ref devInfo);
                
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_GetDeviceInfo), hDevice);
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(pcDevice);
            }

            bool bBinningMode;
            var pXRay_PARAM = IntPtr.Zero;
            try
            {
                // eDemoniac600 sensors take the size-one settings and the 600 parameter struct;
                // any other type takes the size-two settings and the 900 struct. Binning is
                // written as 1 or 0.
                if (devInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac600)
                {
                    bBinningMode = AgentSettings.e2vSizeOneSensorBinning;

                    var sizeOneSensorParameters = new e2vWrapper.XRay_PARAM_DEMONIAC_600
                    {
                        nAutoRearm = 0,
                        nBiningMode = bBinningMode ? 1 : 0,
                        nChainOffsetSelection = 0,
                        nGain = AgentSettings.e2vSizeOneSensorGain,
                        nIntegerMode = 0,
                        nIntegrationTime = AgentSettings.e2vSizeOneSensorIntegrationTime,
                        nManualChainOffset = 0,
                        nTriggeringLevel = AgentSettings.e2vSizeOneTriggeringLevel,
                        nTriggerMode = 0
                    };

                    // The struct is copied into unmanaged memory sized to fit it; the finally
                    // below destroys and frees that memory, using the same choice of type.
                    pXRay_PARAM = Marshal.AllocHGlobal(Marshal.SizeOf(sizeOneSensorParameters));
                    Marshal.StructureToPtr(sizeOneSensorParameters, pXRay_PARAM, false);
                }
                else
                {
                    bBinningMode = AgentSettings.e2vSizeTwoSensorBinning;
                    var sizeTwoSensorParameters = new e2vWrapper.XRay_PARAM_DEMONIAC_900
                    {
                        nAutoRearm = 0,
                        nBiningMode = bBinningMode ? 1 : 0,
                        nChainOffsetSelection = 0,
                        nGain = AgentSettings.e2vSizeTwoSensorGain,
                        nIntegerMode = 0,
                        nIntegrationTime = AgentSettings.e2vSizeTwoSensorIntegrationTime,
                        nManualChainOffset = 0,
                        nTriggeringLevel = AgentSettings.e2vSizeTwoTriggeringLevel,
                        nTriggerMode = 0
                    };

                    pXRay_PARAM = Marshal.AllocHGlobal(Marshal.SizeOf(sizeTwoSensorParameters));
                    Marshal.StructureToPtr(sizeTwoSensorParameters, pXRay_PARAM, false);
                }

                ret = e2vWrapper.NativeMethods.XRay_SetParameters(hDevice, pXRay_PARAM, devInfo.eSensorType);
                
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_SetParameters), hDevice);
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }
            finally
            {
                Marshal.DestroyStructure(pXRay_PARAM, devInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac600
                    ? typeof(e2vWrapper.XRay_PARAM_DEMONIAC_600)
                    : typeof(e2vWrapper.XRay_PARAM_DEMONIAC_900));

                Marshal.FreeHGlobal(pXRay_PARAM);
            }

            var XRay_sensorinfo = new e2vWrapper.XRay_SENSOR_INFO();
            uint serialNumber;
            try
            {
                ret = e2vWrapper.NativeMethods.XRay_GetSensorInfo(hDevice, ref XRay_sensorinfo);
                
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_GetSensorInfo), hDevice);

                // The numeric serial names the correction file and is reported as the serial
                // number.
                serialNumber = e2vWrapper.GetE2VSerial(XRay_sensorinfo.pcSerialNumber);

                // Unless calibration is switched off, <serial>.raw must exist in the correction
                // folder. Example: serial 12345 gives 12345.raw; ChangeExtension adds the
                // extension because the name has none.
                if (!AgentSettings.e2vDoNotUseCalibration)
                {
                    var fileName = Path.Combine(AgentSettings.e2vCorrectionPath,
                        serialNumber.ToString(CultureInfo.InvariantCulture));

                    fileName = Path.ChangeExtension(fileName, ".raw");

                    if (!File.Exists(fileName))
                    {
                        throw new Exception("Correction files are not available.");
                    }

                    ret = e2vWrapper.NativeMethods.XRay_LoadCorrectionImageFile(hDevice, fileName);

                    e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_LoadCorrectionImageFile), hDevice);
                }
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }

            SendAgentMessage("Initialized");

            try
            {
                // Armed is sent only after the arm call has succeeded.
                ret = e2vWrapper.NativeMethods.XRay_ArmDevice(hDevice, 0);
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, "XRay_ArmDevice", hDevice);
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }

            SendAgentMessage("Armed");

            try
            {
                do
                {
                    // Waits for the image in slices, passing 200 to each call. A return of 0 with
                    // last error -13 just loops again, while a 0 with any other last error is
                    // thrown. The loop ends on a non-zero return or on cancellation.
                    ret = e2vWrapper.NativeMethods.XRay_WaitForImage(hDevice, 200);

                    if (ret == 0 && e2vWrapper.NativeMethods.XRay_GetLastError() != -13)
                    {
                        e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_WaitForImage), hDevice);
                    }
                } while (ret == 0 && !cancellationToken.IsCancellationRequested);
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_DisarmDevice(hDevice);
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }

            // On cancel the device is disarmed and closed, each step checked, before
            // OperationCanceledException is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                ret = e2vWrapper.NativeMethods.XRay_DisarmDevice(hDevice);
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_DisarmDevice), hDevice);

                ret = e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_CloseDevice), hDevice);

                cancellationToken.ThrowIfCancellationRequested();
            }

            SendAgentMessage("Triggered");

            var size = 0;

            try
            {
                // The image size is queried first, and the buffer is allocated to match it.
                ret = e2vWrapper.NativeMethods.XRay_GetImageFileSize(hDevice, ref size);
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_GetImageFileSize), hDevice);
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }

            var pcImageFile = Marshal.AllocHGlobal(size);
            var sensorImageData = new byte[size];

            try
            {
                ret = e2vWrapper.NativeMethods.XRay_GetImageFile(hDevice, pcImageFile, size, IntPtr.Zero, 0);
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_GetImageFile), hDevice);

                // The device is closed as soon as the image file is in the buffer; the remaining
                // steps work on the buffer only.
                ret = e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                e2vWrapper.ThrowSensorExceptionForRetCode(ret, nameof(e2vWrapper.NativeMethods.XRay_CloseDevice), hDevice);

                // The wrapper builds the mask from the sensor type, size and binning;
                // AutoExposure.Apply works on the unmanaged buffer before it is copied to the
                // managed array.
                using (var mask =
                    e2vWrapper.CreateSensorMask(devInfo.eSensorType, XRay_sensorinfo.usWidth,
                        XRay_sensorinfo.usHeight, bBinningMode))
                {
                    AutoExposure.Apply(pcImageFile, mask, XRay_sensorinfo.usWidth, XRay_sensorinfo.usHeight, true);
                }

                Marshal.Copy(pcImageFile, sensorImageData, 0, sensorImageData.Length);
            }
            catch
            {
                if (hDevice != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(hDevice);
                }

                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(pcImageFile);
            }

            // Each pixel keeps the second byte of its two-byte sample and is inverted. Example: a
            // second byte of 40 becomes 215.
            var imageData = new byte[XRay_sensorinfo.usWidth * XRay_sensorinfo.usHeight];

            for (var i = 0; i < imageData.Length; i++)
            {
                imageData[i] = sensorImageData[i * 2 + 1];
                imageData[i] = (byte) (255 - imageData[i]);
            }

            var image = Image.LoadPixelData<L8>(imageData, XRay_sensorinfo.usWidth, XRay_sensorinfo.usHeight);
            // With eDemoniac900 and the rotate setting on, only a vertical flip is applied.
            // Otherwise the image is rotated 180 degrees and flipped vertically, which together
            // equal a horizontal flip.
            if (devInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac900 && AgentSettings.e2vSizeTwoRotate180)
            {
                image.Mutate(x => x.Flip(FlipMode.Vertical));
            }
            else
            {
                image.Mutate(x => x.RotateFlip(RotateMode.Rotate180, FlipMode.Vertical));
            }

            // The gamma settings are percentages, so a value of 90 gives 0.9.
            ImageUtility.Imaging.Gamma(image,
                devInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac600
                    ? (double) AgentSettings.e2vSizeOneSensorGamma / 100
                    : (double) AgentSettings.e2vSizeTwoSensorGamma / 100);

            // Binning is read from settings again to choose the pixel spacing: 38 when binned, 19
            // otherwise.
            bBinningMode = devInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac600
                ? AgentSettings.e2vSizeOneSensorBinning
                : AgentSettings.e2vSizeTwoSensorBinning;

            var deviceAttributes = new DeviceAttributes
            {
                SerialNumber = serialNumber.ToString(CultureInfo.InvariantCulture),
                PixelSpacing = bBinningMode ? 38 : 19
            };

            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Drives OwandyLib: open, wait for sensor state 2, wait for an available image, read the
        /// DIB, then close. Each wait polls every LongWait.
        /// </summary>
        private void AcquireOwandy(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A return of 0 from the open call is treated as failure.
            var ret = OwandyLib.XRaySensorOpen(IntPtr.Zero);

            if (ret == 0)
            {
                throw new Exception($"XraySensorOpen returned an error: {ret}");
            }

            SendAgentMessage("Initialized");

            var startTime = DateTime.Now;

            // State polling ends on state 2 or once TimeoutWait milliseconds have passed since the
            // loop started; on cancel the sensor is closed first. Any other final state is
            // reported with its value.
            do
            {
                Thread.Sleep(LongWait);
                ret = OwandyLib.XRaySensorGetSensorState();

                if (cancellationToken.IsCancellationRequested)
                {
                    OwandyLib.XRaySensorClose();
                    cancellationToken.ThrowIfCancellationRequested();
                }
            } while (ret != 2 && DateTime.Now - startTime < TimeSpan.FromMilliseconds(TimeoutWait));

            if (ret != 2)
            {
                throw new Exception($"Error in XraySensorGetSensorState: {ret}");
            }

            SendAgentMessage("Armed");

            // Polls until an image is available, and on cancel closes the sensor before throwing.
            do
            {
                Thread.Sleep(LongWait);
                ret = OwandyLib.XRaySensorIsImageAvailable();
            } while (ret != 1 && !cancellationToken.IsCancellationRequested);

            if (cancellationToken.IsCancellationRequested)
            {
                OwandyLib.XRaySensorClose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            SendAgentMessage("Triggered");

            // The DIB bytes are turned into an image before the close call; a 0 from close is
            // still treated as an error even though the image is in hand.
            var imageBytes = OwandyLib.XRaySensorGetDIB();
            var image = Win32.BitmapInfoHeader.DibToImage(imageBytes);

            ret = OwandyLib.XRaySensorClose();

            if (ret == 0)
            {
                throw new Exception("An error has occurred with XRaySensorClose");
            }

            // No serial or pixel spacing is read here, so the attributes are empty.
            SendAgentMessage("ImageReady", new DeviceAttributes());

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Drives DCAirWrapper. It loads the library and opens the device, waits for the sensor to
        /// be docked or ready, and may re-download the last image from a docked sensor. It then
        /// waits for a new image id and fetches a preview and the final image.
        /// AgentSettings.DCAirLastImageDownloaded records across runs whether the last image was
        /// already delivered.
        /// </summary>
        private void AcquireDCAir(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            DCAirWrapper.InitializeLibrary();

            SendAgentMessage("Initialized");

            DCAirWrapper.OpenDevice();

            DCAirWrapper.athlos_DeviceStatus status;
            var startTime = DateTime.Now;

            // Waits until the state is docked or ready, or until TimeoutWait milliseconds have
            // passed; on cancel the device is closed and the library freed before throwing.
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    DCAirWrapper.CloseDeviceAndFreeLibrary();

                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(LongWait);

                status = DCAirWrapper.GetDeviceStatus();
            } while (status.state != DCAirWrapper.athlos_DeviceState.ATHLOS_DEV_SENSOR_DOCKED &&
                     status.state != DCAirWrapper.athlos_DeviceState.ATHLOS_DEV_SENSOR_READY &&
                     DateTime.Now - startTime < TimeSpan.FromMilliseconds(TimeoutWait));

            // A docked sensor is accepted only when the last image has not been delivered. If
            // DownloadImage then returns true, the run continues as Armed; otherwise the docked
            // state is an error. Example: after a run that failed between Triggered and the end,
            // the flag is false, so the next start with a docked sensor tries the download.
            if (status.state == DCAirWrapper.athlos_DeviceState.ATHLOS_DEV_SENSOR_DOCKED)
            {
                if (!AgentSettings.DCAirLastImageDownloaded)
                {
                    if (DCAirWrapper.DownloadImage())
                    {
                        SendAgentMessage("Armed");
                    }
                    else
                    {
                        DCAirWrapper.CloseDeviceAndFreeLibrary();

                        throw new Exception(
                            "Sensor is docked and doesn't contain any previous images. Un-dock sensor and try again!");
                    }
                }
                else
                {
                    DCAirWrapper.CloseDeviceAndFreeLibrary();

                    throw new Exception("Sensor is docked. Un-dock sensor and try again!");
                }
            }
            else if (status.state == DCAirWrapper.athlos_DeviceState.ATHLOS_DEV_SENSOR_READY)
            {
                SendAgentMessage("Armed");
            }
            else
            {
                // Neither accepted state was reached within the timeout.
                DCAirWrapper.CloseDeviceAndFreeLibrary();

                throw new Exception("Athlos sensor never became ready!");
            }

            // An image id of -1 means no image yet; polling continues every LongWait until an id
            // appears or cancellation is requested.
            do
            {
                Thread.Sleep(LongWait);

                status = DCAirWrapper.GetDeviceStatus();
            } while (status.last_image_id == -1 && !cancellationToken.IsCancellationRequested);

            if (cancellationToken.IsCancellationRequested)
            {
                DCAirWrapper.CloseDeviceAndFreeLibrary();
                cancellationToken.ThrowIfCancellationRequested();
            }
            
            // The flag is cleared here and set again only after the image has been sent, so a
            // failure in between leaves it false for the next run.
            AgentSettings.DCAirLastImageDownloaded = false;
            SendAgentMessage("Triggered");

            Image image;
            var previewReady = false;

            // GetImage is asked for a preview until one arrives, then for the final image. A
            // preview is sent as PreviewReady plus SendPreviewImage, and image is reset to null so
            // the loop continues; a non-preview image ends the loop. Example: null, then a
            // preview, then the final image gives one preview and one final image, while a final
            // image that comes first ends the loop with no preview.
            do
            {
                Thread.Sleep(LongWait);
                image = DCAirWrapper.GetImage(!previewReady, out var isPreview);

                if (image == null || !isPreview)
                {
                    continue;
                }

                var previewImage = image;

                image = null;

                SendAgentMessage("PreviewReady");

                SendPreviewImage(previewImage, parameters.Category);

                previewReady = true;
            } while (image == null);

            DCAirWrapper.CloseDeviceAndFreeLibrary();

            // The serial comes from the native string pointer in the last status read; pixel
            // spacing is fixed at 26.
            SendAgentMessage("ImageReady", new DeviceAttributes
            {
                SerialNumber = Marshal.PtrToStringAnsi(status.sensor_serial_number),
                PixelSpacing = 26
            });

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);

            AgentSettings.DCAirLastImageDownloaded = true;
        }

        /// <summary>
        /// Drives BAEWrapper using the device name. It initializes, enumerates and arms, then waits
        /// for ready, X-ray and image while watching the wrapper's error flags. Each error flag
        /// disarms before throwing, and Free runs in the finally block once enumeration has
        /// started.
        /// </summary>
        private void AcquireBAE(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var wrapper = new BAEWrapper();
            wrapper.Initialize(parameters.Name);

            SendAgentMessage("Initialized");

            try
            {
                wrapper.EnumerateDevices();

                // Exactly one device is required; zero and more than one device give different
                // messages.
                if (wrapper.DeviceList.Length != 1)
                {
                    if (wrapper.DeviceList.Length == 0)
                        throw new Exception("No sensors are connected.");

                    if (wrapper.DeviceList.Length > 1)
                        throw new Exception("Multiple sensors are connected.");
                }

                wrapper.ArmDevices(parameters.Name);

                // The ready wait ends on XrayReady or on either error flag; it is the only wait
                // that also watches CorrectionFilesError.
                while (!wrapper.XrayReady && !wrapper.CorrectionFilesError && !wrapper.HardwareError)
                    Thread.Sleep(MediumWait);

                if (wrapper.CorrectionFilesError)
                {
                    wrapper.DisarmDevices();
                    throw new Exception("Correction files are not available.");
                }

                if (wrapper.HardwareError)
                {
                    wrapper.DisarmDevices();
                    throw new Exception("Hardware error.");
                }

                SendAgentMessage("Armed");

                // This is the one wait that watches the cancellation token, and it disarms before
                // throwing.
                while (!wrapper.XrayDetected && !wrapper.HardwareError)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        wrapper.DisarmDevices();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    Thread.Sleep(MediumWait);
                }

                if (wrapper.HardwareError)
                {
                    wrapper.DisarmDevices();
                    throw new Exception("Hardware error.");
                }

                SendAgentMessage("Triggered");

                while (!wrapper.ImageReady && !wrapper.HardwareError)
                    Thread.Sleep(MediumWait);

                if (wrapper.HardwareError)
                {
                    wrapper.DisarmDevices();
                    throw new Exception("Hardware error.");
                }

                // Image, serial and spacing are read before the devices are disarmed.
                var image = wrapper.TransferImage();
                var serial = wrapper.GetSerialNumber();
                var pixelSpacing = wrapper.GetPixelSpacing();

                wrapper.DisarmDevices();

                var attributes = new DeviceAttributes {SerialNumber = serial, PixelSpacing = pixelSpacing};

                SendAgentMessage("ImageReady", attributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            finally
            {
                wrapper.Free();
            }
        }

        /// <summary>
        /// Drives the Jazz SDK through NativeMethods. It initializes, resets JazzWrapper's flags,
        /// registers its event callback and connects to the local server. With exactly one sensor,
        /// it sets one-shot arming and polls until armed. It then waits on the callback flags for
        /// trigger and image before reading and post-processing the image. Cancellation during any
        /// of these waits disarms, disconnects and closes before throwing.
        /// </summary>
        private void AcquireJazzSolo(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var retcode = NativeMethods.Jazz_Initialize(JazzSDKTypes.LogLevel.INFO_LEVEL);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                throw new Exception("Jazz_Initialize Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            // The reset comes before the callback is registered and before JazzWrapper.IsTriggered
            // and IsImageReady are polled below.
            JazzWrapper.ResetProperties();

            retcode = NativeMethods.Jazz_SetGlobalEventCallback(JazzWrapper.MyEventDelegate);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                throw new Exception("Jazz_SetGlobalEventCallback Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            // Connects to the server on the local machine, port 27115.
            retcode = NativeMethods.Jazz_ServerConnect("127.0.0.1", 27115);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                throw new Exception("Jazz_ServerConnect Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            SendAgentMessage("Initialized");

            var deviceCount = 0u;
            retcode = NativeMethods.Jazz_GetNumberOfSensors(ref deviceCount);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                NativeMethods.Jazz_Close();
                throw new Exception("Jazz_GetNumberOfSensors Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            // The count is checked after the call has succeeded; zero and more than one sensor
            // give different messages.
            if (deviceCount == 0)
            {
                throw new Exception("No sensors are connected.");
            }

            if (deviceCount > 1)
            {
                throw new Exception("Multiple sensors are connected.");
            }

            // With exactly one sensor present, index 0 is the sensor used.
            var sensorHandle = 0L;
            retcode = NativeMethods.Jazz_GetSensorHandleByIndex(0, ref sensorHandle);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                NativeMethods.Jazz_Close();
                throw new Exception("Jazz_GetSensorHandleByIndex Error: " +
                                    JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            var sensorInfo = new Jazz_SensorInfo();
            retcode = NativeMethods.Jazz_GetSensorInfo(sensorHandle, ref sensorInfo);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                NativeMethods.Jazz_Close();
                throw new Exception("Jazz_GetSensorInfo Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            // The trigger mode is set to arm once before the armed state is polled.
            retcode = NativeMethods.Jazz_SetTriggerMode(sensorHandle, Jazz_TriggerModes.JAZZ_ARM_ONCE);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                NativeMethods.Jazz_Close();
                throw new Exception("Jazz_SetTriggerMode Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            var isArmed = false;

            // Polls Jazz_IsSensorArmed every MediumWait; a non-OK code disarms, disconnects and
            // closes before throwing.
            while (!isArmed)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    NativeMethods.Jazz_SetTriggerMode(sensorHandle, Jazz_TriggerModes.JAZZ_DISARMED);
                    NativeMethods.Jazz_ServerDisconnect();
                    NativeMethods.Jazz_Close();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);

                retcode = NativeMethods.Jazz_IsSensorArmed(sensorHandle, ref isArmed);

                if (retcode == JazzStatusCode.JAZZ_OK) continue;

                NativeMethods.Jazz_SetTriggerMode(sensorHandle, Jazz_TriggerModes.JAZZ_DISARMED);
                NativeMethods.Jazz_ServerDisconnect();
                NativeMethods.Jazz_Close();
                throw new Exception("Jazz_IsSensorArmed Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            SendAgentMessage("Armed");

            // Trigger and image readiness come from flags set through the event callback
            // registered above, not from polling the SDK.
            while (!JazzWrapper.IsTriggered)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    NativeMethods.Jazz_SetTriggerMode(sensorHandle, Jazz_TriggerModes.JAZZ_DISARMED);
                    NativeMethods.Jazz_ServerDisconnect();
                    NativeMethods.Jazz_Close();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);
            }

            SendAgentMessage("Triggered");

            while (!JazzWrapper.IsImageReady)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    NativeMethods.Jazz_SetTriggerMode(sensorHandle, Jazz_TriggerModes.JAZZ_DISARMED);
                    NativeMethods.Jazz_ServerDisconnect();
                    NativeMethods.Jazz_Close();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);
            }

            // The processing mode returned here is passed on to Jazz_GetNextImage.
            var processingMode = JazzWrapper.SetJazzImageProcessing(sensorHandle);

            var jazzImageInfo = new Jazz_ImageInfo();
            retcode = NativeMethods.Jazz_GetNextImageInfo(sensorHandle, ref jazzImageInfo);

            if (retcode != JazzStatusCode.JAZZ_OK)
            {
                NativeMethods.Jazz_Close();
                throw new Exception("Jazz_GetNextImageInfo Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
            }

            // The raw image uses two bytes per pixel, and bufferSize is passed by reference to the
            // read. Example: 1500 x 1000 needs 3,000,000 bytes.
            var bufferSize = (uint) (jazzImageInfo.width * jazzImageInfo.height * Marshal.SizeOf(typeof(ushort)));
            var imageBuffer = Marshal.AllocHGlobal((int) bufferSize);
            byte[] imageData;

            try
            {
                retcode = NativeMethods.Jazz_GetNextImage(sensorHandle, imageBuffer, ref bufferSize, processingMode);

                if (retcode != JazzStatusCode.JAZZ_OK)
                {
                    NativeMethods.Jazz_Close();
                    throw new Exception("Jazz_GetNextImage Error: " + JazzHelper.Jazz_GetErrorMessage(retcode));
                }

                // Post-processing returns 8-bit bytes that are later loaded as L8; the unmanaged
                // buffer is freed right after.
                imageData = JazzWrapper.JazzDoImagePostProcessing(sensorHandle, jazzImageInfo, imageBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(imageBuffer);
            }

            int imageWidth;
            int imageHeight;

            // The rotation used in post-processing sets the output shape: 90 and 270 swap width
            // and height, 180 keeps them, and any other value throws. Example: a 1000 x 1500 raw
            // image rotated by 90 is loaded as 1500 wide and 1000 high.
            switch (JazzWrapper.GetJazzRotation())
            {
                case JazzImageRotateFormat.ROTATE_90:
                case JazzImageRotateFormat.ROTATE_270:
                    imageWidth = (int) jazzImageInfo.height;
                    imageHeight = (int) jazzImageInfo.width;
                    break;
                case JazzImageRotateFormat.ROTATE_180:
                    imageWidth = (int) jazzImageInfo.width;
                    imageHeight = (int) jazzImageInfo.height;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var image = Image.LoadPixelData<L8>(imageData, imageWidth, imageHeight);

            // Pixel spacing is 36 when binning is non-zero and 18 otherwise.
            var deviceAttributes = new DeviceAttributes
            {
                SerialNumber = sensorInfo.SerialNumber,
                PixelSpacing = JazzWrapper.GetJazzBinning() != 0 ? 36 : 18
            };

            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);

            // Disconnect and close run only after the image has been sent.
            NativeMethods.Jazz_ServerDisconnect();
            NativeMethods.Jazz_Close();
        }

        /// <summary>
        /// Drives XdrWrapper: it initializes and activates the sensors, then every MediumWait
        /// handles all pending events until LastImage is set or cancellation is requested. Some
        /// events send progress messages, while the listed error events and any unknown type throw.
        /// The using block disposes the wrapper on every exit.
        /// </summary>
        private void AcquireXDR(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (var wrapper = new XdrWrapper())
            {
                wrapper.Initialize();

                SendAgentMessage("Initialized");

                wrapper.ActivateSensors();

                while (!cancellationToken.IsCancellationRequested && wrapper.LastImage == null)
                {
                    Thread.Sleep(MediumWait);

                    var evt = wrapper.LastEvent;

                    // LastEvent is read again after each event until it returns null, so every
                    // event available at this point is handled in one pass.
                    while (evt != null)
                    {
                        switch (evt.evType)
                        {
                            case XdrSensorNET4.EventType.RUNNING:
                            case XdrSensorNET4.EventType.READ_FILE_FINISHED:
                            case XdrSensorNET4.EventType.CONNECTING:
                            case XdrSensorNET4.EventType.DISCONNECTING:
                            case XdrSensorNET4.EventType.WARMUP:
                            case XdrSensorNET4.EventType.COOLING:
                            case XdrSensorNET4.EventType.READ_FILE_STARTED:
                                break;
                            // ARMED and EXPOSING_ON are the only events that send progress
                            // messages; the first group of events above is ignored.
                            case XdrSensorNET4.EventType.ARMED:
                                SendAgentMessage("Armed");
                                break;
                            case XdrSensorNET4.EventType.EXPOSING_ON:
                                SendAgentMessage("Triggered");
                                break;
                            // Every event in this group ends the acquisition with the event text,
                            // EXPOSING_OFF and the battery events included.
                            case XdrSensorNET4.EventType.LICENSE_ERROR:
                            case XdrSensorNET4.EventType.SENSOR_NOT_CALIBRATED:
                            case XdrSensorNET4.EventType.HARDWARE_ERROR:
                            case XdrSensorNET4.EventType.POINT_CORRECTION_ERROR:
                            case XdrSensorNET4.EventType.MEMORY_ERROR:
                            case XdrSensorNET4.EventType.REF_FILE_NOT_FOUND:
                            case XdrSensorNET4.EventType.EXPOSING_OFF:
                            case XdrSensorNET4.EventType.EDGE_DEFECTIVE:
                            case XdrSensorNET4.EventType.TILES_DEFFECTIVE:
                            case XdrSensorNET4.EventType.WATER_DETECTED:
                            case XdrSensorNET4.EventType.CALIBRATION_FAILED:
                            case XdrSensorNET4.EventType.GENERAL_ERROR:
                            case XdrSensorNET4.EventType.MULTIPLE_SENSERS_CONNECTED:
                            case XdrSensorNET4.EventType.INVALID_SENSOR_TYPE:
                            case XdrSensorNET4.EventType.ARMED_UNEXPOSED:
                            case XdrSensorNET4.EventType.LOW_BATTERY_POWER:
                            case XdrSensorNET4.EventType.POVERING_OFF:
                            case XdrSensorNET4.EventType.BATTERY_CHARGING:
                            case XdrSensorNET4.EventType.BATTERY_POWER:
                                throw new Exception("XDR Error: " + evt.EventText);
                            // No sensor is reported with the shared no-sensor message rather than
                            // the event text.
                            case XdrSensorNET4.EventType.NO_SENSORS_CONNECTED:
                                throw new Exception("No sensors are connected.");
                            default:
                                throw new Exception($"Unknown XDR Event Type: {evt.evType}");
                        }

                        evt = wrapper.LastEvent;
                    }
                }

                // An image that arrived together with a cancel request is still sent; the method
                // throws only when cancellation came without an image.
                if (cancellationToken.IsCancellationRequested && wrapper.LastImage == null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var image = wrapper.LastImage;

                var serialNumber = wrapper.LastSerial;
                var pixelSize = wrapper.LastPixelSize;

                // Image, serial and pixel size are read before the sensors are deactivated.
                wrapper.DeactivateSensors();

                var deviceAttributes = new DeviceAttributes
                {
                    SerialNumber = serialNumber,
                    PixelSpacing = pixelSize
                };

                SendAgentMessage("ImageReady", deviceAttributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
        }

        /// <summary>
        /// Drives HandyWrapper: it requires exactly one device, initializes, and polls IsTriggered
        /// every MediumWait. It then reads the image, closes the sensor and reports a fixed pixel
        /// spacing of 18.5.
        /// </summary>
        private void AcquireHandy(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var deviceCount = HandyWrapper.GetDeviceCount();

            if (deviceCount == 0)
            {
                throw new Exception("No sensors are connected.");
            }

            if (deviceCount > 1)
            {
                throw new Exception("Multiple sensors are connected.");
            }

            HandyWrapper.InitializeSensor();

            // Initialized and Armed go out together because no separate arm state is read.
            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            var triggered = HandyWrapper.IsTriggered();

            while (!triggered && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);
                triggered = HandyWrapper.IsTriggered();
            }

            // Cancellation is thrown only when no trigger was seen, so a trigger wins over a
            // cancel request that arrives at the same time.
            if (!triggered)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            SendAgentMessage("Triggered");

            var image = HandyWrapper.GetImage();

            HandyWrapper.CloseSensor();

            var deviceAttributes = new DeviceAttributes
            {
                SerialNumber = HandyWrapper.GetSerialNumber(),
                PixelSpacing = 18.5
            };

            SendAgentMessage("ImageReady", deviceAttributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Drives IRayPlutoWrapper. It initializes, waits for its Triggered flag with a connection
        /// check each ShortWait, then waits for AcquiredImage while checking the connection and
        /// ImageError each MediumWait. Dispose runs in the finally block after every outcome.
        /// </summary>
        private void AcquireIRayPluto(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var iRayWrapper = new IRayPlutoWrapper();

            try
            {
                // Any non-zero return from Initialize is treated as a connection failure.
                if (iRayWrapper.Initialize() != 0)
                {
                    throw new Exception("Failed to connect to iRay Pluto sensor!");
                }

                SendAgentMessage("Initialized");
                SendAgentMessage("Armed");

                // Cancellation is checked before each sleep, and a lost connection ends the wait
                // with an exception.
                while (!iRayWrapper.Triggered)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Thread.Sleep(ShortWait);

                    if (!iRayWrapper.IsConnected())
                    {
                        throw new Exception("iRay Pluto sensor disconnected!");
                    }
                }

                SendAgentMessage("Triggered");

                while (iRayWrapper.AcquiredImage == null)
                {
                    Thread.Sleep(MediumWait);

                    if (!iRayWrapper.IsConnected())
                    {
                        throw new Exception("iRay Pluto sensor disconnected!");
                    }

                    // A non-empty ImageError from the wrapper becomes the exception message.
                    if (!String.IsNullOrEmpty(iRayWrapper.ImageError))
                    {
                        throw new Exception(iRayWrapper.ImageError);
                    }
                }

                var deviceAttributes = new DeviceAttributes
                {
                    SerialNumber = iRayWrapper.SerialNumber,
                    PixelSpacing = iRayWrapper.PixelSpacing
                };

                SendAgentMessage("ImageReady", deviceAttributes);
                SendImageAndThumbnail(iRayWrapper.AcquiredImage, parameters.Category, parameters.Name);

            }
            finally
            {
                iRayWrapper.Dispose();
            }
        }

        /// <summary>
        /// Drives the static VatechWrapper. It checks files, requires one device, prepares and
        /// initializes the sensor, polls IsTriggered every MediumWait, and then reads the corrected
        /// image. CloseSensor runs in the finally block once preparation has started, and the
        /// serial is reported with a fixed spacing of 29.6.
        /// </summary>
        private void AcquireVatech(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            VatechWrapper.CheckFiles();

            var deviceCount = VatechWrapper.GetDeviceCount();
            
            // Zero and negative counts are both reported as no sensor.
            if (deviceCount <= 0)
            {
                throw new Exception("No sensors are connected.");
            }

            if (deviceCount > 1)
            {
                throw new Exception("Multiple sensors are connected.");
            }
                
            Image acquiredImage;

            try
            {
                VatechWrapper.PrepareForConnectedSensor();

                VatechWrapper.InitializeSensor();

                SendAgentMessage("Initialized");
                SendAgentMessage("Armed");

                while (!VatechWrapper.IsTriggered())
                {
                    // On cancel Abort runs before the exception, and CloseSensor still runs in the
                    // finally block.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        VatechWrapper.Abort();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    Thread.Sleep(MediumWait);
                }

                SendAgentMessage("Triggered");
                    
                acquiredImage = VatechWrapper.GetCorrectionImage();
            }
            finally
            {
                VatechWrapper.CloseSensor();
            }

            var deviceAttributes = new DeviceAttributes
            {
                SerialNumber = VatechWrapper.SerialNumber,
                PixelSpacing = 29.6
            };
                    
            SendAgentMessage("ImageReady", deviceAttributes);
            SendImageAndThumbnail(acquiredImage, parameters.Category, parameters.Name);
        }
    }
}
