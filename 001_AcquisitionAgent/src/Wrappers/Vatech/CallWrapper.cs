/*
 * Drives an imaging sensor through its native SDK. An enumeration DLL next to the executable
 * reports the attached device, and its record supplies a configuration file, the main sensor DLL
 * and a calibration directory. PrepareForConnectedSensor publishes the configuration path in an
 * environment variable and loads that DLL through EzSensorNativeLibrary, which turns its exports
 * into delegates. InitializeSensor allocates a shared frame buffer and opens an acquisition
 * record, IsTriggered polls it, and GetCorrectionImage runs six processing passes, cuts,
 * auto-exposes and returns an 8-bit image. CloseSensor releases records, buffers, library and
 * variable, and every public call first re-enters itself on the main form's thread.
 */
using System;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.Wrappers.Vatech {
    public class EzBridgeImgFileResult {
        public string ImgFileName { get; set; }
    }

    public class EzBridgeResult {
        public int Value { get; set; }
        public string Text { get; set; }
    }

    public class EzBridgeThmFileResult {
        public string ThmFileName { get; set; }
    }

    /// <summary>
    /// Wraps one dynamically loaded copy of the sensor DLL. Load resolves all ten exports up front,
    /// so any instance it returns has every delegate set. Those delegates point into the module and
    /// are usable only until Unload frees it.
    /// </summary>
    internal sealed class EzSensorNativeLibrary {
        /// <summary>
        /// Handle returned by LoadLibraryEx. IntPtr.Zero means the module is not loaded or was
        /// already freed, which Unload checks so that a second call does nothing.
        /// </summary>
        private IntPtr _module;

        public VDACQ_GetFrameDimDelegate VDACQ_GetFrameDim { get; private set; }
        public VDACQ_ConnectDelegate VDACQ_Connect { get; private set; }
        public VDACQ_StartFrameDelegate VDACQ_StartFrame { get; private set; }
        public VDACQ_AbortDelegate VDACQ_Abort { get; private set; }
        public VDACQ_CloseDelegate VDACQ_Close { get; private set; }
        public VDC_GetImageDimDelegate VDC_GetImageDim { get; private set; }
        public VDC_ProcessDelegate VDC_Process { get; private set; }
        public VDC_CutImageDelegate VDC_CutImage { get; private set; }
        public VDC_CloseDelegate VDC_Close { get; private set; }
        public VDC_SetCalibrationDirectoryDelegate VDC_SetCalibrationDirectory { get; private set; }

        public static EzSensorNativeLibrary Load(string ezSensorDllPath) {
            if (string.IsNullOrWhiteSpace(ezSensorDllPath)) throw new ArgumentException("EzSensor.dll path is required.", nameof(ezSensorDllPath));
            if (!System.IO.File.Exists(ezSensorDllPath)) throw new System.IO.FileNotFoundException("EzSensor.dll was not found.", ezSensorDllPath);

            var library = new EzSensorNativeLibrary();
            // The two search flags make Windows look in the loaded DLL's own folder as well as the
            // default directories, so dependencies stored beside that DLL resolve without changing
            // the working directory.
            library._module = Acquisition_Agent.Win32.Kernel32.LoadLibraryEx(ezSensorDllPath, IntPtr.Zero, Acquisition_Agent.Win32.Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | Acquisition_Agent.Win32.Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR);
            if (library._module == IntPtr.Zero) throw new Exception("Failed to load EzSensor.dll from " + ezSensorDllPath + ". Win32 error: " + Marshal.GetLastWin32Error());

            library.VDACQ_GetFrameDim = GetDelegate<VDACQ_GetFrameDimDelegate>("VDACQ_GetFrameDim", ref library, ezSensorDllPath);
            library.VDACQ_Connect = GetDelegate<VDACQ_ConnectDelegate>("VDACQ_Connect", ref library, ezSensorDllPath);
            library.VDACQ_StartFrame = GetDelegate<VDACQ_StartFrameDelegate>("VDACQ_StartFrame", ref library, ezSensorDllPath);
            library.VDACQ_Abort = GetDelegate<VDACQ_AbortDelegate>("VDACQ_Abort", ref library, ezSensorDllPath);
            library.VDACQ_Close = GetDelegate<VDACQ_CloseDelegate>("VDACQ_Close", ref library, ezSensorDllPath);
            library.VDC_GetImageDim = GetDelegate<VDC_GetImageDimDelegate>("VDC_GetImageDim", ref library, ezSensorDllPath);
            library.VDC_Process = GetDelegate<VDC_ProcessDelegate>("VDC_Process", ref library, ezSensorDllPath);
            library.VDC_CutImage = GetDelegate<VDC_CutImageDelegate>("VDC_CutImage", ref library, ezSensorDllPath);
            library.VDC_Close = GetDelegate<VDC_CloseDelegate>("VDC_Close", ref library, ezSensorDllPath);
            library.VDC_SetCalibrationDirectory = GetDelegate<VDC_SetCalibrationDirectoryDelegate>("VDC_SetCalibrationDirectory", ref library, ezSensorDllPath);
            return library;
        }

        public void Unload() {
            if (_module == IntPtr.Zero) return;
            Acquisition_Agent.Win32.Kernel32.FreeLibrary(_module);
            _module = IntPtr.Zero;
        }

        /// <summary>
        /// Looks up one export by its exact name and wraps the address in a delegate of type T. A
        /// missing export throws with the export name and DLL path, which aborts Load.
        /// </summary>
        private static T GetDelegate<T>(string exportName, ref EzSensorNativeLibrary library, string ezSensorDllPath) {
            IntPtr proc = Acquisition_Agent.Win32.Kernel32.GetProcAddress(library._module, exportName);
            if (proc == IntPtr.Zero) throw new Exception("Export " + exportName + " was not found in " + ezSensorDllPath + ".");
            return Marshal.GetDelegateForFunctionPointer<T>(proc);
        }

        /// <summary>
        /// The delegate types below mirror the native signatures with the StdCall convention. A
        /// bool return is marshaled from a 4-byte Win32 BOOL by default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool VDACQ_AbortDelegate(IntPtr record);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool VDACQ_CloseDelegate(IntPtr record);

        /// <summary>
        /// Takes the managed callback, a user pointer and the caller-allocated frame buffer. It
        /// returns the native acquisition record pointer that StartFrame, Abort and Close take, and
        /// zero on failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr VDACQ_ConnectDelegate(int flags, VatechWrapper.Callback callback, IntPtr userParams, IntPtr frameBuffer, int mode);

        public delegate void VDACQ_GetFrameDimDelegate(out int width, out int height);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool VDACQ_StartFrameDelegate(IntPtr record);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool VDC_CloseDelegate(IntPtr record);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr VDC_CutImageDelegate(IntPtr frameBuffer, IntPtr imageBuffer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool VDC_GetImageDimDelegate(out int width, out int height);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr VDC_ProcessDelegate(int flag, VatechWrapper.Callback callback, IntPtr userParams, IntPtr frameBuffer);

        /// <summary>
        /// The directory is passed as a null-terminated UTF-16 string pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate bool VDC_SetCalibrationDirectoryDelegate([MarshalAs(UnmanagedType.LPWStr)] string directory);
    }

    /// <summary>
    /// Keeps the whole sensor session in static fields, so there is one session per process. Calls
    /// go in this order: PrepareForConnectedSensor, InitializeSensor, IsTriggered or
    /// GetCorrectionImage, then CloseSensor.
    /// </summary>
    public static class VatechWrapper {
        /// <summary>
        /// The native side calls this with a pointer to its current record, and each handler below
        /// copies that record into the matching struct.
        /// </summary>
        internal delegate void Callback(IntPtr ptr);

        [DllImport("EzSensorEnuM.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int VDEIOrM_EnumConnected(int maxEnu, IntPtr deviceDescription);

        /// <summary>
        /// Explicit layout puts both fields at offset 0, so rows and frames are two names for the
        /// same 4-byte value, as in a C union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct CaptureData {
            [FieldOffset(0)] public int rCaptureRows;
            [FieldOffset(0)] public int rCaptureFrames;
        }

        /// <summary>
        /// Sequential layout has to match the native acquisition record field for field, and rMsg
        /// is an inline 256-character buffer. The code copies this struct from the live record each
        /// time it reads rMsg or rCapturePercent.
        /// </summary>
        private struct tVDACQ_CallBackRec {
            public int rFlags;
            public int rType;
            public int rEvent;
            public int rSocket;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string rMsg;

            public int rFrameWidth;
            public int rFrameHeight;
            public IntPtr rFrameBuffer;
            public CaptureData rCapture;
            public int rCapturePercent;
            public IntPtr rUserCallBackProc;
            public IntPtr rUserParam;
            public int rAborted;
            public IntPtr rPacketData;
            public int rFGControl;
        }

        /// <summary>
        /// Processing record with the same layout rule. GetCorrectionImage polls rCalibPercent, and
        /// OnCalCallback reads rMsg.
        /// </summary>
        private struct tVDC_CallBackRec {
            public int rFlags;
            public int rType;
            public int rEvent;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string rMsg;

            public int rFrameWidth;
            public int rFrameHeight;
            public int rStoredWidth;
            public int rStoredHeight;
            public int rCalibPercent;
            public IntPtr rFrameBuffer;
            public IntPtr rImageBuffer;
            public IntPtr rUserCallBackProc;
            public IntPtr rUserParam;
            public int rAborted;
        }

        /// <summary>
        /// One device description filled by the enumeration DLL. The fixed-size inline strings and
        /// the 4-int array give it a constant size, which EnumConnectedDevices uses as the stride
        /// between entries.
        /// </summary>
        private struct tVDEnu_IOrM {
            public int rPID;
            public int rStatus;
            public int rModelTag;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public int[] rReservInt;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string rSerialId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string rModelTit;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 192)] public string rIniName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 192)] public string rDLLName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 192)] public string rCalDir;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string rReservStr;
        }

        private const string VadavCfgEnvironmentVariable = "VADAVCFG";
        /// <summary>
        /// Full path of the configuration file chosen by PrepareForConnectedSensor. GetRcCutOff
        /// also reads it, and ClearVatechSession resets it.
        /// </summary>
        private static string _sensorIniPath;
        /// <summary>
        /// Frame and image buffers are allocated here with AllocHGlobal and freed only in
        /// CloseSensor. The two record pointers are returned by the SDK and closed through its
        /// Close calls.
        /// </summary>
        private static IntPtr _frameBufferPtr = IntPtr.Zero;
        private static IntPtr _imageBufferPtr = IntPtr.Zero;
        private static IntPtr _acqRecordPtr = IntPtr.Zero;
        private static IntPtr _calRecordPtr = IntPtr.Zero;
        private static string _lastAcqCallbackMessage;
        private static EzSensorNativeLibrary _ezSensorNative;

        public static string SerialNumber { get; private set; }

        /// <summary>
        /// Only the enumeration DLL is checked. The DllImport above names it without a path, so it
        /// is expected in the application folder.
        /// </summary>
        public static void CheckFiles() {// throws Exception
            string ezsensorenumdll = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "EzSensorEnuM.dll");
            if (!System.IO.File.Exists(ezsensorenumdll)) throw new Exception(ezsensorenumdll + " file is missing.");
        }

        /// <summary>Enumerate the connected sensor and bootstrap the Vatech session from native data.</summary>
        public static void PrepareForConnectedSensor() {
            // Re-invokes itself on the UI thread and returns, so the body runs once and on that
            // thread.
            if (Program.MainForm.InvokeRequired) {
                Program.MainForm.Invoke(new Action(PrepareForConnectedSensor));
                return;
            }

            var devices = new tVDEnu_IOrM[0];
            int deviceCount = EnumConnectedDevices(out devices);
            if (deviceCount <= 0) throw new Exception("No Vatech sensor is connected.");

            // Only the first entry is used, even when two devices are reported.
            var device = devices[0];
            // Trim removes padding left in the fixed-size text fields, and a null field stays null
            // and fails the checks below.
            string iniPath = device.rIniName != null ? device.rIniName.Trim() : null;
            string ezSensorDllPath = device.rDLLName != null ? device.rDLLName.Trim() : null;
            string calibrationDirectory = device.rCalDir != null ? device.rCalDir.Trim() : null;

            Program.Logger.LogDebug(
                $"Vatech device [0]: PID=0x{device.rPID:X4}, Status={device.rStatus}, ModelTag={device.rModelTag}, " +
                $"SerialId=\"{device.rSerialId}\", Model=\"{device.rModelTit}\", IniName=\"{iniPath}\", DLL=\"{ezSensorDllPath}\", CalDir=\"{calibrationDirectory}\"");

            if (device.rStatus <= 0) throw new Exception("Vatech sensor status is invalid (" + device.rStatus + ").");
            if (string.IsNullOrEmpty(iniPath)) throw new Exception("Vatech sensor did not provide an EzSensor.ini path (rIniName).");
            if (!System.IO.File.Exists(iniPath)) throw new Exception("Vatech EzSensor configuration was not found: " + iniPath);
            if (string.IsNullOrEmpty(ezSensorDllPath)) throw new Exception("Vatech sensor did not provide an EzSensor.dll path (rDLLName).");
            if (!System.IO.File.Exists(ezSensorDllPath)) throw new Exception("Vatech EzSensor.dll was not found: " + ezSensorDllPath);
            if (string.IsNullOrEmpty(calibrationDirectory) || !System.IO.Directory.Exists(calibrationDirectory)) {
                throw new Exception("Vatech calibration directory was not found: " + calibrationDirectory);
            }

            // The variable is set before the DLL is loaded, so it is already in the process
            // environment when the library is loaded and called.
            _sensorIniPath = System.IO.Path.GetFullPath(iniPath);
            Environment.SetEnvironmentVariable(VadavCfgEnvironmentVariable, _sensorIniPath);
            // Any module from an earlier preparation is unloaded first, so repeated calls hold
            // only one loaded copy.
            ReleaseEzSensorNative();
            _ezSensorNative = EzSensorNativeLibrary.Load(ezSensorDllPath);

            // The enumeration serial is kept only when it is non-empty, and InitializeSensor may
            // replace it with one parsed from the record message.
            if (!string.IsNullOrEmpty(device.rSerialId)) SerialNumber = device.rSerialId;
            Program.Logger.LogDebug("Vatech loaded EzSensor.dll from " + ezSensorDllPath + "; using EzSensor.ini at " + _sensorIniPath + " via VADAVCFG; no file copy or working directory change performed.");
        }

        /// <summary>
        /// The field is cleared before unloading, so the EzSensor accessor throws instead of
        /// calling into a freed module.
        /// </summary>
        private static void ReleaseEzSensorNative() {
            var nativeLibrary = _ezSensorNative;
            _ezSensorNative = null;
            if (nativeLibrary != null) nativeLibrary.Unload();
        }

        private static EzSensorNativeLibrary EzSensor => _ezSensorNative ?? throw new InvalidOperationException("Vatech EzSensor.dll is not loaded. Call PrepareForConnectedSensor first.");

        /// <summary>
        /// Returns the raw enumeration result, which is zero or negative when no device is found.
        /// </summary>
        public static int GetDeviceCount() {
            if (Program.MainForm.InvokeRequired) {
                return (int) Program.MainForm.Invoke(new Func<int>(GetDeviceCount));
            }
            return EnumConnectedDevices(out var devices);
        }

        private static void ClearVatechSession() {
            // Setting the variable to null removes it from the process environment.
            Environment.SetEnvironmentVariable(VadavCfgEnvironmentVariable, null);
            _sensorIniPath = null;
        }

        /// <summary>
        /// Copies device records out of a native buffer. When the count is zero or negative,
        /// devices stays an empty array and that count is returned.
        /// </summary>
        private static int EnumConnectedDevices(out tVDEnu_IOrM[] devices) {
            devices = new tVDEnu_IOrM[0];
            int deviceSize = Marshal.SizeOf(typeof(tVDEnu_IOrM));
            const int maxEnu = 2;

            // Room for maxEnu records; for example, if a record were 1,000 bytes, 2,000 bytes
            // would be allocated, and entry i would start at offset i × 1,000.
            IntPtr descriptions = Marshal.AllocHGlobal(deviceSize * maxEnu);
            try {
                int count = VDEIOrM_EnumConnected(maxEnu, descriptions);
                if (count <= 0) return count;

                devices = new tVDEnu_IOrM[count];
                for (int i = 0; i < count; i++) {
                    IntPtr current = IntPtr.Add(descriptions, i * deviceSize);
                    devices[i] = (tVDEnu_IOrM) Marshal.PtrToStructure(current, typeof(tVDEnu_IOrM));
                }
                return count;
            } finally {
                Marshal.FreeHGlobal(descriptions);
            }
        }

        public static void InitializeSensor() {// throws Exception
            if (Program.MainForm.InvokeRequired) {
                Program.MainForm.Invoke(new Action(InitializeSensor));
                return;
            }
            // Cleared so that the error below quotes only messages from this connect attempt.
            _lastAcqCallbackMessage = null;

            EzSensor.VDACQ_GetFrameDim(out var width, out var height);

            // Two bytes per pixel; for example, a 1000×1500 frame needs 3,000,000 bytes.
            _frameBufferPtr = Marshal.AllocHGlobal(width * height * Marshal.SizeOf(typeof(short)));
            // The static _acqCallback is passed so that the delegate behind the function pointer
            // stays reachable while the SDK holds it.
            _acqRecordPtr = EzSensor.VDACQ_Connect(1, _acqCallback, IntPtr.Zero, _frameBufferPtr, 1);
            if (_acqRecordPtr == IntPtr.Zero) {
                string detail = string.IsNullOrEmpty(_lastAcqCallbackMessage) ? string.Empty : " SDK message: " + _lastAcqCallbackMessage;
                throw new Exception("Failed to connect to sensor." + detail);
            }

            tVDACQ_CallBackRec recordStruct = (tVDACQ_CallBackRec) Marshal.PtrToStructure(_acqRecordPtr, typeof(tVDACQ_CallBackRec));
            // For a message such as "... SerialID X123", the split returns "X123", meaning the
            // text after the first marker up to any second one.
            if (!string.IsNullOrEmpty(recordStruct.rMsg) && recordStruct.rMsg.Contains("SerialID ")) {
                SerialNumber = recordStruct.rMsg.Split(new string[] { "SerialID " }, StringSplitOptions.None)[1];
            }

            // After StartFrame succeeds, IsTriggered can poll the record.
            if (!EzSensor.VDACQ_StartFrame(_acqRecordPtr)) throw new Exception("Failed to start the frame.");
        }

        /// <summary>
        /// Copies the record on every call and reports true once rCapturePercent equals 0xff (255).
        /// It needs InitializeSensor to have set the record pointer.
        /// </summary>
        public static bool IsTriggered() {
            if (Program.MainForm.InvokeRequired) {
                return (bool) Program.MainForm.Invoke(new Func<bool>(() => { return IsTriggered(); }));
            }

            tVDACQ_CallBackRec recordStruct = (tVDACQ_CallBackRec) Marshal.PtrToStructure(_acqRecordPtr, typeof(tVDACQ_CallBackRec));
            return recordStruct.rCapturePercent == 0xff;
        }

        public static SixLabors.ImageSharp.Image GetCorrectionImage() {// throws Exception
            if (Program.MainForm == null) throw new InvalidOperationException("Acquisition Agent main window is not available.");
            if (Program.MainForm.InvokeRequired) {
                return (SixLabors.ImageSharp.Image)Program.MainForm.Invoke(new Func<SixLabors.ImageSharp.Image>(GetCorrectionImage));
            }

            // Each of the six flag values goes to VDC_Process in turn over the same frame buffer,
            // and each pass has to report completion before the next one starts.
            int[] iterationFlags = {
                1, 2, 4, 8, 16, 32
            };
            foreach (int flag in iterationFlags) {
                _calRecordPtr = EzSensor.VDC_Process(flag, _calCallback, IntPtr.Zero, _frameBufferPtr);
                if (_calRecordPtr == IntPtr.Zero) {
                    throw new Exception(string.Format("Vatech VDC_Process returned no calibration record. Flag:{0}", flag));
                }

                DateTime time = DateTime.Now;
                bool completed = false;
                // Checks every 100 ms for about one second per pass, so about ten reads at most.
                // rCalibPercent of 0xff ends the wait, and all six passes can take roughly six
                // seconds in the worst case.
                while (DateTime.Now - time < TimeSpan.FromMilliseconds(1000)) {
                    System.Threading.Thread.Sleep(100);
                    tVDC_CallBackRec recordStruct = (tVDC_CallBackRec) Marshal.PtrToStructure(_calRecordPtr, typeof(tVDC_CallBackRec));
                    if (recordStruct.rCalibPercent == 0xff) {
                        completed = true;
                        break;
                    }
                }
                if (!completed) throw new Exception(string.Format("Calibration timed out. Flag:{0}", flag));
            }

            // Output dimensions come from the processing side and size the image buffer, again at
            // two bytes per pixel.
            EzSensor.VDC_GetImageDim(out var width, out var height);

            _imageBufferPtr = Marshal.AllocHGlobal(width * height * Marshal.SizeOf(typeof(short)));
            // Fills the image buffer from the processed frame buffer, and later steps read only
            // the image buffer.
            EzSensor.VDC_CutImage(_frameBufferPtr, _imageBufferPtr);

            // The mask is disposed as soon as auto-exposure has used it.
            using (var mask = CreateSensorMask(width, height)) {
                ImageUtility.AutoExposure.Apply(_imageBufferPtr, mask, width, height, true);
            }

            byte[] array = new byte[width * height * 2];
            Marshal.Copy(_imageBufferPtr, array, 0, array.Length);

            byte[] image = new byte[width * height];
            // On little-endian Windows, byte i*2+1 is the high byte of sample i, so the pixel is
            // the sample divided by 256 and then inverted. For example, 0x1234 gives 0x12, which
            // is 18, and the stored value is 237.
            for (int i = 0; i < image.Length; i++) {
                image[i] = array[i * 2 + 1];
                image[i] = (byte) (255 - image[i]);
            }

            // L8 stores one byte per pixel, matching the array built above.
            return SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.L8>(image, width, height);
        }

        /// <summary>
        /// Builds a black mask the size of the image with two white right triangles in the bottom
        /// corners, then flips it vertically so they end in the top corners. Using the default 140,
        /// the cut-off is 121: the left triangle has vertices (0,h−126), (126,h) and (0,h), and the
        /// right one has (w,h−121), (w−121,h) and (w,h).
        /// </summary>
        private static SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> CreateSensorMask(int width, int height) {
            var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>(width, height);

            int rcCutOff = GetRcCutOff() - 19;
            var points1 = new SixLabors.ImageSharp.PointF[3] { new SixLabors.ImageSharp.PointF(0, height - rcCutOff - 5), new SixLabors.ImageSharp.PointF(rcCutOff + 5, height), new SixLabors.ImageSharp.PointF(0, height) };
            var points2 = new SixLabors.ImageSharp.PointF[3] { new SixLabors.ImageSharp.PointF(width, height - rcCutOff), new SixLabors.ImageSharp.PointF(width - rcCutOff, height), new SixLabors.ImageSharp.PointF(width, height) };
            image.Mutate(x => x.FillPolygon(SixLabors.ImageSharp.Color.White, points1).FillPolygon(SixLabors.ImageSharp.Color.White, points2));

            image.Mutate(x => x.Flip(SixLabors.ImageSharp.Processing.FlipMode.Vertical));

            return image;
        }

        /// <summary>
        /// Reads RCCutOff from the Settings section of the stored configuration path. It returns
        /// 140 when there is no path, the file is missing, the section or key is absent, or the
        /// value is not an integer.
        /// </summary>
        private static int GetRcCutOff() {
            string iniFile = _sensorIniPath;
            if (string.IsNullOrEmpty(iniFile) || !System.IO.File.Exists(iniFile)) return 140;

            var parser = new IniParser.FileIniDataParser();
            // Malformed lines are skipped instead of making the parse throw.
            parser.Parser.Configuration.SkipInvalidLines = true;
            var iniData = parser.ReadFile(iniFile, System.Text.Encoding.Default);
            if (iniData.Sections.ContainsSection("Settings") &&
                iniData.Sections["Settings"].ContainsKey("RCCutOff") &&
                int.TryParse(iniData.Sections["Settings"]["RCCutOff"], out var rcCutOff)) {
                return rcCutOff;
            }
            return 140;
        }

        /// <summary>
        /// Does nothing when there is no acquisition record or the library is not loaded, so it can
        /// run before initialization or after close.
        /// </summary>
        public static void Abort() {// throws Exception
            if (Program.MainForm.InvokeRequired) {
                Program.MainForm.Invoke(new Action(Abort));
                return;
            }
            if (_acqRecordPtr != IntPtr.Zero && _ezSensorNative != null) {
                EzSensor.VDACQ_Abort(_acqRecordPtr);
            }
        }

        public static void CloseSensor() {// throws Exception
            // Also runs when the main form is gone, in which case the body runs on the calling
            // thread.
            if (Program.MainForm != null && Program.MainForm.InvokeRequired) {
                Program.MainForm.Invoke(new Action(CloseSensor));
                return;
            }

            if (_imageBufferPtr != IntPtr.Zero) {
                Marshal.FreeHGlobal(_imageBufferPtr);
                _imageBufferPtr = IntPtr.Zero;
            }

            if (_ezSensorNative != null) {
                // The acquisition record is aborted before it is closed.
                if (_acqRecordPtr != IntPtr.Zero) {
                    EzSensor.VDACQ_Abort(_acqRecordPtr);
                    EzSensor.VDACQ_Close(_acqRecordPtr);
                    _acqRecordPtr = IntPtr.Zero;
                }

                if (_calRecordPtr != IntPtr.Zero) {
                    EzSensor.VDC_Close(_calRecordPtr);
                    _calRecordPtr = IntPtr.Zero;
                }
            } else {
                _acqRecordPtr = IntPtr.Zero;
                _calRecordPtr = IntPtr.Zero;
            }

            // The frame buffer is freed only after the records that were given it have been
            // closed.
            if (_frameBufferPtr != IntPtr.Zero) {
                Marshal.FreeHGlobal(_frameBufferPtr);
                _frameBufferPtr = IntPtr.Zero;
            }

            // The module is unloaded last and the session variable is removed, so a new session
            // starts again with PrepareForConnectedSensor.
            ReleaseEzSensorNative();
            ClearVatechSession();
        }

        /// <summary>
        /// Static readonly fields keep both delegates reachable for the life of the process.
        /// Without them, the garbage collector could free a delegate whose function pointer native
        /// code still calls.
        /// </summary>
        private static readonly Callback _acqCallback = new Callback(OnAcqCallback);
        private static readonly Callback _calCallback = new Callback(OnCalCallback);

        /// <summary>
        /// Keeps the latest non-empty message for InitializeSensor's error text and logs it. Empty
        /// records or messages are ignored.
        /// </summary>
        private static void OnAcqCallback(IntPtr ptr) {
            if (ptr == IntPtr.Zero) return;
            tVDACQ_CallBackRec record = (tVDACQ_CallBackRec)Marshal.PtrToStructure(ptr, typeof(tVDACQ_CallBackRec));
            if (string.IsNullOrEmpty(record.rMsg)) return;
            _lastAcqCallbackMessage = record.rMsg;
            Program.Logger.LogDebug("Vatech VDACQ callback: " + record.rMsg);
        }

        /// <summary>
        /// Logs non-empty processing messages only and keeps no state.
        /// </summary>
        private static void OnCalCallback(IntPtr ptr) {
            if (ptr == IntPtr.Zero) return;
            tVDC_CallBackRec record = (tVDC_CallBackRec)Marshal.PtrToStructure(ptr, typeof(tVDC_CallBackRec));
            if (string.IsNullOrEmpty(record.rMsg)) return;
            Program.Logger.LogDebug("Vatech VDC callback: " + record.rMsg);
        }
    }
}
