/*
 * Wraps a native imaging-sensor driver that runs inside a separate worker process. Each static
 * call sends one JSON request line to that process and maps the reply back onto return codes and
 * out parameters. One lifecycle lock guards the initialized and in-progress flags and the
 * inactivity timer. Callers initialize first, then bracket each capture with the starting and
 * completed notifications, so the timer is stopped during a capture and restarted after it. On
 * timeout, release or process exit, the sensor is disarmed if armed and the worker is shut down,
 * which drops the driver session. A separate check reads a shared lock file to see whether another
 * running program holds the sensor.
 */
using Acquisition_Agent.Wrappers.AgentNative;
using BitFactory.Logging;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Acquisition_Agent.Wrappers.AgentNative
{
    public static class AgentNativeWrapper
    {
        /// <summary>
        /// Only read by HasExternalPolarisLock; nothing in this class creates, writes or deletes
        /// this file.
        /// </summary>
        private const string PolarisLockPath = @"C:\ProgramData\DEXIS Imaging\Polaris\PolarisLock";
        public const int PolarisArmErrorCalibrationNotReady = 1003; // Polaris C_ERR_CAL_NOT_READY.

        /// <summary>
        /// Lock-file owners that count as this program itself, matched case-insensitively, so a
        /// lock recorded by the agent or its worker never blocks a scan.
        /// </summary>
        private static readonly string[] OwnProcessNames = { "PolarisWorker.exe", "Acquisition Agent.exe" };
        /// <summary>
        /// Guards _initialized, _acquisitionInProgress, _processExitHandlerRegistered and
        /// _inactivityTimer. Worker calls made under it then take the client's I/O lock, so the
        /// order is always lifecycle lock first, I/O lock second.
        /// </summary>
        private static readonly object _lifecycleLock = new object();
        /// <summary>
        /// One client shared by every static method; it outlives driver sessions and starts a new
        /// child process whenever EnsureStarted finds none running.
        /// </summary>
        private static readonly PolarisWorkerClient _worker = new PolarisWorkerClient();

        /// <summary>
        /// Set only after the worker answers Initialize with SUCCESS; cleared on release and when
        /// the worker is found dead.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// While set, the inactivity callback returns without releasing, so a running capture is
        /// never released by the timer.
        /// </summary>
        private static bool _acquisitionInProgress;
        private static bool _processExitHandlerRegistered;

        // Releases the native driver after a period of no use so the sensor is free for
        // other imaging applications.
        private static Timer _inactivityTimer;

        /// <summary>
        /// Read under the lock so it sees flag writes made by the pool thread that runs the
        /// inactivity release.
        /// </summary>
        public static bool IsInitialized { get { lock (_lifecycleLock) return _initialized; } }

        /// <summary>
        /// Returns SUCCESS without contacting the worker when a live session exists. Otherwise it
        /// starts the worker if needed and sends Initialize. A failing code such as ERR_LOADDRIVER
        /// (-5) leaves the flag false, so the next call retries. Exceptions from the worker client
        /// reach the caller. No inactivity timer is started here; the first one is armed by a
        /// completed or aborted acquisition.
        /// </summary>
        public static int InitializeAgentNative(string libraryDir, string correctionDir, bool enableLogging, string logPath)
        {
            lock (_lifecycleLock)
            {
                if (_initialized && _worker.IsAlive)
                    return (int)Error.SUCCESS;

                if (_initialized && !_worker.IsAlive)
                {
                    // The worker serves the wrapper methods, so a dead worker means the driver
                    // session is gone: fall through and initialize a fresh one.
                    Program.Logger.LogWarning("Polaris worker process is no longer running; reinitializing.");
                    _initialized = false;
                }

                // Hooked once; the handler removes itself when it runs, so exit cleanup happens at
                // most once.
                if (!_processExitHandlerRegistered)
                {
                    AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
                    _processExitHandlerRegistered = true;
                }

                // Loading the Polaris DLLs in a separate child process keeps the driver session
                // releasable when the inactivity timer fires.
                _worker.EnsureStarted();
                // Send throws when the worker is not running, times out or reports Ok=false; the
                // flag then stays false.
                var response = _worker.Send(new PolarisWorker.WorkerRequest
                {
                    Command = "Initialize",
                    LibraryDir = libraryDir,
                    CorrectionDir = correctionDir,
                    EnableLogging = enableLogging,
                    LogPath = logPath
                });

                if (response.ReturnCode == (int)Error.SUCCESS)
                    _initialized = true;

                return response.ReturnCode;
            }
        }

        /// <summary>
        /// Cancels any pending release before a capture. Like every lifecycle method, it detaches
        /// the timer under the lock and disposes it afterwards; a callback that already fired still
        /// rechecks the flags under the lock and sees the capture in progress.
        /// </summary>
        public static void NotifyAcquisitionStarting()
        {
            Timer timerToDispose;
            lock (_lifecycleLock)
            {
                timerToDispose = DetachInactivityTimer();
                _acquisitionInProgress = true;
            }
            timerToDispose?.Dispose();
        }

        /// <summary>
        /// Clears the flag and arms a fresh one-shot countdown. When not initialized,
        /// ScheduleInactivityTimer only detaches the old timer, so nothing is scheduled.
        /// </summary>
        public static void NotifyAcquisitionCompleted()
        {
            Timer timerToDispose;
            lock (_lifecycleLock)
            {
                _acquisitionInProgress = false;
                timerToDispose = ScheduleInactivityTimer();
            }
            timerToDispose?.Dispose();
        }

        // A client-initiated interruption disarms Polaris synchronously.
        public static void AbortAcquisition()
        {
            // Stays null when not initialized, so no timer is touched.
            Timer timerToDispose = null;
            lock (_lifecycleLock)
            {
                _acquisitionInProgress = false;
                if (_initialized)
                {
                    // The countdown restarts before the disarm attempt, so a failing disarm still
                    // leaves the session scheduled for release.
                    timerToDispose = ScheduleInactivityTimer();
                    try
                    {
                        if (IsArmed()) Disarm();
                    }
                    catch (Exception ex)
                    {
                        // Logged, not thrown, so abort always completes with the in-progress flag
                        // cleared.
                        Program.Logger.LogWarning($"Error disarming Polaris during abort: {ex.Message}");
                    }
                }
            }
            timerToDispose?.Dispose();
        }

        /// <summary>
        /// Releases at once, even in the middle of a capture; ReleaseNativeConnection only logs a
        /// warning in that case.
        /// </summary>
        public static void ReleaseConnection()
        {
            Timer timerToDispose;
            lock (_lifecycleLock)
            {
                timerToDispose = DetachInactivityTimer();
                ReleaseNativeConnection();
            }
            timerToDispose?.Dispose();
        }

        // True when another running process is recorded as the owner in the Polaris lock file.
        // Detection only: the file is never deleted or overwritten. A lock whose recorded
        // process is no longer running is stale and does not block the scan.
        public static bool HasExternalPolarisLock()
        {
            // While this program holds the driver, any lock file is taken to be its own, so the
            // file is not read.
            if (IsInitialized)
                return false;

            if (!File.Exists(PolarisLockPath))
                return false;

            try
            {
                string contents;
                // Sharing ReadWrite and Delete lets the read succeed while the owner still has the
                // file open or is removing it.
                using (var stream = new FileStream(PolarisLockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    contents = reader.ReadToEnd();
                // Pulls the first "Process" string value with a regex rather than a full JSON
                // parse; for example "Process": "Viewer.exe" yields Viewer.exe.
                var clientMatch = Regex.Match(contents, "\"Process\"(?!Version)\\s*:\\s*\"([^\"]+)\"");
                // A file without a recorded owner does not block.
                if (!clientMatch.Success)
                    return false;

                var recordedProcess = clientMatch.Groups[1].Value.Trim();
                if (Array.Exists(OwnProcessNames, name => string.Equals(recordedProcess, name, StringComparison.OrdinalIgnoreCase)))
                    return false;

                // IsProcessRunning answers true when it cannot check, so an unreadable process
                // list blocks the scan.
                if (IsProcessRunning(recordedProcess))
                    return true;

                // User and Time are used only in the log line; a missing key gives an empty string
                // because a failed match's group value is empty.
                var user = Regex.Match(contents, "\"User\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                var time = Regex.Match(contents, "\"Time\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                Program.Logger.LogInfo($"Stale Polaris lock from {recordedProcess} (User: {user}, Time: {time}); owner not running, proceeding.");
                return false;
            }
            catch (Exception ex)
            {
                // Any read or regex failure is treated as no external lock.
                Program.Logger.LogWarning($"Could not read Polaris lock file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Process lookup by name takes the name without its extension, so "Viewer.exe" is searched
        /// as "Viewer". Any lookup error counts as running. Returned Process objects are disposed
        /// because only the count is needed.
        /// </summary>
        private static bool IsProcessRunning(string processName)
        {
            var name = processName.Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);

            try
            {
                var matches = Process.GetProcessesByName(name);
                foreach (var process in matches)
                    process.Dispose();
                return matches.Length > 0;
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"Could not check whether Polaris lock owner {processName} is running: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Must be called under the lifecycle lock; hands the current timer back so the caller can
        /// dispose it after releasing the lock.
        /// </summary>
        private static Timer DetachInactivityTimer()
        {
            var timer = _inactivityTimer;
            _inactivityTimer = null;
            return timer;
        }

        /// <summary>
        /// Replaces the current timer with a one-shot timer (period InfiniteTimeSpan) and returns
        /// the old one for disposal. When not initialized there is nothing to release, so it only
        /// detaches.
        /// </summary>
        private static Timer ScheduleInactivityTimer()
        {
            if (!_initialized)
                return DetachInactivityTimer();

            var timer = _inactivityTimer;
            _inactivityTimer = new Timer(OnInactivityTimeout, null, GetInactivityTimeout(), Timeout.InfiniteTimeSpan);
            return timer;
        }

        /// <summary>
        /// Non-positive settings fall back to five minutes: 0 or -3 give 5 minutes, while 10 gives
        /// 10 minutes.
        /// </summary>
        private static TimeSpan GetInactivityTimeout()
        {
            var minutes = AgentSettings.DexisPolarisInactivityTimeoutMinutes;
            if (minutes <= 0)
                minutes = 5;
            return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Caller holds the lifecycle lock. It disarms if armed, logging any errors, then shuts the
        /// worker down and clears both flags. When not initialized, only the in-progress flag is
        /// cleared.
        /// </summary>
        private static void ReleaseNativeConnection(string infoMessage = null)
        {
            if (_acquisitionInProgress)
                Program.Logger.LogWarning("Releasing Polaris connection while acquisition is in progress.");

            if (!_initialized)
            {
                _acquisitionInProgress = false;
                return;
            }

            Program.Logger.LogInfo(infoMessage ?? "Polaris driver connection released.");
            try
            {
                if (IsArmed())
                    Disarm();
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"Error disarming Polaris before release: {ex.Message}");
            }

            // Ending the worker process is what frees the driver session.
            _worker.Shutdown();
            _initialized = false;
            _acquisitionInProgress = false;
        }

        /// <summary>
        /// The timer thread only queues work; the release runs on a pool thread. The flags are
        /// rechecked under the lock because a capture may have started, or a release may have
        /// happened, after the timer fired.
        /// </summary>
        private static void OnInactivityTimeout(object state)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Timer timerToDispose;
                    lock (_lifecycleLock)
                    {
                        if (_acquisitionInProgress || !_initialized)
                            return;

                        // Detached before the release so a later schedule does not return and
                        // dispose a timer that is already finished.
                        timerToDispose = DetachInactivityTimer();
                        ReleaseNativeConnection("Polaris inactivity timeout reached; releasing driver connection.");
                    }
                    timerToDispose?.Dispose();
                }
                catch (Exception ex)
                {
                    // Caught here so a failed release is logged instead of escaping on a pool
                    // thread.
                    Program.Logger.LogError($"Polaris inactivity release failed: {ex}");
                }
            });
        }

        /// <summary>
        /// Unsubscribes first, then releases, so the worker is asked to shut down when the agent
        /// exits.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            AppDomain.CurrentDomain.ProcessExit -= CurrentDomain_ProcessExit;
            ReleaseConnection();
        }

        /// <summary>
        /// Logs every code. A code other than SUCCESS throws with the worker's last error appended;
        /// for -10 the message reads "... Code: -10 LastError: n." Fetching the last error is
        /// itself a worker call and may throw instead.
        /// </summary>
        public static void CheckReturn(string functionCall, int returnCode)
        {
            Program.Logger.LogDebug($"Function: {functionCall} returned: {returnCode}");

            if ((Error)returnCode != Error.SUCCESS)
            {
                var lastError = GetLastApiError();
                throw new Exception($"{functionCall} returned an error. Code: {returnCode} LastError: {lastError}.");
            }
        }

        /// <summary>
        /// Raises on either the ERR_NOSENSORS code (-8) or a zero count; other error codes with a
        /// nonzero count pass.
        /// </summary>
        public static void ThrowIfDexisSensorDisconnected()
        {
            var deviceCount = 0;
            if (GetDeviceCount(ref deviceCount) == (int)Error.ERR_NOSENSORS || deviceCount == 0)
                throw new Exception("No sensors are connected.");
        }

        /// <summary>
        /// This and the calls below go straight to the worker without checking _initialized; Send
        /// throws when no worker is running.
        /// </summary>
        public static int GetLastApiError()
        {
            return _worker.Send(new PolarisWorker.WorkerRequest { Command = "GetLastApiError" }).ReturnCode;
        }

        public static int GetDeviceCount(ref int count)
        {
            var response = _worker.Send(new PolarisWorker.WorkerRequest { Command = "GetDeviceCount" });
            // The count is copied even when the return code reports failure.
            count = response.Count;
            return response.ReturnCode;
        }

        public static int Arm()
        {
            return _worker.Send(new PolarisWorker.WorkerRequest { Command = "Arm" }).ReturnCode;
        }

        /// <summary>
        /// The driver's return code is discarded; only worker-level failures surface, as exceptions
        /// from Send.
        /// </summary>
        public static void Disarm()
        {
            _worker.Send(new PolarisWorker.WorkerRequest { Command = "Disarm" });
        }

        public static bool IsArmed()
        {
            return _worker.Send(new PolarisWorker.WorkerRequest { Command = "IsArmed" }).BoolResult;
        }

        public static bool IsTriggered()
        {
            return _worker.Send(new PolarisWorker.WorkerRequest { Command = "IsTriggered" }).BoolResult;
        }

        public static bool IsImageReady()
        {
            return _worker.Send(new PolarisWorker.WorkerRequest { Command = "IsImageReady" }).BoolResult;
        }

        public static int GetSensorSerial(StringBuilder serial, int size)
        {
            // The size travels to the worker as Capacity; the builder's contents are replaced with
            // whatever serial text comes back.
            var response = _worker.Send(new PolarisWorker.WorkerRequest { Command = "GetSensorSerial", Capacity = size });
            serial.Clear();
            serial.Append(response.Serial);
            return response.ReturnCode;
        }

        public static int GetPixelSpacing(ref int pixelSpacing)
        {
            var response = _worker.Send(new PolarisWorker.WorkerRequest { Command = "GetPixelSpacing" });
            pixelSpacing = response.PixelSpacing;
            return response.ReturnCode;
        }

        public static int GetImageSize(ref int width, ref int height, BinningMode binningMode)
        {
            // Sent as the enum's integer value: UnBinned is 0 and Binned is 1.
            var response = _worker.Send(new PolarisWorker.WorkerRequest { Command = "GetImageSize", BinningMode = (int)binningMode });
            width = response.Width;
            height = response.Height;
            return response.ReturnCode;
        }

        /// <summary>
        /// The image must point to a buffer at least as large as the decoded frame, because
        /// Marshal.Copy writes bytes.Length bytes there. Nothing is copied on a failing code or an
        /// empty payload.
        /// </summary>
        public static int GetImage(nint image, int width, int height, BinningMode binningMode)
        {
            var response = _worker.Send(new PolarisWorker.WorkerRequest
            {
                Command = "GetImage",
                Width = width,
                Height = height,
                BinningMode = (int)binningMode
            });

            // The worker returns the frame pixels base64-encoded; they are copied into the
            // caller-owned buffer here.
            if (response.ReturnCode == (int)Error.SUCCESS && !string.IsNullOrEmpty(response.ImageBase64))
            {
                var bytes = Convert.FromBase64String(response.ImageBase64);
                Marshal.Copy(bytes, 0, image, bytes.Length);
            }

            return response.ReturnCode;
        }

        /// <summary>
        /// Return codes exchanged with the worker; SUCCESS is the only value the wrapper treats as
        /// success.
        /// </summary>
        public enum Error
        {
            SUCCESS = 0,
            FAIL = -1,
            ERR_LOADAPI = -2,
            ERR_GETPROCAPI = -3,
            ERR_INITIALIZE = -4,
            ERR_LOADDRIVER = -5,
            ERR_GETPROCDRIVER = -6,
            ERR_NOTREADY_DOWNLOAD = -7,
            ERR_NOSENSORS = -8,
            ERR_MULTIPLESENSORS = -9,
            ERR_ARM = -10
        }

        public enum BinningMode
        {
            UnBinned,
            Binned
        }
    }

    // Owns a child PolarisWorker.exe process and services AgentNativeWrapper requests over a
    // line-delimited JSON protocol. All access to the process and its streams is serialized
    // through _ioLock.
    internal sealed class PolarisWorkerClient
    {
        /// <summary>
        /// Per-response wait; when it runs out, the worker is killed.
        /// </summary>
        private const int ResponseTimeoutMs = 30000;
        /// <summary>
        /// The count of consecutive unframed lines allowed per response: the 201st such line makes
        /// Send give up and discard the worker.
        /// </summary>
        private const int MaxUnframedLinesPerResponse = 200;
        /// <summary>
        /// Prefix that marks a framed response line; the text after it is the response JSON.
        /// </summary>
        private const string ResponseMarker = "POLARIS_RESP::";

        private readonly object _ioLock = new object();
        /// <summary>
        /// Set together with _stdin in EnsureStarted and cleared together with it in
        /// DisposeProcessLocked.
        /// </summary>
        private Process _process;
        private StreamWriter _stdin;

        // Process.HasExited can throw InvalidOperationException once the OS handle has been
        // released (dispose race); treat that as a dead worker rather than letting the
        // exception escape to callers that only do a plain liveness check.
        public bool IsAlive
        {
            get
            {
                lock (_ioLock)
                {
                    if (_process == null) return false;
                    try
                    {
                        return !_process.HasExited;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while a worker is running. Otherwise it discards any dead process and
        /// launches a new worker from the agent's base directory.
        /// </summary>
        public void EnsureStarted()
        {
            lock (_ioLock)
            {
                if (_process != null && !_process.HasExited)
                    return;

                DisposeProcessLocked();

                // The Polaris DLLs hold the driver session per process, so the driver is loaded
                // in a child process; ending the worker releases the driver.
                var workerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PolarisWorker.exe");
                // UTF-8 without a BOM in both directions; a BOM on the first write would
                // corrupt the worker's first request line.
                var utf8NoBom = new UTF8Encoding(false);
                var startInfo = new ProcessStartInfo
                {
                    FileName = workerPath,
                    // The worker is given this process's id so it can exit when the Agent
                    // process is gone.
                    Arguments = Process.GetCurrentProcess().Id.ToString(),
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = utf8NoBom,
                    StandardErrorEncoding = utf8NoBom,
                    CreateNoWindow = true
                };

                var process = new Process { StartInfo = startInfo };
                // Stderr is drained asynchronously into the log, so the child cannot stall on a
                // full stderr pipe while stdout is read synchronously.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Program.Logger.LogWarning("PolarisWorker stderr: " + e.Data);
                };
                process.Start();
                process.BeginErrorReadLine();

                // The writer wraps the raw stdin stream with the BOM-less encoding.
                _stdin = new StreamWriter(process.StandardInput.BaseStream, utf8NoBom, 1024, leaveOpen: true);
                _process = process;
            }
        }

        /// <summary>
        /// Writes one JSON line and reads until a marker line, all under the I/O lock, so requests
        /// and replies pair one to one. A broken pipe, a timeout, end of stream or a flood of
        /// unframed lines disposes the process, so IsAlive turns false and the next initialize
        /// restarts the worker. Bad JSON or Ok=false throws but keeps the process.
        /// </summary>
        public PolarisWorker.WorkerResponse Send(PolarisWorker.WorkerRequest request)
        {
            lock (_ioLock)
            {
                if (_process == null || _process.HasExited)
                    throw new Exception("Polaris worker process is not running.");

                var requestJson = JsonConvert.SerializeObject(request);
                string line;
                try
                {
                    _stdin.WriteLine(requestJson);
                    _stdin.Flush();
                }
                catch (Exception ex)
                {
                    DisposeProcessLocked();
                    throw new Exception($"Polaris worker process exited unexpectedly while sending {request.Command}: {ex.Message}");
                }

                // Native Polaris DLLs may write unframed diagnostics to the same stdout
                // stream; skip them until the framed response arrives.
                var unframedLines = 0;
                while (true)
                {
                    try
                    {
                        line = ReadLineWithTimeout(_process.StandardOutput, ResponseTimeoutMs);
                    }
                    catch (TimeoutException)
                    {
                        Program.Logger.LogError($"Polaris worker did not respond to {request.Command} within {ResponseTimeoutMs}ms; killing it.");
                        KillLocked();
                        DisposeProcessLocked();
                        throw new Exception($"Polaris worker process did not respond to {request.Command} within {ResponseTimeoutMs}ms and was killed.");
                    }
                    catch (Exception ex)
                    {
                        DisposeProcessLocked();
                        throw new Exception($"Polaris worker process exited unexpectedly while waiting for a response to {request.Command}: {ex.Message}");
                    }

                    // Null means end of stream: the worker closed its stdout.
                    if (line == null)
                    {
                        var exitCode = GetExitCodeSafe();
                        DisposeProcessLocked();
                        throw new Exception($"Polaris worker process exited unexpectedly (exit code {exitCode}) while waiting for a response to {request.Command}.");
                    }

                    if (line.StartsWith(ResponseMarker, StringComparison.Ordinal))
                        break;

                    Program.Logger.LogWarning($"Ignoring unframed line on Polaris worker stdout while waiting for a {request.Command} response: {line}");
                    if (++unframedLines > MaxUnframedLinesPerResponse)
                    {
                        DisposeProcessLocked();
                        throw new Exception($"Polaris worker produced {MaxUnframedLinesPerResponse} consecutive unframed stdout lines while waiting for a response to {request.Command}; giving up.");
                    }
                }

                // A line such as "POLARIS_RESP::{...}" leaves just "{...}" for deserialization.
                var responseJson = line.Substring(ResponseMarker.Length);
                PolarisWorker.WorkerResponse response;
                try
                {
                    response = JsonConvert.DeserializeObject<PolarisWorker.WorkerResponse>(responseJson);
                }
                catch (JsonException ex)
                {
                    throw new Exception($"Polaris worker process returned malformed JSON for {request.Command}: {ex.Message}");
                }

                if (response == null)
                    throw new Exception($"Polaris worker process returned an unreadable response to {request.Command}.");

                // Ok=false is a worker-side failure, separate from the driver return code carried
                // in ReturnCode.
                if (!response.Ok)
                    throw new Exception($"Polaris worker process failed to process {request.Command}: {response.ErrorMessage}");

                return response;
            }
        }

        /// <summary>
        /// Sends Shutdown without waiting for a reply, allows up to 5 seconds to exit, then kills.
        /// The process is disposed in every case.
        /// </summary>
        public void Shutdown()
        {
            lock (_ioLock)
            {
                if (_process == null)
                    return;

                if (!_process.HasExited)
                {
                    try
                    {
                        // Shutdown has no response line to wait for, so it is written directly
                        // rather than through Send().
                        var request = new PolarisWorker.WorkerRequest { Command = "Shutdown" };
                        _stdin.WriteLine(JsonConvert.SerializeObject(request));
                        _stdin.Flush();
                    }
                    catch (Exception ex)
                    {
                        Program.Logger.LogWarning($"Error requesting Polaris worker shutdown: {ex.Message}");
                    }

                    // Wait (bounded) for the worker to tear its driver session down before
                    // killing it.
                    if (!_process.WaitForExit(5000))
                    {
                        Program.Logger.LogWarning("Polaris worker did not exit in time after Shutdown; killing it.");
                        KillLocked();
                    }
                }

                DisposeProcessLocked();
            }
        }

        // Reads a line with a timeout. The read runs on a pooled task so a blocked read does
        // not hold the caller past the timeout.
        private static string ReadLineWithTimeout(StreamReader reader, int timeoutMs)
        {
            // The blocking ReadLine runs on a pool task; the caller waits at most timeoutMs for it
            // to finish.
            var readTask = Task.Run(() => reader.ReadLine());
            if (readTask.Wait(timeoutMs))
                return readTask.Result;

            throw new TimeoutException($"No response within {timeoutMs}ms.");
        }

        /// <summary>
        /// Returns -1 while the process is still running or when its state can no longer be read.
        /// </summary>
        private int GetExitCodeSafe()
        {
            try
            {
                return _process.HasExited ? _process.ExitCode : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Kills, then waits up to 2 seconds; errors are ignored because the process may already be
        /// gone.
        /// </summary>
        private void KillLocked()
        {
            try { _process.Kill(); } catch { /* already exiting or exited */ }
            try { _process.WaitForExit(2000); } catch { /* best effort */ }
        }

        /// <summary>
        /// Can be called repeatedly; after it runs, both fields are null and Send throws until
        /// EnsureStarted runs again.
        /// </summary>
        private void DisposeProcessLocked()
        {
            try { _stdin?.Dispose(); } catch { /* pipe may already be broken */ }
            _stdin = null;

            if (_process == null)
                return;

            try { _process.Dispose(); } catch { /* handle already released */ }
            _process = null;
        }
    }
}
