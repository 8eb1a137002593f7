/*
 * Runs a line-oriented worker that relays JSON commands from standard input to native
 * `AgentNative` calls and writes one JSON reply per command to standard output. `Main` reads each
 * request line, `Dispatch` maps its `Command` to a single native call and fills a
 * `WorkerResponse`, and `Main` writes that response with `ResponseMarker` in front. The loop ends
 * on a `Shutdown` command or when input closes. An optional parent process ID starts
 * `WatchParent`, which ends the process once that parent disappears.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace PolarisWorker
{
    internal static class Program
    {
        /// <summary>
        /// Every response line starts with this prefix followed directly by the serialized
        /// `WorkerResponse`, so a reader can strip it and parse the rest as JSON.
        /// </summary>
        internal const string ResponseMarker = "POLARIS_RESP::";

        /// <summary>
        /// All entry points use `Cdecl`. The bool parameters and returns are marshalled as one byte
        /// (`I1`), and strings are passed as ANSI.
        /// </summary>
        [DllImport("AgentNative", EntryPoint = "GetLastApiError", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetLastApiError();

        [DllImport("AgentNative", EntryPoint = "Initialize", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Initialize(string libraryDir, string correctionDir, [MarshalAs(UnmanagedType.I1)] bool enableLogging, string logPath);

        [DllImport("AgentNative", EntryPoint = "Free", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Free();

        [DllImport("AgentNative", EntryPoint = "GetDeviceCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetDeviceCount(ref int count);

        [DllImport("AgentNative", EntryPoint = "Arm", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Arm();

        [DllImport("AgentNative", EntryPoint = "Disarm", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Disarm();

        [DllImport("AgentNative", EntryPoint = "IsArmed", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsArmed();

        [DllImport("AgentNative", EntryPoint = "IsTriggered", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsTriggered();

        [DllImport("AgentNative", EntryPoint = "IsImageReady", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsImageReady();

        [DllImport("AgentNative", EntryPoint = "GetSensorSerial", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetSensorSerial(StringBuilder serial, int size);

        [DllImport("AgentNative", EntryPoint = "GetPixelSpacing", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPixelSpacing(ref int pixelSpacing);

        [DllImport("AgentNative", EntryPoint = "GetImageSize", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetImageSize(ref int width, ref int height, int binningMode);

        [DllImport("AgentNative", EntryPoint = "GetImage", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetImage(IntPtr image, int width, int height, int binningMode);

        /// <summary>
        /// `args[0]`, when it parses as an integer, is the parent process ID to watch. Without it
        /// the worker runs until `Shutdown` or end of input.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length >= 1 && int.TryParse(args[0], out int parentPid))
            {
                // The thread is a background thread, so it never keeps the process alive once
                // `Main` returns.
                new System.Threading.Thread(() => WatchParent(parentPid)) { IsBackground = true }.Start();
            }

            // UTF-8 without a byte order mark, so the first output line begins with the marker
            // itself and not with BOM bytes.
            Encoding generalEncoding = new UTF8Encoding(false);
            StreamReader reader = new StreamReader(Console.OpenStandardInput(), generalEncoding);
            StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), generalEncoding);

            string line;
            // A null from `ReadLine` means standard input was closed, which ends the loop the same
            // way as a normal exit.
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                WorkerResponse response;
                try
                {
                    // Any failure becomes an error response: bad JSON, a null request (from the
                    // literal `null`) that fails in `Dispatch`, or an exception from a native
                    // call. The loop keeps running after it.
                    WorkerRequest request = JsonConvert.DeserializeObject<WorkerRequest>(line);
                    response = Dispatch(request);
                }
                catch (Exception ex)
                {
                    response = new WorkerResponse { Ok = false, ErrorMessage = ex.ToString() };
                }

                writer.WriteLine(ResponseMarker + JsonConvert.SerializeObject(response));
                // Flushing after each line lets the reader see the response at once, not when the
                // buffer fills.
                writer.Flush();

                // The `Shutdown` response is written and flushed before the loop exits.
                if (response.ShuttingDown)
                {
                    break;
                }
            }

            return 0;
        }

        private static void WatchParent(int parentPid)
        {
            try
            {
                // Polls, because under Mono WaitForExit returns at once for a process that is not
                // this one's child; GetProcessById throws once the parent is gone. The first look
                // comes after a second, once Main is reading: under Mono an exit while Main is
                // still starting stalls.
                do
                {
                    System.Threading.Thread.Sleep(1000);
                }
                while (!System.Diagnostics.Process.GetProcessById(parentPid).HasExited);
            }
            catch (Exception)
            {
                // Parent already gone or inaccessible; exit defensively.
            }

            // `Exit` ends the whole process, even while `Main` is blocked in `ReadLine`.
            Environment.Exit(0);
        }

        /// <summary>
        /// Calls exactly one native function per request and returns its results. `Ok` stays true
        /// for every known command, even when the native return code signals failure. A null
        /// `Command` falls to the default case and yields "Unknown command: ".
        /// </summary>
        private static WorkerResponse Dispatch(WorkerRequest request)
        {
            WorkerResponse response = new WorkerResponse();
            switch (request.Command)
            {
                case "Initialize":
                    response.ReturnCode = Initialize(request.LibraryDir, request.CorrectionDir, request.EnableLogging, request.LogPath);
                    break;

                case "GetDeviceCount":
                    {
                        int count = 0;
                        response.ReturnCode = GetDeviceCount(ref count);
                        response.Count = count;
                        break;
                    }

                case "Arm":
                    response.ReturnCode = Arm();
                    break;

                // `Disarm` returns nothing, so `ReturnCode` stays 0.
                case "Disarm":
                    Disarm();
                    break;

                case "IsArmed":
                    response.BoolResult = IsArmed();
                    break;

                case "IsTriggered":
                    response.BoolResult = IsTriggered();
                    break;

                case "IsImageReady":
                    response.BoolResult = IsImageReady();
                    break;

                case "GetSensorSerial":
                    // A `Capacity` of 0 or less falls back to 256 characters. The builder's
                    // capacity is passed as the size limit for the native write.
                    System.Text.StringBuilder serial = new StringBuilder(request.Capacity > 0 ? request.Capacity : 256);
                    response.ReturnCode = GetSensorSerial(serial, serial.Capacity);
                    response.Serial = serial.ToString();
                    break;

                case "GetPixelSpacing":
                    {
                        int pixelSpacing = 0;
                        response.ReturnCode = GetPixelSpacing(ref pixelSpacing);
                        response.PixelSpacing = pixelSpacing;
                        break;
                    }

                case "GetImageSize":
                    {
                        int width = 0;
                        int height = 0;
                        response.ReturnCode = GetImageSize(ref width, ref height, request.BinningMode);
                        response.Width = width;
                        response.Height = height;
                        break;
                    }

                case "GetImage":
                    {
                        // The buffer is sized only from the request, at two bytes per pixel. For
                        // example, 1000 × 1500 gives 3,000,000 bytes and a Base64 string of
                        // 4,000,000 characters. The width, height and binning mode sent need to
                        // match the image the native side writes.
                        int byteLength = request.Width * request.Height * 2; // 16-bit grayscale
                        IntPtr pMem = Marshal.AllocHGlobal(byteLength);
                        try
                        {
                            response.ReturnCode = GetImage(pMem, request.Width, request.Height, request.BinningMode);
                            // Image data is copied only on return code 0. Otherwise `ImageBase64`
                            // stays null.
                            if (response.ReturnCode == 0)
                            {
                                byte[] imageBuffer = new byte[byteLength];
                                Marshal.Copy(pMem, imageBuffer, 0, byteLength);
                                response.ImageBase64 = Convert.ToBase64String(imageBuffer);
                            }
                        }
                        finally
                        {
                            // Frees the unmanaged buffer even when `GetImage` or the copy throws.
                            Marshal.FreeHGlobal(pMem);
                        }
                        break;
                    }

                case "GetLastApiError":
                    response.ReturnCode = GetLastApiError();
                    break;

                case "Shutdown":
                    // Releases the native library state. `ShuttingDown` then makes `Main` stop
                    // after this reply.
                    Free();
                    response.ShuttingDown = true;
                    break;

                default:
                    response.Ok = false;
                    response.ErrorMessage = "Unknown command: " + request.Command;
                    break;
            }

            return response;
        }
    }
}
