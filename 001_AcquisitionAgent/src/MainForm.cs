using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.NativeCodec;
using Acquisition_Agent.Behaviors;
using Acquisition_Agent.Properties;
using Acquisition_Agent.Wrappers.AgentNative;
using BitFactory.Logging;
using Microsoft.Extensions.DependencyInjection;
using Agent.Common;
using Agent.Common.Behaviors;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;
using SslProtocols = System.Security.Authentication.SslProtocols;
using AcquisitionBehavior = Agent.Common.Behaviors.AcquisitionBehavior;

namespace Acquisition_Agent
{
    public partial class MainForm : Form
    {
        #region Constants

        /// <summary>
        /// Milliseconds to wait for the offline server or Chrome to exit, and the pause before
        /// looking for a surviving offline Chrome window.
        /// </summary>
        const int ExitWaitTime = 2000;
        /// <summary>
        /// Environment variable names and value handed to the offline server process so it starts
        /// in the offline environment with the chosen content root.
        /// </summary>
        const string AspNetCoreEnvironmentVariable = "ASPNETCORE_ENVIRONMENT";
        const string AspNetCoreContentRootVariable = "ASPNETCORE_CONTENTROOT";
        const string OfflineEnvironmentName = "Offline";

        #endregion

        #region Private Fields

        /// <summary>
        /// Created and configured once in the constructor; it is stopped and started again on
        /// session changes rather than replaced.
        /// </summary>
        readonly WebSocketServer _webSocketServer;

        /// <summary>
        /// Non-null only while the preferences dialog is open, which keeps a second one from
        /// opening.
        /// </summary>
        private Form _preferencesDialog;

        /// <summary>
        /// Kept so a later update check can close and dispose the previous dialog before showing a
        /// new one.
        /// </summary>
        AutoUpdateDialog _autoUpdateDialog;

        /// <summary>
        /// The offline server and the Chrome window it serves; each is null when not running and is
        /// disposed before being cleared.
        /// </summary>
        Process _offlineServerProcess;
        Process _offlineChromeProcess;

        #endregion

        #region Constructors

        /// <summary>
        /// The secure flag chooses whether the WebSocket server uses TLS with the bundled
        /// certificate.
        /// </summary>
        public MainForm(bool secure)
        {
            // Designer controls must exist first, because the offline menu items and tray icon are
            // set up further down.
            InitializeComponent();

            // Since .Net 4,5 security protocol enum entest does not have
            // TLSv1.1 nor TLSv1.2 but is included as an official enum definition.
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;

            // Setup framework wide DICOM and Fellow Oak Dicom
            new DicomSetupBuilder()
                .RegisterServices(s => s.AddFellowOakDicom()
                        .AddTranscoderManager<NativeTranscoderManager>()
                        .AddImageManager<ImageSharpImageManager>())
                .Build();

            // Load ini data
            try
            {
                // Settings load comes before everything that reads AgentSettings; on failure the
                // error is logged and startup continues with whatever values AgentSettings already
                // holds.
                AgentSettings.LoadIni();
            }
            catch (Exception ex)
            {
                Program.Logger.LogError($"Error loading INI settings. Message: {ex.Message}");
                Program.Logger.LogError(ex);
            }

            // Setup the Logger
            Program.Logger.SeverityThreshold = AgentSettings.EnableDebugLogging
                ? LogSeverity.Debug
                : LogSeverity.Information;

            // Setup the shared Logger instance
            MessageBroker.Logger = Program.Logger;


            // Setup static instances
            AcquisitionBehavior.OversizeImageLimit = AgentSettings.OversizeImageLimit;
            // Behavior limits and flags are static, so every session of every endpoint shares
            // these values.
            AcquisitionBehavior.OversizeModelLimit = AgentSettings.OversizeModelLimit;
            AcquisitionBehavior.OversizeVolumeLimit = AgentSettings.OversizeVolumeLimit;
            AcquisitionBehavior.IniData = AgentSettings.IniData;
            AcquisitionBehavior.DCMTKPath = System.IO.Path.Combine(Application.StartupPath, @"DCMTK");
            AcquisitionBehavior.CompressVolumes = AgentSettings.CompressVolumes;
            AcquisitionBehavior.RetainLastVolume = AgentSettings.RetainLastVolume;
            AcquisitionBehavior.UseInternalPatientId = AgentSettings.UseInternalPatientId;
            AcquisitionBehavior.SanitizeImageHandler = Behaviors.AcquisitionBehavior.SanitizeImage;
            // Chooses the cache folder from the loaded settings; also public so it can be called
            // again once settings change.
            UpdateCachePath();
            // Clears leftover DICOM files and subfolders from a previous run before the Share
            // endpoint is registered.
            CleanupShareFolder();
            SimulationImage.InitializeSimulationImages(
                System.IO.Path.Combine(Application.StartupPath, @"SimulationImages"));

            // Offline settings
            var offline = AgentSettings.GetOfflineLayout();
            Program.Logger.LogInfo($"Offline sync path: {offline.SyncPath}");
            // The offline menu entry and its separator are shown only when the offline server
            // executable exists at startup.
            startOfflineModeToolStripMenuItem.Visible =
                toolStripSeparator2.Visible =
                File.Exists(offline.ServerPath);

            // Setup the web socket server
            _webSocketServer = new WebSocketServer(IPAddress.Parse("127.0.0.1"), 8844, secure);
            // Without the secure flag the server listens on plain WebSocket and no certificate is
            // loaded.
            if (secure)
            {
                // The certificate is read from a .pfx file beside the executable; a missing file
                // or wrong password throws here and ends construction.
                _webSocketServer.SslConfiguration.ServerCertificate =
                    new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        System.IO.Path.Combine(Application.StartupPath, "AcquisitionAgent.pfx"),
                        "PFX_PASSWORD_PLACEHOLDER");
                _webSocketServer.SslConfiguration.EnabledSslProtocols =
                    SslProtocols.Tls |
                    SslProtocols.Tls11 |
                    SslProtocols.Tls12;
            }

            // Setup the behaviors
            _webSocketServer.AddWebSocketService<AgentBehavior>("/Agent", be => { be.BehaviorName = "AgentBehavior"; });
            // Each service is bound to a path, and the configuration lambda runs for every new
            // session, setting its name and, for some endpoints, its folders.
            _webSocketServer.AddWebSocketService<BridgeBehavior>("/Bridge",
                be => { be.BehaviorName = "BridgeBehavior"; });
            _webSocketServer.AddWebSocketService<CacheBehavior>("/Cache", be => { be.BehaviorName = "CacheBehavior"; });
            _webSocketServer.AddWebSocketService<DigitalPanCephBehavior>("/DigitalPanCeph",
                be => { be.BehaviorName = "DigitalPanCephBehavior"; });
            _webSocketServer.AddWebSocketService<FileImportBehavior>("/FileImport",
                be => { be.BehaviorName = "FileImportBehavior"; });
            _webSocketServer.AddWebSocketService<ImageRecoveryBehavior>("/ImageRecovery", be =>
            {
                be.BehaviorName = "ImageRecoveryBehavior";
                be.RecoveryPath = System.IO.Path.Combine(Application.StartupPath, "Recovery");
            });
            _webSocketServer.AddWebSocketService<IntraoralCameraBehavior>("/IntraoralCamera",
                be => { be.BehaviorName = "IntraoralCameraBehavior"; });
            _webSocketServer.AddWebSocketService<IntraoralSensorBehavior>("/IntraoralSensor",
                be => { be.BehaviorName = "IntraoralSensorBehavior"; });
            _webSocketServer.AddWebSocketService<LegacyIntraoralCameraBehavior>("/LegacyIntraoralCamera",
                be => { be.BehaviorName = "LegacyIntraoralCameraBehavior"; });
            _webSocketServer.AddWebSocketService<MultiFileImportBehavior>("/MultiFileImport",
                be => { be.BehaviorName = "MultiFileImportBehavior"; });
            _webSocketServer.AddWebSocketService<PhosphorPlateBehavior>("/PhosphorPlate",
                be => { be.BehaviorName = "PhosphorPlateBehavior"; });
            _webSocketServer.AddWebSocketService<PhosphorPlateSimulationBehavior>("/PhosphorPlateSimulation",
                be => { be.BehaviorName = "PhosphorPlateSimulationBehavior"; });
            _webSocketServer.AddWebSocketService<ShareBehavior>("/Share", be =>
            {
                be.BehaviorName = "ShareBehavior";
                be.SharePath = System.IO.Path.Combine(Application.StartupPath, "Share");
            });
            // The setting is read once here, so switching between randomized and fixed simulation
            // images needs a restart.
            if (AgentSettings.RandomizeSimulationImages)
                _webSocketServer.AddWebSocketService<RandomizedSimulationBehavior>("/Simulation",
                    be => { be.BehaviorName = "SimulationBehavior"; });
            else
                _webSocketServer.AddWebSocketService<SimulationBehavior>("/Simulation",
                    be => { be.BehaviorName = "SimulationBehavior"; });
            _webSocketServer.AddWebSocketService<SoftwareBridgeBehavior>("/SoftwareBridge",
                be => { be.BehaviorName = "SoftwareBridgeBehavior"; });
            // The Sync endpoint writes to the offline sync path and shares the Recovery folder
            // with the ImageRecovery endpoint.
            _webSocketServer.AddWebSocketService<SyncBehavior>("/Sync", be =>
            {
                be.BehaviorName = "Sync";
                be.SyncPath = offline.SyncPath;
                be.RecoveryPath = System.IO.Path.Combine(Application.StartupPath, "Recovery");
            });
            _webSocketServer.AddWebSocketService<TwainBehavior>("/Twain", be => { be.BehaviorName = "TwainBehavior"; });
            _webSocketServer.AddWebSocketService<UtilityBehavior>("/Utility",
                be => { be.BehaviorName = "UtilityBehavior"; });
            _webSocketServer.AddWebSocketService<ConeBeamBehavior>("/ConeBeam",
                be => { be.BehaviorName = "ConeBeamBehavior"; });
            _webSocketServer.AddWebSocketService<SettingsBehavior>("/Settings",
                be => { be.BehaviorName = "SettingsBehavior"; });
        

            // A start failure, typically a port already in use, only shows a message;
            // MainFormShown then sees the server is not listening and exits.
            try
            {
                _webSocketServer.Start();
                Program.Logger.LogInfo("Web socket server started.");
            }
            catch (Exception e)
            {
                Program.Logger.LogError(e.Message);
                MessageBox.Show(Resources.StringPortInUseError, Resources.StringError);
            }

            // Replace code-gen settings
            StartPosition = FormStartPosition.Manual;
            // The form is kept out of the taskbar and placed off screen, since it serves only as
            // an owner window and message target.
            ShowInTaskbar = false;

            // Finds the smallest X and Y over all screens, starting from 0,0. With screens at
            // (0,0) and (-1920,0) this gives (-1920,0).
            var location = Point.Empty;
            foreach (var screen in Screen.AllScreens)
            {
                if (screen.Bounds.X < location.X)
                    location.X = screen.Bounds.X;
                if (screen.Bounds.Y < location.Y)
                    location.Y = screen.Bounds.Y;
            }

            // Places the whole form above and left of every screen, so even if shown it stays out
            // of view.
            Location = new Point(location.X - Width, location.Y - Height);

            _notifyIcon.Icon = new Icon(System.IO.Path.Combine(Application.StartupPath, "Icon.ico"));
        }

        /// <summary>
        /// Update the cache path
        /// </summary>
        public void UpdateCachePath()
        {
            // A configured volume cache is kept between runs; otherwise a temporary Cache folder
            // beside the executable is used.
            if (AgentSettings.UseVolumeCache)
            {
                CacheBehavior.IsTemporaryCache = false;
                CacheBehavior.CachePath = AgentSettings.VolumeCachePath;
                return;
            }
            
            CacheBehavior.IsTemporaryCache = true;
            CacheBehavior.CachePath = System.IO.Path.Combine(Application.StartupPath, "Cache");

        }



        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Receiving window message 0x8400 shuts the agent down through the same path as the
            // Exit menu; the message still reaches the base handler.
            if (m.Msg == 0x8400)
                ExitApplication();

            // Restore base message handler
            base.WndProc(ref m);
        }

        #endregion

        void MainFormShown(object sender, EventArgs e)
        {
            // Hides the form as soon as it is first shown, leaving only the tray icon.
            Hide();

            // Covers a failed start in the constructor: with nothing listening the agent has no
            // purpose and exits.
            if (!_webSocketServer.IsListening)
            {
                Program.Logger.LogWarning("Web socket server is not listening. Exiting application.");
                Application.Exit();
            }
        }

        void MainFormFormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops listening and saves settings on close; hiding the tray icon keeps it from
            // lingering after exit.
            _webSocketServer.Stop();
            AgentSettings.SaveIni();
            _notifyIcon.Visible = false;
        }

        void ButtonPreferencesClick(object sender, EventArgs e)
        {
            ShowPreferencesDialog();
        }

        void ButtonExitClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Update the Web Socket server based upon the current session.
        /// </summary>
        public void UpdateWebSocketServer()
        {
            // Compares the active console session with this process's session: the server runs
            // only when they match.
            try
            {
                var sessId = Win32.Kernel32.WTSGetActiveConsoleSessionId();
                var myId = Process.GetCurrentProcess().SessionId;
                if (sessId == myId)
                {
                    // Not awaited, so this method returns while retries continue on the UI
                    // thread's context.
                    StartWebSocketServer();
                }
                else
                {
                    _webSocketServer.Stop();
                    Program.Logger.LogInfo("Web socket server stopped.");

                    // The native connection is released on a thread-pool thread so the calling
                    // thread is not blocked.
                    if (AgentNativeWrapper.IsInitialized)
                    {
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            AgentNativeWrapper.ReleaseConnection();
                        });
                    }



                }
            }
            catch (Exception e)
            {
                Program.Logger.LogError($"Error updating web socket server on session switch: {e}");
            }

        }

        private async Task StartWebSocketServer()
        {
            // Up to 10 attempts 500 ms apart, about 4.5 seconds in all, for the port to become
            // free.
            const int maxAttempts = 10;
            const int retryDelayMs = 500;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    _webSocketServer.Start();
                    Program.Logger.LogInfo("Web socket server started.");
                    return; // success
                }
                catch (Exception e)
                {
                    // On the last failed attempt the full exception is logged and the method gives
                    // up with the server stopped.
                    if (attempt == maxAttempts)
                    {
                        Program.Logger.LogError($"Web socket server failed to start after {maxAttempts} attempts: {e}");
                        return;
                    }

                    Program.Logger.LogWarning($"Web socket server failed to start (attempt {attempt}/{maxAttempts}): {e.Message}");
                    // ConfigureAwait(true) resumes on the UI context, so later attempts and
                    // logging run there too.
                    await Task.Delay(retryDelayMs).ConfigureAwait(true);
                }
            }
        }



        void NotifyIconClick(object sender, EventArgs e)
        {
            // Visibility is worked out on every click, so settings changes apply without a
            // restart: the item shows only with an update URL set and the link not hidden.
            checkForUpdatesToolStripMenuItem.Visible = !string.IsNullOrEmpty(AgentSettings.AutoUpdateUrl) && 
                                                       !AgentSettings.HideCheckForUpdatesLink;
            _contextMenuStrip.Show(Cursor.Position);
        }

        void PreferencesToolStripMenuItemClick(object sender, EventArgs e)
        {
            ShowPreferencesDialog();
        }

        private void CheckForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Without an update URL there is nothing to check, so the user is told and no request
            // is made.
            if (string.IsNullOrEmpty(AgentSettings.AutoUpdateUrl))
            {
                MessageBox.Show(Resources.StringUnitializedCheckError, Resources.StringError);
                return;
            }
            
            var updateFound = false;
            try
            {
                // Any exception from the check is logged and reported, and no dialog is opened.
                updateFound = AutoUpdate.PerformCurrentAutoUpdateCheck(AgentSettings.AutoUpdateUrl);
            }
            catch (Exception ex)
            {
                Program.Logger.LogError("An error occurred while checking for updates.");
                Program.Logger.LogError(ex);
                MessageBox.Show(Resources.StringAgentCheckError, Resources.StringError);
                return;
            }

            if (updateFound)
            {
                // Only one update dialog exists at a time: an earlier one is closed if visible and
                // disposed before being replaced.
                if (_autoUpdateDialog != null)
                {
                    if (_autoUpdateDialog.Visible)
                        _autoUpdateDialog.Close();
                    _autoUpdateDialog.Dispose();
                }
                _autoUpdateDialog = new AutoUpdateDialog
                {
                    BaseUrl = AgentSettings.AutoUpdateUrl
                };
                // Shown non-modally, so the tray menu stays usable while the dialog is open.
                _autoUpdateDialog.Show();
            }
            else
                MessageBox.Show(Resources.StringAgentUpToDate, Resources.StringInfo);
        }

        /// <summary>
        /// Start the Offline mode server.
        /// </summary>
        void startOfflineModeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Release the server process if it has exited
            if (_offlineServerProcess != null && _offlineServerProcess.HasExited)
            {
                // A server that has exited on its own is cleared here so the click below starts a
                // new one.
                _offlineServerProcess.Dispose();
                _offlineServerProcess = null;
            }

            // Stop chrome process at any time
            StopOfflineChrome();

            // Start new server process
            if (_offlineServerProcess == null)
            {
                // Paths are read again on each click, and both the executable and its content root
                // must exist before anything is launched.
                var offline = AgentSettings.GetOfflineLayout();
                var exe = offline.ServerPath;
                if (!File.Exists(exe))
                {
                    Program.Logger.LogError($"Offline server not found: {exe}");
                    MessageBox.Show($"Offline server not found:\n{exe}", Resources.StringError);
                    return;
                }

                var contentRoot = offline.ContentRoot;
                if (!Directory.Exists(contentRoot))
                {
                    Program.Logger.LogError($"Offline content root not found: {contentRoot}");
                    MessageBox.Show($"Offline content root not found:\n{contentRoot}", Resources.StringError);
                    return;
                }

                Program.Logger.LogInfo($"Starting Offline server. Exe: {exe}; ContentRoot: {contentRoot}");

                // Output is redirected so the agent can see the server's startup line; no window
                // is created for it.
                _offlineServerProcess =
                    new Process
                    {
                        StartInfo =
                            new ProcessStartInfo
                            {
                                CreateNoWindow = true,
                                Environment =
                                {
                                    [AspNetCoreEnvironmentVariable] = OfflineEnvironmentName,
                                    [AspNetCoreContentRootVariable] = contentRoot
                                },
                                FileName = exe,
                                RedirectStandardOutput = true,
                                UseShellExecute = false,
                                WorkingDirectory = contentRoot
                            }
                    };
                // The handler is attached before Start so no output line is missed; Chrome is
                // opened by the handler, not here.
                _offlineServerProcess.OutputDataReceived += _offlineServerProcess_OutputDataReceived;
                _offlineServerProcess.Start();
                _offlineServerProcess.BeginOutputReadLine();
            }
            else
                // Start chrome process
                StartOfflineChrome();
        }

        /// <summary>
        /// Runs on a background thread for each output line until the startup line appears.
        /// </summary>
        private void _offlineServerProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // After "Application started." reading stops, so later output is ignored, and the
            // browser window is opened.
            if (e.Data != null && e.Data.Contains("Application started."))
            {
                _offlineServerProcess.CancelOutputRead();
                StartOfflineChrome();
            }
        }

        /// <summary>
        /// Runs when the tracked Chrome process exits. That process may exit while its window lives
        /// on in another chrome process, so after a pause it looks for a chrome window titled
        /// "Imaging Offline".
        /// </summary>
        private void _offlineChromeProcess_Exited(object sender, EventArgs e)
        {
            _offlineChromeProcess.Dispose();
            _offlineChromeProcess = null;

            Thread.Sleep(ExitWaitTime);

            // If such a window exists, that process becomes the one tracked and this handler is
            // attached to it again.
            _offlineChromeProcess = Process.GetProcessesByName("chrome")
                .FirstOrDefault(p => p.MainWindowTitle.Contains("Imaging Offline"));
            // With no offline window left, the offline server is no longer needed and is stopped.
            if (_offlineChromeProcess == null)
            {
                // Stop server process
                StopOfflineServer();
                return;
            }
            _offlineChromeProcess.EnableRaisingEvents = true;
            _offlineChromeProcess.Exited += _offlineChromeProcess_Exited;
        }

        void ExitToolStripMenuItemClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Display the Preferences Dialog
        /// </summary>
        private void ShowPreferencesDialog()
        {
            // Returns at once while a preferences dialog is already open.
            if (_preferencesDialog != null)
                return;

            // The dialog is modal and disposed on return; the field is then cleared so the next
            // request can open a new one.
            using (_preferencesDialog = new PreferencesDialog())
            {
                ShowDialogAtPoint(_preferencesDialog, Cursor.Position);
            }

            _preferencesDialog = null;
        }

        /// <summary>
        /// Puts the dialog at the bottom-right corner of the working area of the screen under the
        /// point. With a 1920x1040 working area and a 400x300 dialog it lands at (1520,740).
        /// </summary>
        private void ShowDialogAtPoint(Form dialog, Point anchorPoint)
        {
            var screen = Screen.FromPoint(anchorPoint).WorkingArea;
            // Math.Max keeps the dialog's left and top edges on screen when it is larger than the
            // working area.
            var x = Math.Max(screen.Left, screen.Right - dialog.Size.Width);
            var y = Math.Max(screen.Top, screen.Bottom - dialog.Size.Height);
            var dialogLocation = new Point(x, y);
            dialog.Location = dialogLocation;

            // The form's off-screen location is restored afterwards, even if showing the dialog
            // throws.
            var previousLocation = Location;
            try
            {
                // Force WinForms centering to use the target screen instead of this taskbar app window.
                Location = dialogLocation;
                dialog.ShowDialog(this);
            }
            finally
            {
                Location = previousLocation;
            }
        }

        /// <summary>
        /// Exit Application
        /// </summary>
        void ExitApplication()
        {
            // Chrome is stopped before the server, with its exit handler detached first so that
            // handler cannot also stop the server.
            StopOfflineChrome();
            StopOfflineServer();
            Application.Exit();
        }

        /// <summary>
        /// Asks the offline server to shut down with Ctrl+C, and kills it if it is still running
        /// after the wait.
        /// </summary>
        void StopOfflineServer()
        {
            if (_offlineServerProcess == null)
                return;

            // Ctrl+C can be sent only on Windows NT and only after attaching to the server's
            // console.
            if (!_offlineServerProcess.HasExited)
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Win32.Kernel32.AttachConsole((uint)_offlineServerProcess.Id))
                {
                    // This process ignores Ctrl+C before sending it, so the event sent to the
                    // shared console does not end the agent itself.
                    Win32.Kernel32.SetConsoleCtrlHandler(null, true);
                    // Process group 0 sends the event to every process attached to the console,
                    // which includes the server.
                    Win32.Kernel32.GenerateConsoleCtrlEvent(Win32.Kernel32.CtrlTypes.CTRL_C_EVENT, 0);
                    Win32.Kernel32.FreeConsole();
                    // Waits up to ExitWaitTime (2000 ms) for a clean exit before restoring normal
                    // Ctrl+C handling.
                    _offlineServerProcess.WaitForExit(ExitWaitTime);
                    Win32.Kernel32.SetConsoleCtrlHandler(null, false);
                }

            // Covers both a failed attach and a server that ignored Ctrl+C.
            if (!_offlineServerProcess.HasExited)
                _offlineServerProcess.Kill();

            _offlineServerProcess.Dispose();
            _offlineServerProcess = null;
        }

        /// <summary>
        /// Does nothing while a Chrome process is tracked, so a second window is not opened.
        /// </summary>
        private void StartOfflineChrome()
        {
            if (_offlineChromeProcess != null)
                return;

            // Opens the local offline site in a new Chrome window; EnableRaisingEvents is needed
            // for the Exited handler to fire.
            _offlineChromeProcess = new Process
            {
                StartInfo =
                {
                    Arguments = "https://localhost:8855  --new-window",
                    FileName = "chrome.exe",
                },
                EnableRaisingEvents = true
            };
            _offlineChromeProcess.Exited += _offlineChromeProcess_Exited;
            _offlineChromeProcess.Start();
        }

        /// <summary>
        /// Tries a graceful close first, then a kill, and always disposes and clears the tracked
        /// process.
        /// </summary>
        private void StopOfflineChrome()
        {
            if (_offlineChromeProcess == null)
                return;

            // Detached first so closing Chrome here does not run the handler, which would
            // re-attach to another window or stop the server.
            _offlineChromeProcess.Exited -= _offlineChromeProcess_Exited;
            if (!_offlineChromeProcess.HasExited)
            {
                _offlineChromeProcess.CloseMainWindow();
                _offlineChromeProcess.WaitForExit(ExitWaitTime);
            }

            // Kills only while a chrome window titled "Imaging Offline" still exists; otherwise
            // the tracked process is left running and just released.
            if (!_offlineChromeProcess.HasExited)
            {
                if (Process.GetProcessesByName("chrome")
                        .FirstOrDefault(p => p.MainWindowTitle.Contains("Imaging Offline")) != null)
                    _offlineChromeProcess.Kill();
            }

            _offlineChromeProcess.Dispose();
            _offlineChromeProcess = null;
        }

        /// <summary>
        /// Remove all potentially large files from the share folder
        /// </summary>
        private void CleanupShareFolder()
        {
            // Only top-level .dcm files and all subfolders are removed; other top-level files
            // stay.
            try
            {
                var path = Path.Combine(Application.StartupPath, "Share");
                // A missing Share folder is logged and left as it is; it is not created here.
                if (!Directory.Exists(path))
                {
                    Program.Logger.LogWarning($"Share path does not exist at: {path}");
                    return;
                }

                foreach (var file in Directory.GetFiles(path, "*.dcm", SearchOption.TopDirectoryOnly))
                {
                    File.Delete(file);
                }

                foreach (var directory in Directory.GetDirectories(path))
                {
                    Directory.Delete(directory, recursive: true);
                }


            }
            catch (Exception ex)
            {
                // Any failure stops the cleanup at that point, so some files may remain; the error
                // is logged and startup goes on.
                Program.Logger.LogError($"Error cleaning share folder. Message: {ex.Message}");
                Program.Logger.LogError(ex);
            }
            
        }

    }
}
