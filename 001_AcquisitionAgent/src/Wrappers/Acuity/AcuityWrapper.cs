/*
 * Drives a detector through the native XVDetector library. Initialize loads the library from the
 * application's AMDAcuity folder, registers two native callbacks and configures the detector from
 * AgentSettings. Arm and Disarm start and stop an exposure, and Free releases the detector.
 * Results come back through the callbacks rather than from those calls: the event callback changes
 * IsArmed and IsTriggered, and the image callback turns the native buffer into an 8-bit grayscale
 * Image. Initialize has to run before the other calls, since it loads the module that the
 * DllImport declarations bind to.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Acquisition_Agent.Win32;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Acquisition_Agent.Wrappers.Acuity
{
    public class AcuityWrapper
    {
        /// <summary>
        /// Both callback delegates are kept in fields so they stay reachable while the native
        /// library holds pointers to them; a delegate reclaimed by the garbage collector would
        /// leave the library calling into freed memory.
        /// </summary>
        private FP_EVENT_CALLBACK _fpEventCallback;
        private FP_IMAGE_VALID_CALLBACK _fpImageValidCallback;
        /// <summary>
        /// Module handle from LoadLibraryEx; it is zero until the first successful Initialize, and
        /// Free leaves it set, so the library is loaded once per instance.
        /// </summary>
        private nint _xvdLib;

        /// <summary>
        /// Set by the event callback, not by Arm or Disarm: true on EVENT_WAIT_EXPOSURE and false
        /// on EVENT_STOP_EXPOSURE; Initialize resets both flags.
        /// </summary>
        public bool IsArmed;
        /// <summary>
        /// Becomes true on EVENT_IMAGE_VALID and is cleared only by Initialize.
        /// </summary>
        public bool IsTriggered;
        /// <summary>
        /// Latest grayscale frame built by ImageValidCallback; Initialize and Free dispose it and
        /// set it to null.
        /// </summary>
        public Image Image;

        /// <summary>
        /// Integer codes the native event callback delivers; the enum is marshalled as its
        /// underlying int, so the values must stay as listed.
        /// </summary>
        private enum AcuityEventType
        {
            EVENT_LINK_UP = 1,
            EVENT_LINK_DOWN = 2,
            EVENT_BUSY = 3,
            EVENT_WAIT_EXPOSURE = 4,
            EVENT_IMAGE_VALID = 5,
            EVENT_IMAGE_RECV_COMPLETED = 6,
            EVENT_WAIT_EXPOSURE_TIMEOUT = 7,
            EVENT_WAIT_EXPOSURE_UNKNOWN_ERROR = 8,
            EVENT_CORRECT_ERROR = 9,
            EVENT_PROCDATA_ERROR = 10,
            EVENT_ERROR_RECEIVING_IMAGE = 11,
            EVENT_ERROR_RESIZE_IMAGE = 12,
            EVENT_STOP_EXPOSURE = 13
        }

        /// <summary>
        /// Return codes of the XVD_ calls; Initialize and Arm handle a few by name, and the rest
        /// reach their default branches and appear in exception messages.
        /// </summary>
        private enum AcuityReturnType
        {
            XVD_API_SUCCESS = 0,
            XVD_API_ERROR_DETECTOR_DISCONNECTED = 1,
            XVD_API_ERROR_NO_NEED_TO_STOP_EXPOSURE = 2,
            XVD_API_ERROR_DETECTOR_ALREADY_EXPOSED = 3,
            XVD_API_ERROR_FAILED_TO_SEND_STOP_EXPOSURE_COMMAND = 4,
            XVD_API_ERROR_FAILED_TO_TURN_ON_DETECTOR = 5,
            XVD_API_ERROR_FAILED_TO_TURN_OFF_DETECTOR = 6,
            XVD_API_ERROR_FAILED_TO_CONFIGURE_DETECTOR = 7,
            XVD_API_ERROR_FAILED_TO_SEND_EXPOSURE_COMMAND = 8,
            XVD_API_ERROR_FAILED_TO_CREATE_RECV_IMAGE_DATA_THREAD = 9,
            XVD_API_ERROR_FAILED_TO_GET_DETECTOR_ID = 10,
            XVD_API_ERROR_UNSUPPORTED_DETECTOR_TYPE = 11,
            XVD_API_ERROR_IMAGE_PROCESS_MODULE_NOT_LOADED = 12,
            XVD_API_ERROR_FAILED_TO_LOAD_CALIBRATION_FILE = 13,
            XVD_API_ERROR_CALIBRATION_FILE_NOT_FOUND = 14,
            XVD_API_ERROR_FAILED_TO_SET_LOW_POWER_MODE = 15,
            XVD_API_ERROR_CFG_FILE_NOT_FOUND = 16,
            XVD_API_ERROR_FAILED_TO_START_DEVICE_DETECT_THREAD = 17,
            XVD_API_ERROR_FAILED_TO_GENERATE_CALIBRATION_FILE_INPUT_PARAM_ERROR = 18,
            XVD_API_ERROR_FAILED_TO_GENERATE_CALIBRATION_FILE_RAW_FILE_ERROR = 19,
            XVD_API_ERROR_FAILED_TO_GENERATE_CALIBRATION_FILE_BY_ALGORITHM = 20
        }

        /// <summary>
        /// Sequential layout mirrors the native parameter struct, so field order and types must
        /// match it; pImageBuf points into native memory, which ImageValidCallback copies into a
        /// managed array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct CallbackImageFuncParam
        {
            public int nWidth;
            public int nHeight;
            public int nBits;
            public int nImageSize;
            public double nAvgGray;
            public uint nExposureTime;
            public nint pImageBuf;
        }

        /// <summary>
        /// Signatures the native library calls back with; the image callback receives its parameter
        /// struct by reference.
        /// </summary>
        private delegate void FP_EVENT_CALLBACK(AcuityEventType eventId, nint callbackData);
        private delegate void FP_IMAGE_VALID_CALLBACK(ref CallbackImageFuncParam paramPtr, nint callbackData);

        [DllImport("XVDetector.dll")]
        private static extern AcuityReturnType XVD_InitDetector(
            string configPath
        );

        [DllImport("XVDetector.dll")]
        private static extern AcuityReturnType XVD_ReleaseDetector();

        [DllImport("XVDetector.dll")]
        private static extern bool XVD_SetCalibrationMode(
            bool enable
        );

        [DllImport("XVDetector.dll")]
        private static extern bool XVD_SetImageProcessOptions(
            int denoising,
            int sharpness,
            int contrast
        );

        [DllImport("XVDetector.dll")]
        private static extern AcuityReturnType XVD_Expose();

        [DllImport("XVDetector.dll")]
        private static extern AcuityReturnType XVD_StopExpose();

        [DllImport("XVDetector.dll")]
        private static extern void XVD_RegisterImageValidCallback(
            FP_IMAGE_VALID_CALLBACK imageValidCallback,
            nint callbackData
        );

        [DllImport("XVDetector.dll")]
        private static extern void XVD_RegisterEventCallback(
            FP_EVENT_CALLBACK eventCallback,
            nint callbackData
        );

        /// <summary>
        /// Can be called again: it clears the flags and frame, loads the library only when no
        /// handle is held, and registers fresh delegates before initializing the detector.
        /// </summary>
        public void Initialize()
        {
            IsArmed = false;
            IsTriggered = false;
            Image?.Dispose();
            Image = null;

            if (_xvdLib == IntPtr.Zero)
            {
                // Loading by full path puts the module into the process, so the DllImport
                // declarations, which give only the file name, bind to it; the search flags let
                // the library's own dependencies resolve from its folder.
                _xvdLib = Kernel32.LoadLibraryEx(
                    System.IO.Path.Combine(Application.StartupPath, "AMDAcuity", "XVDetector.dll"),
                    IntPtr.Zero,
                    Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR
                );

                if (_xvdLib == IntPtr.Zero)
                {
                    throw new Exception("Could not load XVDetector library!");
                }
            }

            _fpEventCallback = RegisterEventCallback;
            _fpImageValidCallback = ImageValidCallback;

            // No user data is passed; the handlers work on this instance's fields and ignore
            // callbackData.
            var dataPtr = IntPtr.Zero;
            XVD_RegisterImageValidCallback(_fpImageValidCallback, dataPtr);
            XVD_RegisterEventCallback(_fpEventCallback, dataPtr);

            // Runs after both callbacks are registered, so any event the library raises from here
            // on reaches this instance.
            var result = XVD_InitDetector(AgentSettings.AcuityConfigDirectory);

            switch (result)
            {
                // Calibration mode and the denoising, sharpness and contrast settings are applied
                // only on success; either call returning false throws.
                case AcuityReturnType.XVD_API_SUCCESS:
                    if (!XVD_SetCalibrationMode(AgentSettings.AcuityRequireCalibration))
                    {
                        throw new Exception("Failed to set calibration mode.");
                    }

                    if (!XVD_SetImageProcessOptions(
                        AgentSettings.AcuityDenoising,
                        AgentSettings.AcuitySharpness,
                        AgentSettings.AcuityContrast))
                    {
                        throw new Exception("Failed to set image process options.");
                    }

                    break;
                case AcuityReturnType.XVD_API_ERROR_CFG_FILE_NOT_FOUND:
                    throw new Exception("Failed to load to configuration file.");
                case AcuityReturnType.XVD_API_ERROR_FAILED_TO_START_DEVICE_DETECT_THREAD:
                    throw new Exception("Failed to start internal device detect thread.");
                // Any other code throws with its enum name, or with the bare number if the library
                // returns a value outside the enum.
                default:
                    throw new Exception($"Unable to initialize. Result: {result}");
            }
        }

        /// <summary>
        /// Releases the detector and the frame but keeps the module handle, so a later Initialize
        /// reuses the loaded library.
        /// </summary>
        public void Free()
        {
            XVD_ReleaseDetector();
            Image?.Dispose();
            Image = null;
        }

        /// <summary>
        /// Starts an exposure and reports whether the command was accepted; IsArmed changes only
        /// when EVENT_WAIT_EXPOSURE arrives later. For example, a disconnected detector gives
        /// false, missing calibration files throw, and success gives true.
        /// </summary>
        public bool Arm()
        {
            var result = XVD_Expose();

            switch (result)
            {
                case AcuityReturnType.XVD_API_SUCCESS:
                    return true;
                case AcuityReturnType.XVD_API_ERROR_FAILED_TO_LOAD_CALIBRATION_FILE:
                case AcuityReturnType.XVD_API_ERROR_CALIBRATION_FILE_NOT_FOUND:
                    throw new Exception("Correction files are not available.");
                case AcuityReturnType.XVD_API_ERROR_DETECTOR_DISCONNECTED:
                    return false;
                default:
                    throw new Exception($"Unable to arm. Result: {result}");
            }
        }

        /// <summary>
        /// The return value of XVD_StopExpose is ignored; IsArmed is cleared only when the
        /// EVENT_STOP_EXPOSURE callback arrives.
        /// </summary>
        public void Disarm()
        {
            XVD_StopExpose();
        }

        /// <summary>
        /// Link up, link down and busy events fall through and change no state. Timeout and
        /// acquisition errors are logged.
        /// </summary>
        private void RegisterEventCallback(AcuityEventType eventId, nint callbackData)
        {
            switch (eventId)
            {
                case AcuityEventType.EVENT_WAIT_EXPOSURE:
                    IsArmed = true;
                    break;
                // The flag and Image are set by two different callbacks, and this code does not
                // fix the order in which they run.
                case AcuityEventType.EVENT_IMAGE_VALID:
                    IsTriggered = true;
                    break;
                case AcuityEventType.EVENT_STOP_EXPOSURE:
                    IsArmed = false;
                    break;
                // Completion of the transfer needs no state change here; the frame itself arrives
                // through ImageValidCallback.
                case AcuityEventType.EVENT_IMAGE_RECV_COMPLETED:
                    break;
                case AcuityEventType.EVENT_WAIT_EXPOSURE_TIMEOUT:
                    Program.Logger.LogError("Detected timed out while waiting for exposure.");
                    break;
                case AcuityEventType.EVENT_WAIT_EXPOSURE_UNKNOWN_ERROR:
                case AcuityEventType.EVENT_CORRECT_ERROR:
                case AcuityEventType.EVENT_PROCDATA_ERROR:
                case AcuityEventType.EVENT_ERROR_RECEIVING_IMAGE:
                case AcuityEventType.EVENT_ERROR_RESIZE_IMAGE:
                    Program.Logger.LogError($"Error during acquisition. Event ID: {eventId}");
                    break;
            }
        }

        /// <summary>
        /// Copies nImageSize bytes out of the native buffer, then keeps one byte of every four, at
        /// offset 1 in each group, as an 8-bit gray pixel. For a 2 by 2 frame, newData gets 4 bytes
        /// from data[1], data[5], data[9] and data[13], so nImageSize must be at least 4 * width *
        /// height - 2.
        /// </summary>
        private void ImageValidCallback(ref CallbackImageFuncParam paramPtr, nint callbackData)
        {
            Program.Logger.LogInfo($"Width: {paramPtr.nWidth} Height: {paramPtr.nHeight} Size: {paramPtr.nImageSize} Bits: {paramPtr.nBits}");

            var data = new byte[paramPtr.nImageSize];
            Marshal.Copy(paramPtr.pImageBuf, data, 0, paramPtr.nImageSize);

            var newData = new byte[paramPtr.nWidth * paramPtr.nHeight];
            for (var i = 0; i < newData.Length; ++i)
            {
                newData[i] = data[i * 4 + 1];
            }

            Image = Image.LoadPixelData<L8>(newData, paramPtr.nWidth, paramPtr.nHeight);
        }
    }
}
