/*
 * Keeps the agent's settings as static properties over one shared IniData that is loaded from, and
 * saved to, an INI file beside the executable. It also works out a per-version user data folder,
 * the folders and server executable used for offline mode, and string protection through the
 * Windows Data Protection API. Every setting property forwards to ReadPropertyValue or
 * WritePropertyValue, and CallerMemberName passes the property's own name to SettingsUtility along
 * with IniData and this type. LoadIni should run before any setting is read: it replaces IniData
 * with the parsed file and strips a fixed set of older keys in memory, and those removals reach
 * disk only when SaveIni writes IniData back. GetOfflineLayout first picks a content root, then
 * finds a server path from that root, and returns both in an OfflineLayout whose SyncPath hangs
 * off the root.
 */
using Agent.Common;
using IniParser;
using IniParser.Model;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Acquisition_Agent
{
    /// <summary>
    /// An INI file named "Acquisition Agent.ini" in the same path as the .EXE holds the settings,
    /// which are loaded from and saved to that INI file.
    /// The settings in this file are used broadly across the solution to track Acquisition Agent settings, operation state
    /// and any associated data.
    /// </summary>
    public static class AgentSettings
    {
        /// <summary>
        /// Folder, file and configuration names that GetOfflineLayout and ResolveOfflineServerPath
        /// join into candidate paths. Server candidates are built as bin, then an optional x86,
        /// then Debug or Release, then net8.0, then the executable name.
        /// </summary>
        private const string OfflineFolderName = "Offline";
        private const string CoreProjectFolderName = "GalneZo.Core";
        private const string CoreExecutableFileName = "GalneZo.Core.exe";
        private const string AppDataFolderName = "App_Data";
        private const string WwwRootFolderName = "wwwroot";
        private const string OfflineAppSettingsFileName = "appsettings.Offline.json";
        /// <summary>
        /// Four .. segments. Once joined to StartupPath and passed through Path.GetFullPath, each
        /// segment drops one trailing folder, and then the last name is appended.
        /// </summary>
        private const string RelativeCoreProjectPath = @"..\..\..\..\GalneZo.Core";
        private const string BinFolderName = "bin";
        private const string X86PlatformFolderName = "x86";
        private const string DebugConfigurationFolderName = "Debug";
        private const string ReleaseConfigurationFolderName = "Release";
        private const string Net80TargetFrameworkFolderName = "net8.0";

        // Global data is stored in the local .ini file
        public static readonly string GlobalSettingsPath = Path.Combine(Application.StartupPath, "Acquisition Agent.ini");

        // The per-user application data path includes the version of the agent executable so that
        // each installed version keeps its own data
        private static string _appDataPath = "";
        /// <summary>
        /// Computed once and cached in _appDataPath. The cache test looks for an empty string, and
        /// a failure throws before the field is assigned, so a failed access leaves the cache empty
        /// and the next access tries again from the start.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                if (String.IsNullOrEmpty(_appDataPath))
                {
                    string userAppDataPath = Path.GetDirectoryName(Application.UserAppDataPath);

                    // GetDirectoryName returns null for a root path, so this single test covers
                    // both null and empty before the path is used in Path.Combine.
                    if (String.IsNullOrEmpty(userAppDataPath))
                        throw new Exception("Could not retrieve the UserAppDataPath.");

                    // The version comes from the file Acquisition Agent.exe in StartupPath, so the
                    // folder name follows that file. If the file is absent, every access to
                    // AppDataPath throws until it appears.
                    string agentPath = Path.Combine(Application.StartupPath, "Acquisition Agent.exe");

                    if (!File.Exists(agentPath))
                        throw new Exception("Acquisition Agent.exe does not exist.");

                    string applicationVersion = System.Reflection.AssemblyName.GetAssemblyName(agentPath).Version.ToString();

                    // Combine Agent App path with Agent version
                    _appDataPath = Path.Combine(userAppDataPath, applicationVersion);

                    // Create directory if it does not exist
                    if (!Directory.Exists(_appDataPath))
                        Directory.CreateDirectory(_appDataPath);
                }
                return _appDataPath;
            }
        }

        // IniData that is read or writen to the Global Settings Path
        public static IniData IniData = new IniData();

        /// <summary>
        /// Every setting property has this shape. SettingSection names the INI section, and
        /// SettingDefault holds the default as text even for bool and int properties. The getter
        /// unboxes whatever the helper returns, so the helper must hand back a boxed value of
        /// exactly the property's type, or the cast throws InvalidCastException.
        /// </summary>
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool EnableDebugLogging { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool RandomizeSimulationImages { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool AddVideoGraphToROT { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// The three Oversize limits are plain ints with defaults of 25, 100 and 1000. Nothing in
        /// this class checks their range, so callers get whatever the INI file holds.
        /// </summary>
        [SettingSection("Debug"), SettingDefault("25")]
        public static int OversizeImageLimit { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("100")]
        public static int OversizeModelLimit { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("1000")]
        public static int OversizeVolumeLimit { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool RetainLastVolume { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool UseInternalPatientId { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool HideCheckForUpdatesLink { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("15")]
        public static int TwainEnumerationTimeout { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// OfflineContentRootPath and OfflineServerPath are the overrides that GetOfflineLayout and
        /// ResolveOfflineServerPath read. The empty defaults mean no override. A value is used only
        /// after Trim and Path.GetFullPath, and only if that directory or file exists, so a
        /// relative entry resolves against the process's current directory.
        /// </summary>
        [SettingSection("Debug"), SettingDefault("")]
        public static string OfflineContentRootPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Debug"), SettingDefault("")]
        public static string OfflineServerPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// Resolves the offline content root in three steps. First comes the OfflineContentRootPath
        /// override, if that directory exists. Next comes a source tree four levels above
        /// StartupPath, but only if it has both wwwroot and appsettings.Offline.json. Last comes
        /// StartupPath\Offline, which is used even if it is missing. The server path is then worked
        /// out from whichever root was chosen.
        /// </summary>
        public static OfflineLayout GetOfflineLayout()
        {
            // null means no root has been chosen yet. Each later step runs only while contentRoot
            // is still null, and that is what fixes the priority order of the three steps.
            string contentRoot = null;
            if (!String.IsNullOrWhiteSpace(OfflineContentRootPath))
            {
                // Trim removes stray spaces around the INI value, and GetFullPath turns a relative
                // entry into an absolute path before the existence test.
                string candidatePath = Path.GetFullPath(OfflineContentRootPath.Trim());
                // An override that names a folder which does not exist is ignored without notice,
                // and the source-tree check below takes over.
                if (Directory.Exists(candidatePath))
                    contentRoot = candidatePath;
            }

            if (contentRoot == null)
            {
                // Four parent steps from StartupPath. For example, ...\Agent\bin\x86\Debug\ leads
                // to ...\GalneZo.Core beside the agent project.
                string sourceTreeContentRoot = Path.GetFullPath(Path.Combine(Application.StartupPath, RelativeCoreProjectPath));
                // The source-tree folder wins only when wwwroot and appsettings.Offline.json are
                // both inside it. A bare folder with the right name therefore does not take
                // precedence over the installed Offline folder.
                if (LooksLikeOfflineContentRoot(sourceTreeContentRoot))
                    contentRoot = sourceTreeContentRoot;
            }

            if (contentRoot == null)
                contentRoot = Path.Combine(Application.StartupPath, OfflineFolderName);

            // The root is settled first because every server path other than the override is
            // derived from it.
            return new OfflineLayout(contentRoot, ResolveOfflineServerPath(contentRoot));
        }

        /// <summary>
        /// Chooses the server executable for a given content root. An existing override file wins,
        /// then the installed layout, then the first build output found on disk. When nothing
        /// exists, it still returns a path rather than null.
        /// </summary>
        private static string ResolveOfflineServerPath(string contentRoot)
        {
            // Only File.Exists is tested, so an override that names a folder or a missing file
            // falls through to the defaults below.
            if (!String.IsNullOrWhiteSpace(OfflineServerPath))
            {
                string candidatePath = Path.GetFullPath(OfflineServerPath.Trim());
                if (File.Exists(candidatePath))
                    return candidatePath;
            }

            string defaultInstalledServerPath = Path.Combine(Application.StartupPath, OfflineFolderName);
            // When the root is StartupPath\Offline, the executable is expected directly inside it
            // and is returned without an existence check. PathsEqual ignores case and a trailing
            // separator, so C:\App\Offline\ and c:\app\offline both match this case.
            if (PathsEqual(contentRoot, defaultInstalledServerPath))
                return Path.Combine(defaultInstalledServerPath, CoreExecutableFileName);

            // Build outputs are probed in a fixed order: x86 Debug, Debug, x86 Release, Release,
            // and finally the root itself. For example, if a root R has the executable only under
            // R\bin\Release\net8.0, the first three candidates miss and the fourth is returned.
            string debugServerPath = Path.Combine(contentRoot, BinFolderName, X86PlatformFolderName, DebugConfigurationFolderName, Net80TargetFrameworkFolderName, CoreExecutableFileName);
            foreach (string serverPath in new[]
            {
                debugServerPath,
                Path.Combine(contentRoot, BinFolderName, DebugConfigurationFolderName, Net80TargetFrameworkFolderName, CoreExecutableFileName),
                Path.Combine(contentRoot, BinFolderName, X86PlatformFolderName, ReleaseConfigurationFolderName, Net80TargetFrameworkFolderName, CoreExecutableFileName),
                Path.Combine(contentRoot, BinFolderName, ReleaseConfigurationFolderName, Net80TargetFrameworkFolderName, CoreExecutableFileName),
                Path.Combine(contentRoot, CoreExecutableFileName)
            })
            {
                // The first candidate that exists ends the search, so when several builds are
                // present, a Debug build takes precedence over a Release build.
                if (File.Exists(serverPath))
                    return serverPath;
            }

            // When no candidate exists on disk, the x86 Debug path is returned anyway, so callers
            // cannot assume that ServerPath exists.
            return debugServerPath;
        }

        private static bool LooksLikeOfflineContentRoot(string path)
        {
            // All three checks must pass. && stops at the first failure, so a missing root folder
            // is not probed any further.
            return Directory.Exists(path)
                && Directory.Exists(Path.Combine(path, WwwRootFolderName))
                && File.Exists(Path.Combine(path, OfflineAppSettingsFileName));
        }

        private static bool PathsEqual(string first, string second)
        {
            // Both paths are made absolute and stripped of trailing \ or / characters, then
            // compared ordinally and case-insensitively. For example, C:\App\Offline\ and
            // c:\app\offline compare equal, while two different spellings of the same folder
            // through a short name do not.
            return String.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        [SettingSection("Debug"), SettingDefault("False")]
        public static bool SendCarestreamDicom { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("General"), SettingDefault("False")]
        public static bool ApplyDexisDeviceFilter { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("General"), SettingDefault("False")]
        public static bool ApplyCarestreamDeviceFilter { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        // DICOM
        [SettingSection("Jpeg Compression"), SettingDefault("96")]
        public static int GrayscaleJpegQuality { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("DICOM"), SettingDefault("True")]
        public static bool CompressVolumes { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("DICOM"), SettingDefault("False")]
        public static bool UseVolumeCache { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("DICOM"), SettingDefault("")]
        public static string VolumeCachePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("DICOM"), SettingDefault("False")]
        public static bool IgnoreInvalidDicomHeader { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        // Auto Update
        [SettingSection("Auto Update"), SettingDefault("")]
        public static string AutoUpdateUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Auto Update"), SettingDefault("Agent Auto Update")]
        public static string AutoUpdateTitle { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// Each \\n here is an escaped backslash followed by n, so the stored default contains the
        /// two characters backslash and n, not line breaks. Turning them into new lines is left to
        /// whatever displays the text.
        /// </summary>
        [SettingSection("Auto Update"), SettingDefault("There is an update ready for the Acquisition Agent.\\n\\nDo you want to download and install the update now?\\n\\nAfter the update finishes downloading it will be automatically installed. Please select Yes on any prompts to allow software to be installed during this process.")]
        public static string AutoUpdateBody { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Auto Update"), SettingDefault("Remind Me Later")]
        public static string AutoUpdateButtonLater { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Auto Update"), SettingDefault("Download And Install")]
        public static string AutoUpdateButtonAccept { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        // Simulation Mode
        [SettingSection("Simulation"), SettingDefault("False")]
        public static bool EnableSimulationDevices { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        // File import settings
        [SettingSection("File Import"), SettingDefault("")]
        public static string InitialDirectory { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        // Cone Beam
        [SettingSection("Cone Beam"), SettingDefault("")]
        public static string ThreeDeeVolumeDownloadDirectory { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        // Twain settings
        [SettingSection("Twain"), SettingDefault("True")]
        public static bool TwainUseBufferedTransfer { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// TwainLastSourceList is one string. Any list structure inside it is defined by the code
        /// that writes it, not by this class.
        /// </summary>
        [SettingSection("Twain"), SettingDefault("")]
        public static string TwainLastSourceList { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #region Digital Sensor Settings

        /// <summary>
        /// The defaults in these regions are absolute Windows paths written as verbatim strings, so
        /// a single backslash is a separator. A site that installs elsewhere has to override the
        /// value in the INI file.
        /// </summary>
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\DEXIS\FlashDir")]
        public static string DexisCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool DexisUseBinnedCapture { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool DexisForcePlatinumFallback { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("5")]
        public static int DexisPolarisInactivityTimeoutMinutes { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool PlanmecaUseBinnedCapture { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// The three ScanX mode settings are ints with defaults of 2, 5 and 8. They are passed on
        /// as stored and are not checked against any range here.
        /// </summary>
        [SettingSection("Phosphor Plate"), SettingDefault("2")]
        public static int ScanXIntraoralMode { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("5")]
        public static int ScanXPanoramicMode { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("8")]
        public static int ScanXCephalometricMode { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("80")]
        public static int ScanXGamma { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("IMDA")]
        public static string VistaEasyDeviceType { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("")]
        public static string VistaEasyRegisteredDevice { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("True")]
        public static bool VistaEasyMirror { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Phosphor Plate"), SettingDefault("True")]
        public static bool VistaEasySendPatientId { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region Intraoral Camera Settings

        [SettingSection("Intraoral Camera"), SettingDefault("0")]
        public static int JoyNum { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Intraoral Camera"), SettingDefault("False")]
        public static bool UseJoyForGeneric { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Intraoral Camera"), SettingDefault("False")]
        public static bool UseStillForGeneric { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        /// <summary>
        /// The Rectangle default is the text 0, 0, 0, 0. The getter's unbox requires the helper to
        /// return a boxed Rectangle, not the string itself.
        /// </summary>
        [SettingSection("Intraoral Camera"), SettingDefault("0, 0, 0, 0")]
        public static Rectangle LegacyCaptureBounds { get { return (Rectangle)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Intraoral Camera"), SettingDefault("")]
        public static string LegacyCaptureDevice { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion

        #region Software Bridge Settings

        /// <summary>
        /// Install folders, mailbox files, OAuth endpoints, client values and stored tokens for
        /// several external applications all share the Software Bridge section. Because the helper
        /// gets only a property name and this type, the name alone tells these settings apart.
        /// </summary>
        [SettingSection("Software Bridge"), SettingDefault(@"C:\DEXIS")]
        public static string DexisApplicationPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("True")]
        public static bool DexisSearchPatFolder { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault(@"C:\DEXIS\DATA")]
        public static string DexisImagesPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault(@"V:\")]
        public static string DexisVolumesPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\Program Files\Sirona\SIDEXIS4")]
        public static string SidexisPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        /// <summary>
        /// Each mailbox is split into a folder setting and a file-name setting, so callers join the
        /// pair themselves. The agent's own pair defaults to a folder under ProgramData.
        /// </summary>
        [SettingSection("Software Bridge"), SettingDefault(@"C:\PDATA")]
        public static string SlidaMailboxPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("siomin.sdx")]
        public static string SlidaMailboxFile { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        
        [SettingSection("Software Bridge"), SettingDefault(@"C:\ProgramData\Acquisition Agent")]
        public static string AgentMailboxPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("AcquisitionAgent.sdx")]
        public static string AgentMailboxFile { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }


        /// <summary>
        /// A base URL, redirect URI, client id and client secret form one group per service.
        /// LoadIni deletes some exact older stored values of these keys, so a file written earlier
        /// no longer holds those entries.
        /// </summary>
        [SettingSection("Software Bridge"), SettingDefault("https://identity.3shape.com")]
        public static string ThreeShapeOAuthBaseUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://www.vendor.example/")]
        public static string ThreeShapeOAuthRedirectUri { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("<THREESHAPE_CLIENT_ID>")]
        public static string ThreeShapeClientId { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string ThreeShapeClientSecret { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        
        /// <summary>
        /// The refresh token and its timeout and issue time are kept as strings, so any date or
        /// number parsing happens in the caller. LoadIni clears all three of these keys when it
        /// removes the old client id.
        /// </summary>
        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string ThreeShapeRefreshToken { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string ThreeShapeRefreshTokenTimeout { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string ThreeShapeRefreshTokenIssued { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        
        [SettingSection("Software Bridge"), SettingDefault("localhost")]
        public static string ThreeShapeServerBaseUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://openapi-auth.meditlink.com")]
        public static string MeditOAuthBaseUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://www.medit.com/")]
        public static string MeditOAuthRedirectUri { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("<MEDIT_CLIENT_ID>")]
        public static string MeditClientId { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("<MEDIT_CLIENT_SECRET>")]
        public static string MeditClientSecret { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string MeditRefreshToken { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string MeditRefreshTokenTimeout { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://openapi-resources.meditlink.com")]
        public static string MeditApiBaseUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://prod-identity.iterocloud.com")]
        public static string iTeroOAuthBaseUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://prod-iteroapi.iterocloud.com")]
        public static string iTeroBaseUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("<ITERO_CLIENT_ID>")]
        public static string iTeroClientId { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("<ITERO_CLIENT_SECRET>")]
        public static string iTeroClientSecret { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://sandbox.na.api.itero.dv.aligntech.com/dentrix_ascend/iTeroLogin")]
        public static string iTeroRedirectUri { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("itero_app_login.jsp")]
        public static string iTeroLoginPage { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string iTeroRefreshToken { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        /// <summary>
        /// Both ids are ints whose default is -1, not 0, so a caller that treats 0 as unset would
        /// still see a non-zero value here.
        /// </summary>
        [SettingSection("Software Bridge"), SettingDefault("-1")]
        public static int iTeroAccountId { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("-1")]
        public static int iTeroDoctorId { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\Shining3D\DentalLauncher\IntraoralScan\Bin\DentalLauncher.exe")]
        public static string Shining3DLauncherPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\Shining3D\DentalLauncher\IntraoralScan\Bin\DentalViewer\DentalViewer.exe")]
        public static string Shining3DViewerPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\DentalOrder")]
        public static string Shining3DOrderFolderPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string DexisIsScanFlowTargetDirectory { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\CarestreamPatients")]
        public static string CarestreamPatientsPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("https://app.shadewave.com")]
        public static string ShadewaveURL { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string EzDentBinPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string OneRunPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\vixwin")]
        public static string VixWinApplicationPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"V:\")]
        public static string VixWinVolumesPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("True")]
        public static bool VixWinSearchPatFolder { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        
        [SettingSection("Software Bridge"), SettingDefault(@"C:\Prexion3DViewer")]
        public static string PreXionApplicationPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"C:\pms_src")]
        public static string PreXionSharedFolder { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault(@"F:\OutputJPEG\DELTA\DeltaImage")]
        public static string PreXionOutputJPEGDirectory { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region Schick33
        /// <summary>
        /// These sharpness values are strings such as 0.70, while the Sirona ones below are ints
        /// such as 70. The two groups therefore reach their callers in different forms and need
        /// different conversion.
        /// </summary>
        [SettingSection("Schick33"), SettingDefault(@"0.70")]
        public static string EndodonticSharp { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Schick33"), SettingDefault(@"0.70")]
        public static string PeriodonticSharp { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Schick33"), SettingDefault(@"0.70")]
        public static string GeneralSharp { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Schick33"), SettingDefault(@"0.50")]
        public static string CariesSharp { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Schick33"), SettingDefault(@"0.70")]
        public static string HygieneSharp { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Schick33"), SettingDefault("False")]
        public static bool UseEdgePro { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Schick33"), SettingDefault("False")]
        public static bool SchickBinnedCheckComplete { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion

        #region Sirona

        [SettingSection("Sirona"), SettingDefault("70")]
        public static int SironaSupremeGeneralSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Sirona"), SettingDefault("70")]
        public static int SironaSupremeEndodonticSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("50")]
        public static int SironaSupremePeriodonticSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("50")]
        public static int SironaSupremeRestorativeSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("70")]
        public static int SironaSupremeHygieneSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("70")]
        public static int SironaVelocityGeneralSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("70")]
        public static int SironaVelocityEndodonticSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("50")]
        public static int SironaVelocityPeriodonticSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Sirona"), SettingDefault("50")]
        public static int SironaVelocityRestorativeSharp { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region Hamamatsu

        /// <summary>
        /// The regions from here on mostly write into the same Digital Sensor section as the
        /// entries above. Only the property name separates, for example, the several
        /// CorrectionFilePath, UseBinnedCapture and Gamma settings.
        /// </summary>
        [SettingSection("Digital Sensor"), SettingDefault("80")]
        public static int HamamatsuGamma { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("440")]
        public static int HamamatsuIncidentThreshold { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("437")]
        public static int HamamatsuIntegrationEndThreshold { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("350")]
        public static int HamamatsuIntegrationTime { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string HamamatsuCorrectionPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region e2v

        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vDoNotUseCalibration { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vSizeOneSensorBinning { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vSizeTwoSensorBinning { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// Sensor size one and size two each get their own gain, integration time, triggering level
        /// and gamma, so changing one size leaves the other size's values untouched.
        /// </summary>
        [SettingSection("Digital Sensor"), SettingDefault("3")]
        public static int e2vSizeOneSensorGain { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("3")]
        public static int e2vSizeTwoSensorGain { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("700")]
        public static int e2vSizeOneSensorIntegrationTime { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("700")]
        public static int e2vSizeTwoSensorIntegrationTime { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("250")]
        public static int e2vSizeOneTriggeringLevel { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("250")]
        public static int e2vSizeTwoTriggeringLevel { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string e2vCorrectionPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("80")]
        public static int e2vSizeOneSensorGamma { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("80")]
        public static int e2vSizeTwoSensorGamma { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vSizeTwoRotate180 { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region DC Air
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool DCAirEnableLogging { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string DCAirCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool DCAirEnableCustomImageFilter { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("10")]
        public static int DCAirEqDetail { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("46")]
        public static int DCAirEqStrength { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("75")]
        public static int DCAirSmoothStrength { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool DCAirLastImageDownloaded { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion

        #region BAE
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool BaeDynamicLineCorrection { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        /// <summary>
        /// BaeIntegrationTime and BaeBinningThreshold are uint, and BaeClusterCounterThreshold is
        /// ushort. The helper must box exactly these types, because a boxed int would make the
        /// unboxing cast throw.
        /// </summary>
        [SettingSection("Digital Sensor"), SettingDefault("700")]
        public static uint BaeIntegrationTime { get { return (uint)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool BaeSetTriggerParameters { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("16")]
        public static uint BaeBinningThreshold { get { return (uint)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("3")]
        public static ushort BaeClusterCounterThreshold { get { return (ushort)ReadPropertyValue(); } set { WritePropertyValue(value); } }


        #endregion

        #region Clio Prime

        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string ClioPrimeCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool ClioPrimeUseBinnedCapture { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion

        #region Vatech DURAN Duo
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string DuoCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool DuoUseBinnedCapture { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region Gendex GEM
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string GemCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool GemUseBinnedCapture { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion

        #region Aribex Carina
        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string CarinaCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool CarinaUseBinnedCapture { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region Nemo
        [SettingSection("Software Bridge"), SettingDefault(@"C:\Nemo")]
        public static string NemoStudioPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("https://community.nemocloud-development.net/NMXRegisterService/authentication/authenticate?loginCenters=true&remember=true")]
        public static string NemoAuthUrl { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string NemoCenterId { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string NemoUsername { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string NemoPassword { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string RealGUIDEPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        /// <summary>
        /// NciLibraryPath is stored in the Cone Beam section rather than Software Bridge, so it is
        /// looked up with that section.
        /// </summary>
        [SettingSection("Cone Beam"), SettingDefault(@"C:\Program Files (x86)\PaloDEx Group\IAM")]
        public static string NciLibraryPath{ get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #region ACTEON

        [SettingSection("Digital Sensor"), SettingDefault(@"C:\Program Files (x86)\Acquisition Agent\Correction Files")]
        public static string HandyCorrectionFilePath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("150")]
        public static int HandyGamma { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region IRay

        [SettingSection("Digital Sensor"), SettingDefault(@"C:\XRayDR\Xray\IRayDR\CaptureDriver\IRay\work_dir\Pluto0002X")]
        public static string IRayPlutoWorkDirectory { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        #endregion

        #region Acuity

        [SettingSection("Digital Sensor"), SettingDefault("")]
        public static string AcuityConfigDirectory { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool AcuityRequireCalibration { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("2")]
        public static int AcuityDenoising { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("2")]
        public static int AcuitySharpness { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault("3")]
        public static int AcuityContrast { get { return (int)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Digital Sensor"), SettingDefault(@"C:\EzSensor")]
        public static string VatechPath { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }


        #endregion

        #region DSCore
        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string DSCoreAPIKey { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string DSCoreApiURL { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("")]
        public static string DSCoreAppURL { get { return (string)ReadPropertyValue(); } set { WritePropertyValue(value); } }

        [SettingSection("Software Bridge"), SettingDefault("False")]
        public static bool LaunchDSCore { get { return (bool)ReadPropertyValue(); } set { WritePropertyValue(value); } }
        #endregion
        #region Load Settings

        /// <summary>
        /// Replaces IniData with the parsed file when the file exists. When it does not, IniData
        /// keeps what it already held, which before any load is the empty instance created with the
        /// field. All edits below change only the in-memory data and persist only when SaveIni
        /// runs.
        /// </summary>
        public static void LoadIni()
        {
            FileIniDataParser iniParser = new FileIniDataParser();
            if (File.Exists(GlobalSettingsPath))
            {
                // Encoding.Default is used both here and in SaveIni, so reading and writing agree.
                // Changing one without the other would garble non-ASCII values.
                IniData = iniParser.ReadFile(GlobalSettingsPath, Encoding.Default);
                // The three identifier and secret keys of this retired section are deleted
                // whenever they are present, whatever their values. The section itself stays,
                // possibly empty.
                if (IniData.Sections.ContainsSection("Videa"))
                {
                    if (IniData.Sections["Videa"].ContainsKey("VideaOrganizationId"))
                        IniData.Sections["Videa"].RemoveKey("VideaOrganizationId");
                    if (IniData.Sections["Videa"].ContainsKey("VideaLocationId"))
                        IniData.Sections["Videa"].RemoveKey("VideaLocationId");
                    if (IniData.Sections["Videa"].ContainsKey("VideaLocationSecret"))
                        IniData.Sections["Videa"].RemoveKey("VideaLocationSecret");
                }
                // Each key below is removed only when it holds one exact older value, compared
                // with case-sensitive ==. A value the user changed, or one that differs only by
                // case or a trailing slash, is left as it is.
                if (IniData.Sections.ContainsSection("Software Bridge"))
                {
                    // softwareBridgeSection refers to the key collection inside IniData, so
                    // RemoveKey on it edits IniData directly.
                    var softwareBridgeSection = IniData.Sections["Software Bridge"];
                    if (softwareBridgeSection.ContainsKey("iTeroOAuthBaseUrl") && softwareBridgeSection["iTeroOAuthBaseUrl"] == "https://identity-cus.aligntech.com")
                    {
                        softwareBridgeSection.RemoveKey("iTeroOAuthBaseUrl");
                    }

                    // Two older base URLs are recognised for this key, and either one is removed.
                    if (softwareBridgeSection.ContainsKey("iTeroBaseUrl"))
                    {
                        if (softwareBridgeSection["iTeroBaseUrl"] == "https://api-proxy.aligntech.com/itero-gen-api/v2"
                            || softwareBridgeSection["iTeroBaseUrl"] == "https://gateway-cus.aligntech.com/lab-sw/v1")
                        {
                            softwareBridgeSection.RemoveKey("iTeroBaseUrl");
                        }
                    }

                    // The redirect URI is removed only for the exact http form shown. Any other
                    // scheme or path keeps its stored value.
                    if (softwareBridgeSection.ContainsKey("iTeroRedirectUri") && softwareBridgeSection["iTeroRedirectUri"] == "http://sandbox.na.api.itero.dv.aligntech.com/dentrix/iTeroLogin")
                    {
                        softwareBridgeSection.RemoveKey("iTeroRedirectUri");
                    }
                    if (softwareBridgeSection.ContainsKey("iTeroClientId") && softwareBridgeSection["iTeroClientId"] == "<LEGACY_ITERO_CLIENT_ID>")
                    {
                        softwareBridgeSection.RemoveKey("iTeroClientId");
                    }
                    if (softwareBridgeSection.ContainsKey("iTeroClientSecret") && softwareBridgeSection["iTeroClientSecret"] == "<LEGACY_ITERO_CLIENT_SECRET>")
                    {
                        softwareBridgeSection.RemoveKey("iTeroClientSecret");
                    }

                    if (softwareBridgeSection.ContainsKey("ThreeShapeOAuthRedirectUri") && softwareBridgeSection["ThreeShapeOAuthRedirectUri"] == "https://3shape.com")
                    {
                        softwareBridgeSection.RemoveKey("ThreeShapeOAuthRedirectUri");
                    }
                    // Removing the old client id also clears the stored refresh token, timeout and
                    // issue time, whatever they hold. As a result, no token kept alongside the
                    // removed id remains in the section.
                    if (softwareBridgeSection.ContainsKey("ThreeShapeClientId") && softwareBridgeSection["ThreeShapeClientId"] == "<LEGACY_THREESHAPE_CLIENT_ID>")
                    {
                        softwareBridgeSection.RemoveKey("ThreeShapeClientId");

                        if (softwareBridgeSection.ContainsKey("ThreeShapeRefreshToken"))
                            softwareBridgeSection.RemoveKey("ThreeShapeRefreshToken");
                        if (softwareBridgeSection.ContainsKey("ThreeShapeRefreshTokenTimeout"))
                            softwareBridgeSection.RemoveKey("ThreeShapeRefreshTokenTimeout");
                        if (softwareBridgeSection.ContainsKey("ThreeShapeRefreshTokenIssued"))
                            softwareBridgeSection.RemoveKey("ThreeShapeRefreshTokenIssued");
                    }
                }
            }
        }

        #endregion

        #region Save Settings

        /// <summary>
        /// Writes the whole in-memory IniData over GlobalSettingsPath, including the removals
        /// LoadIni made. It does not merge with anything another process wrote to the file after
        /// LoadIni read it.
        /// </summary>
        public static void SaveIni()
        {
            FileIniDataParser iniParser = new FileIniDataParser();
            iniParser.WriteFile(GlobalSettingsPath, IniData, Encoding.Default);
        }

        #endregion

        #region Encryption

        /// <summary>
        /// Null or empty input returns an empty string without calling the platform. Otherwise, the
        /// UTF-8 bytes are protected under the given scope with the fixed entropy, and the result
        /// is Base64 text that fits in an INI value. Reading it back needs the same scope and the
        /// same GenerateEntropy output, and CurrentUser output can be read only by the same Windows
        /// user.
        /// </summary>
        public static string ProtectString(string unprotectedString, DataProtectionScope scope)
        {
            if (String.IsNullOrEmpty(unprotectedString))
                return string.Empty;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(unprotectedString), GenerateEntropy(), scope));
        }

        /// <summary>
        /// Reverses ProtectString. Any failure, such as text that is not Base64, data protected
        /// under another account or machine, or different entropy, ends in the empty catch and
        /// returns an empty string. Callers therefore cannot tell a failed read from a stored empty
        /// value.
        /// </summary>
        public static string UnprotectString(string protectedString, DataProtectionScope scope)
        {
            if (String.IsNullOrEmpty(protectedString))
                return string.Empty;

            // Starts as empty, so an exception at any of the three steps leaves the empty result
            // in place.
            string unprotectedString = string.Empty;

            try
            {
                byte[] encryptedData = Convert.FromBase64String(protectedString);
                // The entropy must match the bytes used by ProtectString exactly. GenerateEntropy
                // is deterministic, which is what makes the two calls agree.
                encryptedData = ProtectedData.Unprotect(encryptedData, GenerateEntropy(), scope);
                unprotectedString = Encoding.UTF8.GetString(encryptedData);
            }
            catch
            { }

            return unprotectedString;
        }


        /// <summary>
        /// Builds the extra entropy from a fixed literal passed through ROT13, so every call
        /// returns identical bytes. That sameness is what lets UnprotectString undo ProtectString.
        /// Changing the literal or the loop would make every earlier protected value come back as
        /// an empty string.
        /// </summary>
        private static byte[] GenerateEntropy()
        {
            char[] chars = "AcquisitionAgentEntropyString".ToCharArray();

            // Calculate the ROT13 for each character
            for (int i = 0; i < chars.Length; i++)
            {
                int charNum = chars[i];
                // Lower-case letters after m move back 13 places and the others move forward 13.
                // For example, a becomes n and z becomes m, so the result stays within a to z.
                if (charNum >= 'a' && charNum <= 'z')
                {
                    if (charNum > 'm')
                        charNum -= 13;
                    else
                        charNum += 13;
                }
                else if (charNum >= 'A' && charNum <= 'Z')
                {
                    // Upper-case letters follow the same rule around M. Digits and other
                    // characters skip both branches and are kept unchanged.
                    if (charNum > 'M')
                        charNum -= 13;
                    else
                        charNum += 13;
                }
                chars[i] = (char)charNum;
            }

            string entropyString = new string(chars);

            // All characters of the rotated text are ASCII letters, so UTF-8 encodes each one as a
            // single byte.
            return Encoding.UTF8.GetBytes(entropyString);
        }

        #endregion

        #region Helpers
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name. Inside a property
        /// getter that is the property name, for example EnableDebugLogging, so no setting spells
        /// out its key. Calling this helper from an ordinary method would pass that method's name
        /// instead.
        /// </summary>
        private static object ReadPropertyValue([CallerMemberName] string propertyName = null)
        {
            return Agent.Common.SettingsUtility.ReadPropertyValue(IniData, propertyName, typeof(AgentSettings));
        }

        /// <summary>
        /// Setters use the same mechanism. In a set accessor, CallerMemberName also yields the
        /// property name, and value arrives boxed, for example a bool or a uint as object.
        /// </summary>
        private static void WritePropertyValue(object value, [CallerMemberName] string propertyName = null)
        {
            Agent.Common.SettingsUtility.WritePropertyValue(IniData, propertyName, typeof(AgentSettings), value);
        }
        #endregion

        /// <summary>
        /// Immutable pair of the content root and server executable path chosen by
        /// GetOfflineLayout. Either path may point to something that does not exist, because both
        /// fallbacks are returned without an existence check.
        /// </summary>
        public sealed class OfflineLayout
        {
            public OfflineLayout(string contentRoot, string serverPath)
            {
                ContentRoot = contentRoot;
                ServerPath = serverPath;
            }

            public string ContentRoot { get; }

            public string ServerPath { get; }

            /// <summary>
            /// Recomputed on each access as ContentRoot\App_Data, so a root of C:\Agent\Offline
            /// gives C:\Agent\Offline\App_Data. The folder is not created here.
            /// </summary>
            public string SyncPath
            {
                get { return Path.Combine(ContentRoot, AppDataFolderName); }
            }
        }

    }
}
