/*
 * Runs one pan/ceph X-ray acquisition through the vendor SDK wrapper chosen by the device name.
 * Each routine gets the parameters and a cancellation token from RunAcquisitionTask. Most routines
 * follow the same course: they initialize the SDK, report "Initialized" and "Armed", and poll or
 * wait until an image exists. They then report "Triggered", build an Image and device attributes,
 * and send "ImageReady" followed by the image and its thumbnail. Cancellation while polling
 * releases the SDK's resources before throwing. Normal completion releases them in a finally block
 * or in closing calls.
 */
using Acquisition_Agent.Wrappers.Planmeca;
using Acquisition_Agent.Win32;
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Agent.Common.Models;
using ImageUtility;
using Acquisition_Agent.Wrappers.GxPicture;
using Acquisition_Agent.Wrappers.DSD;
using SixLabors.ImageSharp;
using Acquisition_Agent.Wrappers.Morita;
using Acquisition_Agent.Wrappers.NCI;
using Acquisition_Agent.Models;
using Acquisition_Agent.Wrappers.Owandy;

namespace Acquisition_Agent.Behaviors
{
    public class DigitalPanCephBehavior : AcquisitionBehavior
    {
        /// <summary>
        /// The name picks the routine, and several Gendex model names share one; for example
        /// "Gxdp700" runs AcquireGendex. An unknown name is reported through Error, and no task is
        /// started.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "PlanmecaProMax":
                    RunAcquisitionTask(AcquirePlanmeca);
                    break;
                case "Orthoralix":
                case "Gxdp300":
                case "Gxdp700":
                case "GxPicture":
                    RunAcquisitionTask(AcquireGendex);
                    break;
                case "Morita":
                    RunAcquisitionTask(AcquireMorita);
                    break;
                case "Op30":
                    RunAcquisitionTask(AcquireInstrumentarium);
                    break;
                case "KavoDevices":
                    RunAcquisitionTask(AcquireKavo);
                    break;
                case "Owandy":
                    RunAcquisitionTask(AcquireOwandy);
                    break;
                default:
                    Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.", null);
                    break;
            }
        }

        /// <summary>
        /// Drives the Didapi framework in a fixed order. It initializes, finds the sensor index,
        /// selects it, opens the patient and reads the image geometry. It then starts grabbing,
        /// polls until a grab succeeds, saves a TIFF to a temp file and closes the patient. Last,
        /// it loads and sends the image, deletes the file and exits Didapi.
        /// </summary>
        private void AcquirePlanmeca(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();


            // Initialize the Didapi framework.
            short version = 0;
            // The framework version comes back by ref and is later reported as SoftwareVersion in
            // the attributes.
            var retVal = Didapi.DIDAPI_initialize(ref version);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_initialize), retVal);

            cancellationToken.ThrowIfCancellationRequested();

            // Search the available detectors.
            retVal = (short)Didapi.retvals.DIDAPI_DEVICES_FOUND;
            // iFound stays -1 until a device of the wanted type is seen; i is the device index
            // passed to each inquiry.
            short iDeviceType, iFound = -1, i = 0;
            // Panoramic looks for a PROPAN sensor and Cephalometric for a PROCEPH sensor; any
            // other category throws here.
            switch (parameters.Category)
            {
                case "Panoramic":
                    iDeviceType = (short)Didapi.devices.PROPAN_SENSOR;
                    break;
                case "Cephalometric":
                    iDeviceType = (short)Didapi.devices.PROCEPH_SENSOR;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(parameters.Category);
            }

            // Indices 0, 1, 2 and so on are inquired until the SDK stops answering DEVICES_FOUND
            // or a match is found. For example, if index 0 is a pan sensor while a ceph sensor is
            // wanted, i becomes 1 and index 1 is inquired next.
            while (retVal == (int)Didapi.retvals.DIDAPI_DEVICES_FOUND && iFound == -1)
            {
                // A 62-byte unmanaged buffer is allocated for each inquiry and freed in the
                // finally, so a throwing inquiry does not leak it.
                nint pUsbdInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(62);
                try
                {
                    short usbdType = 0, usbdConnection = 0, usbdStatus = 0, usbdPower = 0, usbdBus = 0;

                    retVal = Didapi.DIDAPI_inquire_devices(i, pUsbdInfo, ref usbdType, ref usbdConnection, ref usbdStatus, ref usbdPower, ref usbdBus);

                    if (usbdType == iDeviceType)
                    {
                        iFound = i;
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pUsbdInfo);
                }
                i++;
            }

            // NOT_FOUND is how enumeration ends without more devices, so it is not checked. Any
            // other final code is passed to CheckDidapiReturn, including DEVICES_FOUND when the
            // loop stopped on a match.
            if (retVal != (int)Didapi.retvals.DIDAPI_DEVICES_NOT_FOUND)
            {
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_devices), retVal);
            }

            // Reached when enumeration ended without any index matching the wanted sensor type.
            if (iFound == -1)
            {
                throw new Exception("No sensors are connected.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Select the detector.
            retVal = Didapi.DIDAPI_select_device(iFound);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_select_device), retVal);

            // Open the patient.
            retVal = Didapi.DIDAPI_patient_selected((int)Didapi.answ.YES);
            // The patient opened here is closed with NO on cancellation, on a failure while
            // polling, and after the image is saved.
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), retVal);

            // Inqure the size of the Pan-scan, default one
            short X0_mm = 0, Y0_mm = 0, pixelSpacing_um = 0, imageHeight = 0, imageWidth = 0, depth = 0;
            // Passing -1, -1 asks for the default scan. Of the values returned, only
            // pixelSpacing_um is used later, as PixelSpacing.
            retVal = Didapi.DIDAPI_inquire_image(-1, -1, (int)Didapi.img_source.NORMAL_IMAGE, ref X0_mm, ref Y0_mm, ref pixelSpacing_um, ref imageHeight, ref imageWidth, ref depth);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_image), retVal);

            SendAgentMessage("Initialized");
            // Initiate the taking of a Pan-scan
            retVal = Didapi.DIDAPI_init_grabbing((int)Didapi.acquire.PREVIEW_IMAGE);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_init_grabbing), retVal);
            SendAgentMessage("Armed");

            // Check the status
            short eDevice_sts = 0;
            try
            {
                do
                {
                    // Cancellation while waiting closes the patient and exits Didapi before throwing.
                    // The finally block further down is not reached from inside this loop, and the
                    // catch below lets the cancellation pass, so this is the only cleanup on this path.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Close the patient
                        retVal = Didapi.DIDAPI_patient_selected((int)Didapi.answ.NO);
                        Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), retVal);

                        // Terminate the Didapi framework.
                        Didapi.DIDAPI_exit();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // Each poll waits MediumWait before asking for the device status.
                    Thread.Sleep(MediumWait);
                    retVal = Didapi.DIDAPI_get_device_status(ref eDevice_sts);
                    switch (retVal)
                    {
                        case (int)Didapi.retvals.DIDAPI_GRAB_SUCCESSFUL:
                            // retVal is overwritten by the finish result, so the loop ends only
                            // when finish_grabbing itself returns GRAB_SUCCESSFUL.
                            retVal = Didapi.DIDAPI_finish_grabbing();
                            if (retVal == (int)Didapi.retvals.DIDAPI_SENSOR_RESYNC)
                            {
                                // On SENSOR_RESYNC grabbing is restarted. retVal is set to
                                // STATUS_OK so the loop keeps waiting instead of ending.
                                retVal = Didapi.DIDAPI_init_grabbing((int)Didapi.acquire.PREVIEW_IMAGE);
                                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_init_grabbing), retVal);
                                retVal = (int)Didapi.retvals.DIDAPI_GET_DEVICE_STATUS_OK;
                            }
                            else
                            {
                                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_finish_grabbing), retVal);
                            }
                            break;
                        case (int)Didapi.retvals.DIDAPI_TIME_OUT_ERROR:
                            throw new Exception("Acquisition time out.");
                        // X-ray active, acquisition active and before-exposure are in-progress
                        // states; the loop simply polls again.
                        case (int)Didapi.retvals.DIDAPI_X_RAY_ACTIVE:
                            break;
                        case (int)Didapi.retvals.DIDAPI_ACQUISITION_ACTIVE:
                            break;
                        case (int)Didapi.retvals.DIDAPI_SENSOR_BEFORE_EXPOSURE:
                            break;
                        default:
                            // Any other status code goes through CheckDidapiReturn; if that
                            // throws, the catch below closes the patient and exits Didapi.
                            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_get_device_status), retVal);
                            break;
                    }
                } while (retVal != (int)Didapi.retvals.DIDAPI_GRAB_SUCCESSFUL);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // A timeout or a failed status check closes the patient and exits Didapi, as
                // cancellation does, so later acquisitions are not blocked.
                Didapi.DIDAPI_patient_selected((int)Didapi.answ.NO);
                Didapi.DIDAPI_exit();
                throw;
            }

            SendAgentMessage("Triggered");
            // Save the image in TIFF-format
            string fileName = Path.GetTempFileName();
            short tiffStatus = 0;
            // The TIFF format flag and the normal-image source are combined with a bitwise OR into
            // one argument.
            retVal = Didapi.DIDAPI_save_image(fileName, ref tiffStatus, (int)Didapi.tiff.FORMAT_TIFF | (int)Didapi.img_source.NORMAL_IMAGE);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_save_image), retVal);

            // Close the patient
            retVal = Didapi.DIDAPI_patient_selected((int)Didapi.answ.NO);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), retVal);

            try
            {
                // A failure while loading or sending is wrapped in a Planmeca exception. The
                // finally still deletes the file and exits Didapi.
                Image image = Image.Load(fileName);
                PlanmecaDeviceAttributes attributes = new PlanmecaDeviceAttributes
                {
                    SoftwareVersion = version,
                    PixelSpacing = pixelSpacing_um
                };
                SendAgentMessage("ImageReady", attributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred during Planmeca acquisition.", ex);
            }
            finally
            {
                File.Delete(fileName);

                // Terminate the Didapi framework.
                Didapi.DIDAPI_exit();
            }
        }

        /// <summary>
        /// Uses the GxPicture wrapper for every Gendex model name. It creates the wrapper, selects
        /// the device by name, and polls IsImageReady until an image exists. Then it reads the
        /// attributes and image, and finally commits and frees the wrapper.
        /// </summary>
        private void AcquireGendex(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            GxPictureWrapper gxpWrapper = new GxPictureWrapper();
            // CreateGxPicture comes first. FreeGxPicture is called on selection failure, on
            // cancellation, and in the finally.
            gxpWrapper.CreateGxPicture();

            SendAgentMessage("Initialized");
            // Select the detector
            if (!gxpWrapper.SelectGxPictureDevice(parameters.Name))
            {
                gxpWrapper.FreeGxPicture();
                throw new Exception("No sensors are connected.");
            }
            SendAgentMessage("Armed");
            // Check the status
            while (!gxpWrapper.IsImageReady())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    gxpWrapper.FreeGxPicture();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);
            }
            SendAgentMessage("Triggered");

            try
            {
                // Attributes are read before the image. A failure in either, or in sending, is
                // wrapped in a Gendex exception.
                GendexDeviceAttributes attributes = gxpWrapper.GetDeviceAttributes();

                Image image = gxpWrapper.GetImage();
                SendAgentMessage("ImageReady", attributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred during Gendex acquisition.", ex);
            }
            finally
            {
                // Commit runs before FreeGxPicture even when reading or sending the image failed.
                gxpWrapper.Commit();
                gxpWrapper.FreeGxPicture();
            }
        }

        /// <summary>
        /// Opens the DSD wrapper with the TWAIN_Dsd_Pano module for both calls, whatever the
        /// category. It polls until an image is ready, sends it, and then closes the scanner and
        /// frees DSD.
        /// </summary>
        private void AcquireInstrumentarium(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            DsdWrapper dsdWrapper = new DsdWrapper();
            dsdWrapper.CreateDsd();

            // OpenScanner and Initialize signal success with 1; any other value throws.
            if (dsdWrapper.OpenScanner((int)DsdWrapper.MODULE_ID.TWAIN_Dsd_Pano) != 1)
            {
                throw new Exception("Could not open DSD scanner.");
            }
            SendAgentMessage("Initialized");

            if (dsdWrapper.Initialize((int)DsdWrapper.MODULE_ID.TWAIN_Dsd_Pano) != 1)
            {
                throw new Exception("Could not initialize DSD.");
            }
            SendAgentMessage("Armed");

            // Check the status
            while (!dsdWrapper.IsImageReady())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation closes the scanner and frees DSD in the same order as the
                    // finally below.
                    dsdWrapper.CloseScanner();
                    dsdWrapper.FreeDsd();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);
            }
            SendAgentMessage("Triggered");


            try
            {
                DeviceAttributes attributes = dsdWrapper.GetDeviceAttributes();
                Image image = dsdWrapper.GetImage();
                SendAgentMessage("ImageReady", attributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch (Exception ex)
            {
                // Errors from reading the attributes or image, or from sending, are wrapped. The
                // scanner is still closed and DSD freed.
                throw new Exception("An error occurred during Instrumentarium acquisition.", ex);
            }
            finally
            {
                //cleanup
                dsdWrapper.CloseScanner();
                dsdWrapper.FreeDsd();
            }
        }

        /// <summary>
        /// Opens and activates the Dixel driver and shows its dialogue, then polls until an image
        /// is ready. It then stores, discards and retrieves the image in that order, sends it, and
        /// closes the driver.
        /// </summary>
        private void AcquireMorita(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            DixelWrapper dixelWrapper = new DixelWrapper();

            int result = dixelWrapper.OpenDriver();
            // OpenDriver, ActivateDriver, StoreImage and CloseDriver signal success with 0. A
            // nonzero result is put in the exception message as the error code.
            if (result != 0)
            {
                throw new Exception($"Error Code: {result}. Could not open J Morita scanner.");
            }

            SendAgentMessage("Initialized");

            result = dixelWrapper.ActivateDriver();
            if (result != 0)
            {
                throw new Exception($"Error Code: {result}. Could not activate DixelD driver.");
            }

            // The dialogue is shown after activation and before "Armed" is reported.
            dixelWrapper.DixelDialogue();
            SendAgentMessage("Armed");

            // Check the status
            while (!dixelWrapper.IsImageReady())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // The driver is closed on cancellation without checking its result.
                    dixelWrapper.CloseDriver();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(MediumWait);
            }
            SendAgentMessage("Triggered");

            result = dixelWrapper.StoreImage();
            if (result != 0)
            {
                throw new Exception($"Error Code: {result}. Could not store DixelD image.");
            }

            dixelWrapper.DiscardImage();
            Image image = dixelWrapper.RetrieveImage();
            SendAgentMessage("ImageReady", dixelWrapper.GetDeviceAttributes());

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);

            // Closing is the last step and is checked. If it fails, the image has already been
            // sent.
            result = dixelWrapper.CloseDriver();
            if (result != 0)
            {
                throw new Exception($"Error Code: {result}. Could not close DixelD driver.");
            }
        }

        /// <summary>
        /// Acquires through the NCI library into two temp folders. NCI shows its own window, and
        /// the routine waits until NCI lists a .tif image, NCI is cancelled, or the token is
        /// cancelled. It then loads the first .tif found in the output folder and sends it.
        /// </summary>
        private void AcquireKavo(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string outputFolderPath = Path.Combine(Path.GetTempPath(), "KavoImageTemp");
            string reconImagesFolderPath = Path.Combine(Path.GetTempPath(), "KavoVolumeTemp");

            // Both folders are deleted and recreated empty. Files left from an earlier run
            // therefore cannot be taken as this acquisition's image.
            if (Directory.Exists(outputFolderPath))
            {
                Directory.Delete(outputFolderPath, true);
            }

            Directory.CreateDirectory(outputFolderPath);

            if (Directory.Exists(reconImagesFolderPath))
            {
                Directory.Delete(reconImagesFolderPath, true);
            }

            Directory.CreateDirectory(reconImagesFolderPath);

            if (!NciWrapper.IsNciInstalled())
            {
                throw new Exception("IAM driver is not installed or is out of date.");
            }

            // The library is loaded from the path in AgentSettings.NciLibraryPath before Open is
            // called.
            NciWrapper.LoadLibrary(AgentSettings.NciLibraryPath);
            int result = NciWrapper.Open(parameters, outputFolderPath, reconImagesFolderPath);

            if (result == -2) //NCI already initialized
            {
                // NCI is closed and opened one more time. If the second Open also fails, the check
                // below closes NCI and throws.
                NciWrapper.Close();
                result = NciWrapper.Open(parameters, outputFolderPath, reconImagesFolderPath);
            }

            if (result != 0)
            {
                // Any nonzero code closes NCI before throwing.
                NciWrapper.Close();
                throw new Exception($"An error occurred opening NCI! Code: {result}");
            }

            NciWrapper.Show();

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            // Polls every LongWait. The extension test lowercases the path, so ".TIF" also counts.
            while (!NciWrapper.IsCancelled && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(LongWait);
                if (NciWrapper.Images.Any(i => Path.GetExtension(i).ToLower() == ".tif"))
                {
                    break;
                }
            }

            // The image path is read from the output folder itself, not from NciWrapper.Images;
            // the first .tif file found is used.
            string imageFilePath = Directory.GetFiles(outputFolderPath)
                .FirstOrDefault(i => Path.GetExtension(i).ToLower() == ".tif");
            // When the NCI window was cancelled and no .tif exists, CancelAcquisitionTask is
            // called. The token check after Close then throws if the token has been cancelled.
            if (string.IsNullOrEmpty(imageFilePath) && NciWrapper.IsCancelled)
            {
                CancelAcquisitionTask();
            }

            NciWrapper.Close();
            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage("Triggered");

            // IsTiffFile chooses LoadTiffFromFile; any other file is read with Image.Load.
            Image image = BitmapHelper.IsTiffFile(imageFilePath)
                ? BitmapHelper.LoadTiffFromFile(imageFilePath)
                : Image.Load(imageFilePath);

            // No device-specific attributes are filled, so a default DeviceAttributes is reported.
            DeviceAttributes attributes = new DeviceAttributes();
            SendAgentMessage("ImageReady", attributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);

            // Both folders are removed only after a successful send. If an exception occurs
            // earlier, they remain until the next run deletes them at its start.
            if (Directory.Exists(outputFolderPath))
                Directory.Delete(outputFolderPath, true);

            if (Directory.Exists(reconImagesFolderPath))
                Directory.Delete(reconImagesFolderPath, true);
        }

        /// <summary>
        /// Asks the Owandy wrapper to acquire, then retrieves the result, and rejects volumes. It
        /// locks the returned DIB handle, converts it to an Image and sends it. Finally it unlocks
        /// the handle and finishes the acquisition.
        /// </summary>
        private void AcquireOwandy(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            bool result = OwandyWrapper.AcquireImageOrVolume();
            // The token is checked again after AcquireImageOrVolume returns, so a cancellation
            // during it stops the routine before any state is reported.
            cancellationToken.ThrowIfCancellationRequested();

            if (!result)
            {
                throw new Exception("Owandy AcquireImageOrVolume did not return success!");
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            //get image or volume
            if (!OwandyWrapper.GetImageOrVolume())
            {
                // FinishLastAcquisition is called before throwing, both here and for a volume
                // result below.
                OwandyWrapper.FinishLastAcquisition();
                throw new Exception("An error occurred retrieving the Owandy image information.");
            }

            // A dwIsVolume of 1 marks a volume, which this pan/ceph routine does not accept.
            if (OwandyWrapper.ImageInfo.dwIsVolume == 1)
            {
                OwandyWrapper.FinishLastAcquisition();
                throw new Exception("Invalid image type returned for pan/ceph acquisition!");
            }

            SendAgentMessage("Triggered");

            nint pHeapRegion = IntPtr.Zero;
            try
            {
                // GlobalLock returns a pointer to the memory behind hDib; a zero pointer means the
                // lock failed.
                pHeapRegion = Kernel32.GlobalLock(OwandyWrapper.ImageInfo.hDib);
                if (pHeapRegion == IntPtr.Zero)
                {
                    throw new Exception("Failed to lock HGlobal handle.");
                }

                // DibToImage reads the bitmap header and pixels from the locked memory.
                Image image = BitmapInfoHeader.DibToImage(pHeapRegion);

                DeviceAttributes attributes = new DeviceAttributes();
                SendAgentMessage("ImageReady", attributes);

                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred during sending Owandy pan/ceph image.", ex);
            }
            finally
            {
                // The handle is unlocked only if the lock succeeded. FinishLastAcquisition runs
                // after this on success and on failure alike.
                if (pHeapRegion != IntPtr.Zero)
                    Kernel32.GlobalUnlock(OwandyWrapper.ImageInfo.hDib);

                OwandyWrapper.FinishLastAcquisition();
            }
        }
    }
}
