using IniParser;
using IniParser.Model;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TorriZa
{
	/// <summary>
	/// A collection of all the settings needed for the desktop apps. Initializes settings from the ini file
	/// and keeps track of setting changes for committing back to the ini file.
	/// </summary>
	public static class DesktopSettings
	{
		private static readonly string CommonSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelnero Imaging Center", "Imaging.ini");
		private static readonly string UserSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnero Imaging Center", "Imaging.ini");

		private static bool _hasCommonDataChanged;
		private static bool _hasUserDataChanged;
		private static IniData _commonIniData = new();
		private static IniData _userIniData = new();
		private static string _appDataPath = string.Empty;

		public static string AppDataPath
		{
			get
			{
				if (!string.IsNullOrEmpty(_appDataPath))
				{
					return _appDataPath;
				}
				_appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnero Imaging Center");
				if (!Directory.Exists(_appDataPath))
				{
					Directory.CreateDirectory(_appDataPath);
				}
				return _appDataPath;
			}
		}

		#region Debug Settings

		[SettingSection("Debug"), SettingDefault("")]
		public static string ServerPath
		{
			get
			{
				return (string)ReadPropertyValue(nameof(ServerPath));
			}
			set
			{
				WritePropertyValue(nameof(ServerPath), value);
			}
		}

		[SettingSection("Debug"), SettingDefault("")]
		public static string ContentRootPath
		{
			get
			{
				return (string)ReadPropertyValue(nameof(ContentRootPath));
			}
			set
			{
				WritePropertyValue(nameof(ContentRootPath), value);
			}
		}

		[SettingSection("Debug"), SettingDefault("")]
		public static string ClientPath
		{
			get
			{
				return (string)ReadPropertyValue(nameof(ClientPath));
			}
			set
			{
				WritePropertyValue(nameof(ClientPath), value);
			}
		}

		[SettingSection("Debug"), SettingDefault("")]
		public static string HttpProtocolOverride
		{
			get
			{
				return (string)ReadPropertyValue(nameof(HttpProtocolOverride));
			}
			set
			{
				WritePropertyValue(nameof(HttpProtocolOverride), value);
			}
		}

		[SettingSection("Debug"), SettingDefault("")]
		public static string SslProtocolOverride
		{
			get
			{
				return (string)ReadPropertyValue(nameof(SslProtocolOverride));
			}
			set
			{
				WritePropertyValue(nameof(SslProtocolOverride), value);
			}
		}

		#endregion

		#region General Settings

		[SettingSection("General"), SettingDefault("False")]
		public static bool EnableDiagnosticLogging
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(EnableDiagnosticLogging));
			}
			set
			{
				WritePropertyValue(nameof(EnableDiagnosticLogging), value);
			}
		}

		[SettingSection("General"), SettingDefault("US")]
		public static string CountryCode
		{
			get
			{
				return (string)ReadPropertyValue(nameof(CountryCode));
			}
			set
			{
				WritePropertyValue(nameof(CountryCode), value);
			}
		}

		[SettingSection("General"), SettingDefault("UNI")]
		public static string ToothNotation
		{
			get
			{
				return (string)ReadPropertyValue(nameof(ToothNotation));
			}
			set
			{
				WritePropertyValue(nameof(ToothNotation), value);
			}
		}

		[SettingSection("General"), SettingDefault("")]
		public static string Locale
		{
			get
			{
				return (string)ReadPropertyValue(nameof(Locale));
			}
			set
			{
				WritePropertyValue(nameof(Locale), value);
			}
		}

		[SettingSection("General"), SettingDefault("America/Chicago")]
		public static string Timezone
		{
			get
			{
				return (string)ReadPropertyValue(nameof(Timezone));
			}
			set
			{
				WritePropertyValue(nameof(Timezone), value);
			}
		}

		[SettingSection("General"), SettingDefault("False")]
		public static bool ShouldApplyClearVu
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(ShouldApplyClearVu));
			}
			set
			{
				WritePropertyValue(nameof(ShouldApplyClearVu), value);
			}
		}

		[SettingSection("General"), SettingDefault("Pelnero Imaging")]
		public static string PracticeName
		{
			get
			{
				return (string)ReadPropertyValue(nameof(PracticeName));
			}
			set
			{
				WritePropertyValue(nameof(PracticeName), value);
			}
		}

		[SettingSection("General"), SettingDefault("-1")]
		public static string SmartImageSerialNumber
		{
			get
			{
				return (string)ReadPropertyValue(nameof(SmartImageSerialNumber));
			}
			set
			{
				WritePropertyValue(nameof(SmartImageSerialNumber), value);
			}
		}

		[SettingSection("General"), SettingDefault("False")]
		public static bool EnableImageVerify
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(EnableImageVerify));
			}
			set
			{
				WritePropertyValue(nameof(EnableImageVerify), value);
			}
		}

		[SettingSection("General"), SettingDefault("False")]
		public static bool EnableDexisSettingsConversion
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(EnableDexisSettingsConversion));
			}
			set
			{
				WritePropertyValue(nameof(EnableDexisSettingsConversion), value);
			}
		}

		#endregion

		#region Health Check Settings

		[SettingSection("Health Check"), SettingDefault("0")]
		public static int DexisVersion
		{
			get
			{
				return (int)ReadPropertyValue(nameof(DexisVersion));
			}
			set
			{
				WritePropertyValue(nameof(DexisVersion), value);
			}
		}
		#endregion

		#region DataStore
		[SettingSection("DataStore"), SettingDefault("MSSQL")]
		public static string DataProvider
		{
			get
			{
				return (string)ReadPropertyValue(nameof(DataProvider));
			}
			set
			{
				WritePropertyValue(nameof(DataProvider), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault(@".\RCI_DATA")]
		public static string DataSource
		{
			get
			{
				return (string)ReadPropertyValue(nameof(DataSource));
			}
			set
			{
				WritePropertyValue(nameof(DataSource), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("GalneZo")]
		public static string Catalog
		{
			get
			{
				return (string)ReadPropertyValue(nameof(Catalog));
			}
			set
			{
				WritePropertyValue(nameof(Catalog), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("True")]
		public static bool UseIntegratedSecurity
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(UseIntegratedSecurity));
			}
			set
			{
				WritePropertyValue(nameof(UseIntegratedSecurity), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("")]
		public static string SqlUserId
		{
			get
			{
				return (string)ReadPropertyValue(nameof(SqlUserId));
			}
			set
			{
				WritePropertyValue(nameof(SqlUserId), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("")]
		public static string SqlPassword
		{
			get
			{
				return (string)ReadPropertyValue(nameof(SqlPassword));
			}
			set
			{
				WritePropertyValue(nameof(SqlPassword), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("5432")]
		public static string Port
		{
			get
			{
				return (string)ReadPropertyValue(nameof(Port));
			}
			set
			{
				WritePropertyValue(nameof(Port), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("True")]
		public static bool UsePooling
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(UsePooling));
			}
			set
			{
				WritePropertyValue(nameof(UsePooling), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("3")]
		public static int MinPoolSize
		{
			get
			{
				return (int)ReadPropertyValue(nameof(MinPoolSize));
			}
			set
			{
				WritePropertyValue(nameof(MinPoolSize), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("6")]
		public static int MaxPoolSize
		{
			get
			{
				return (int)ReadPropertyValue(nameof(MaxPoolSize));
			}
			set
			{
				WritePropertyValue(nameof(MaxPoolSize), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("15")]
		public static int ConnectionTimeout
		{
			get
			{
				return (int)ReadPropertyValue(nameof(ConnectionTimeout));
			}
			set
			{
				WritePropertyValue(nameof(ConnectionTimeout), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("C:\\PELNERO\\Common\\Imaging Center")]
		public static string StoragePath
		{
			get
			{
				return (string)ReadPropertyValue(nameof(StoragePath));
			}
			set
			{
				WritePropertyValue(nameof(StoragePath), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("False")]
		public static bool SetupWizardComplete
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(SetupWizardComplete));
			}
			set
			{
				WritePropertyValue(nameof(SetupWizardComplete), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("False")]
		public static bool IsUpdateCapable
		{
			get
			{
				return (bool)ReadPropertyValue(nameof(IsUpdateCapable));
			}
			set
			{
				WritePropertyValue(nameof(IsUpdateCapable), value);
			}
		}

		[SettingSection("DataStore"), SettingDefault("30")]
		public static int MaxBackupsToRetain
		{
			get
			{
				return (int)ReadPropertyValue(nameof(MaxBackupsToRetain));
			}
			set
			{
				WritePropertyValue(nameof(MaxBackupsToRetain), value);
			}
		}
		#endregion

		#region Window State Settings

		[SettingSection("WindowState"), SettingDefault("0"), UserScopedSetting]
		public static int WindowX
		{
			get
			{
				return (int)ReadPropertyValue(nameof(WindowX));
			}
			set
			{
				WritePropertyValue(nameof(WindowX), value);
			}
		}

		[SettingSection("WindowState"), SettingDefault("0"), UserScopedSetting]
		public static int WindowY
		{
			get
			{
				return (int)ReadPropertyValue(nameof(WindowY));
			}
			set
			{
				WritePropertyValue(nameof(WindowY), value);
			}
		}

		[SettingSection("WindowState"), SettingDefault("0"), UserScopedSetting]
		public static int WindowWidth
		{
			get
			{
				return (int)ReadPropertyValue(nameof(WindowWidth));
			}
			set
			{
				WritePropertyValue(nameof(WindowWidth), value);
			}
		}

		[SettingSection("WindowState"), SettingDefault("0"), UserScopedSetting]
		public static int WindowHeight
		{
			get
			{
				return (int)ReadPropertyValue(nameof(WindowHeight));
			}
			set
			{
				WritePropertyValue(nameof(WindowHeight), value);
			}
		}

		[SettingSection("WindowState"), SettingDefault("Normal"), UserScopedSetting]
		public static string WindowState
		{
			get
			{
				return (string)ReadPropertyValue(nameof(WindowState));
			}
			set
			{
				WritePropertyValue(nameof(WindowState), value);
			}
		}

		#endregion

		public static string GetServerPath()
		{
			string serverPath = ServerPath;
			if (string.IsNullOrEmpty(serverPath))
			{
				// On 64-bit machine, need to access the 32-bit registry for our keys.
				try
				{
					//https://docs.microsoft.com/en-us/dotnet/api/microsoft.win32.registry.currentmachine?view=net-5.0
					// You can optimize access to HKEY_LOCAL_MACHINE by not using the CurrentMachine property.
					// Instead, use the RegistryKey.OpenBaseKey method to connect to an HKEY_LOCAL_MACHINE registry key on another computer.
					using (RegistryKey machineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
					{
						using (var dixicRegKey = machineRegKey.OpenSubKey(@"Software\ZenmeTra\PelneroImaging"))
						{
							var dixicLocation = (string)dixicRegKey?.GetValue("InstallDir");
							if (!string.IsNullOrEmpty(dixicLocation))
							{
								serverPath = Path.Combine(dixicLocation, "SERVER", "GalneZo.Core.exe");
							}
						}
					}

					if (string.IsNullOrEmpty(serverPath))
					{
						using (RegistryKey uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Pelnero Imaging Center.exe"))
						{
							string dixicLocation = (string)uninstallKey?.GetValue(null);
							if (!string.IsNullOrEmpty(dixicLocation))
							{
								serverPath = Path.Combine(dixicLocation, "SERVER", "GalneZo.Core.exe");
							}
						}
					}
				}
				catch
				{
				}
			}

			// Effectively hardcoding if the first two attempts fail
			if (string.IsNullOrEmpty(serverPath))
			{
				serverPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Pelnero Imaging\SERVER\GalneZo.Core.exe");
			}
			if (!File.Exists(serverPath))
			{
				serverPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Pelnero Imaging Center\SERVER\GalneZo.Core.exe");
			}

			return serverPath;
		}

		/// <summary>
		/// Get the client exe path from the settings in this file
		/// If no settings are found, attempt to find via registry or fallback to default location.
		/// </summary>
		/// <returns>The full file path to the client exe</returns>
		public static string GetClientPath()
		{
			// Get path of the client location
			string clientPath = ClientPath;
			if (string.IsNullOrEmpty(clientPath))
			{
				// On 64-bit machine, need to access the 32-bit registry for our keys.
				try
				{
					//https://docs.microsoft.com/en-us/dotnet/api/microsoft.win32.registry.currentmachine?view=net-5.0
					// You can optimize access to HKEY_LOCAL_MACHINE by not using the CurrentMachine property.
					// Instead, use the RegistryKey.OpenBaseKey method to connect to an HKEY_LOCAL_MACHINE registry key on another computer.
					using (RegistryKey machineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
					{
						using (var dixicRegKey = machineRegKey.OpenSubKey(@"Software\ZenmeTra\PelneroImaging"))
						{
							var dixicLocation = (string)dixicRegKey?.GetValue("InstallDir");
							if (!string.IsNullOrEmpty(dixicLocation))
							{
								clientPath = Path.Combine(dixicLocation, "CLIENT", "TALBETRO Client.exe");
							}
						}
					}

					if (string.IsNullOrEmpty(clientPath))
					{
						using (RegistryKey uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Pelnero Imaging Center.exe"))
						{
							string dixicLocation = (string)uninstallKey?.GetValue(null);
							if (!string.IsNullOrEmpty(dixicLocation))
							{
								clientPath = Path.Combine(dixicLocation, "CLIENT", "TALBETRO Client.exe");
							}
						}
					}
				}
				catch
				{
				}
			}

			// Effectively hardcoding if the first two attempts fail
			if (string.IsNullOrEmpty(clientPath))
			{
				clientPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Pelnero Imaging\CLIENT\TALBETRO Client.exe");
			}
			if (!File.Exists(clientPath))
			{
				// Updated for new branding
				clientPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Pelnero Imaging Center\CLIENT\TALBETRO Client.exe");
			}

			return clientPath;
		}

		/// <summary>
		/// Load the settings from the common settings and user settings ini files
		/// NOTE: that it is okay if the files do not exist as they will be created if needed when writing back to them.
		/// </summary>
		/// <exception cref="AggregateException">Any exceptions that happen when reading the settings file</exception>
		public static void LoadSettingsFromIni()
		{
			var exceptions = new List<Exception>();
			var iniParser = new FileIniDataParser();
			try
			{
				if (File.Exists(CommonSettingsPath))
				{
					_commonIniData = iniParser.ReadFile(CommonSettingsPath, Encoding.Default);
				}
			}
			catch (Exception ex)
			{
				exceptions.Add(ex);
			}

			try
			{
				if (File.Exists(UserSettingsPath))
				{
					_userIniData = iniParser.ReadFile(UserSettingsPath, Encoding.Default);
				}
			}
			catch (Exception ex)
			{
				exceptions.Add(ex);
			}

			if (exceptions.Count > 0)
			{
				throw new AggregateException(exceptions);
			}
		}

		/// <summary>
		/// Saves the settings back to the ini file. Only writes back to the file if the data has changed.
		/// </summary>
		public static void SaveSettingsToIni()
		{
			var iniParser = new FileIniDataParser();
			if (_hasCommonDataChanged)
			{
				if (!Directory.Exists(Path.GetDirectoryName(CommonSettingsPath)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(CommonSettingsPath));
				}
				iniParser.WriteFile(CommonSettingsPath, _commonIniData, Encoding.Default);
				_hasCommonDataChanged = false;
			}

			if (_hasUserDataChanged)
			{
				if (!Directory.Exists(Path.GetDirectoryName(UserSettingsPath)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsPath));
				}
				iniParser.WriteFile(UserSettingsPath, _userIniData, Encoding.Default);
				_hasUserDataChanged = false;
			}
		}

		/// <summary>
		/// Update the settings path directory with permissions. Applies to BuiltinUsers.
		/// </summary>
		public static void SetCommonSettingsPermissions()
		{
			try
			{
				string commonSettingsDir = Path.GetDirectoryName(CommonSettingsPath);
				if (!Directory.Exists(commonSettingsDir))
				{
					Directory.CreateDirectory(commonSettingsDir);
				}

				// Set permissions on the common settings directory
				DirectoryInfo commonSettingsDirInfo = new DirectoryInfo(commonSettingsDir);
				DirectorySecurity commonSettingsDirAccess = commonSettingsDirInfo.GetAccessControl();
				commonSettingsDirAccess.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
						FileSystemRights.ListDirectory |
						FileSystemRights.CreateFiles |
						FileSystemRights.AppendData |
						FileSystemRights.ReadExtendedAttributes |
						FileSystemRights.WriteExtendedAttributes |
						FileSystemRights.ReadAttributes |
						FileSystemRights.WriteAttributes |
						FileSystemRights.ReadPermissions,
						// Flags for Inheritance
						InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
						// Flags for Propagation
						PropagationFlags.None,
						// Flags for Access Control
						AccessControlType.Allow));
				commonSettingsDirInfo.SetAccessControl(commonSettingsDirAccess);

				// Make sure we have a settings file and set permissions on it as well
				if (!File.Exists(CommonSettingsPath))
				{
					File.Create(CommonSettingsPath).Dispose();
				}
				FileInfo commonSettingsFileInfo = new FileInfo(CommonSettingsPath);
				FileSecurity commonSettingsFileAccess = commonSettingsFileInfo.GetAccessControl();
				commonSettingsFileAccess.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), 
					FileSystemRights.Modify, AccessControlType.Allow));
				commonSettingsFileInfo.SetAccessControl(commonSettingsFileAccess);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Unable to create the common settings directory or apply permissions. This can happen when not running as administrator.");
			}

		}

		/// <summary>
		/// On first install/run of the app server, check to see what country the user is in and set the appropriate 
		/// settings in the file.
		/// </summary>
		/// <param name="isCanada">True if server is detecting that current locale is Canada</param>
		public static void WriteInitialCountrySettings(bool isCanada)
		{
			// ONLY write these settings IF the file doesn't already contain them
			if (File.Exists(CommonSettingsPath))
			{
				var iniParser = new FileIniDataParser();
				IniData iniData = iniParser.ReadFile(CommonSettingsPath, Encoding.Default);
				// Only write the initial values if the CountryCode key is not found in this file
				if (iniData["General"] != null && iniData["General"].ContainsKey("CountryCode"))
				{
					return;
				}
			}

			CountryCode = isCanada ? "CA" : "US";
			ToothNotation = isCanada ? "FDI" : "UNI";
		}

		/// <summary>
		/// On first install/run of the app on a Health Check install, confirm that Dexis was successfully installed 
		/// and set version number.
		/// </summary>
		/// <param name="versionNum">For determining config for syncing between Dexis and MELVINIX.</param>
		public static void WriteDexisVersion(int versionNum)
		{
			// ONLY write these settings IF the file doesn't already contain them
			if (File.Exists(CommonSettingsPath))
			{
				var iniParser = new FileIniDataParser();
				IniData iniData = iniParser.ReadFile(CommonSettingsPath, Encoding.Default);
				// Only write the initial values if the DexisVersion key is not found in this file
				if (iniData["Health Check"] != null && iniData["Health Check"].ContainsKey("DexisVersion"))
				{
					return;
				}
			}

			DexisVersion = versionNum;
		}

		/// <summary>
		/// Depending on current setup, build the string for the database connection using settings
		/// </summary>
		/// <returns>Database connection string based on current settings</returns>
		public static string BuildConnectionString()
		{
			string connectionString;
			switch (DataProvider)
			{
				case "MSSQL":
					connectionString = BuildMssqlConnectionString();
					break;
				case "Postgresql":
					connectionString = BuildPostgresqlConnectionString();
					break;
				default:
					throw new Exception("Unsupported data provider: " + DataProvider);
			}
			return connectionString;
		}

		private static string BuildMssqlConnectionString()
		{
			string connectionString = $"Data Source='{DataSource}'" +
				$";Initial Catalog='{Catalog}'" +
				";TrustServerCertificate=True;";
			if (UseIntegratedSecurity)
			{
				connectionString += "Integrated Security=True;";
			}
			else
			{
				string userId = UnprotectString(SqlUserId);
				string password = UnprotectString(SqlPassword);
				connectionString += $"User Id={QuoteConnectionValue(userId)};Password={QuoteConnectionValue(password)};";
			}

			if (UsePooling)
			{
				connectionString += $"Pooling=True;" +
				$"Min Pool Size={MinPoolSize};" +
				$"Max Pool Size={MaxPoolSize};";
			}


			connectionString += $"Connection Timeout={ConnectionTimeout};";

			return connectionString;
		}

		private static string BuildPostgresqlConnectionString()
		{
			string userId = UnprotectString(SqlUserId);
			string password = UnprotectString(SqlPassword);

			return $"Host='{DataSource}';Port={Port};Database='{Catalog}';Username={QuoteConnectionValue(userId)};Password={QuoteConnectionValue(password)}";
		}

		private static string QuoteConnectionValue(string value)
		{
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Protect the given string for storage
		/// </summary>
		/// <param name="unprotectedString">UTF-8 string to protect</param>
		/// <returns>base-64 string stored as ProtectedData</returns>
		public static string ProtectString(string unprotectedString)
		{
			if (string.IsNullOrEmpty(unprotectedString))
			{
				return string.Empty;
			}
			byte[] unprotectedBytes = Encoding.UTF8.GetBytes(unprotectedString);
			byte[] protectedBytes = ProtectedData.Protect(unprotectedBytes, GenerateEntropy(), DataProtectionScope.LocalMachine);
			string protectedString = Convert.ToBase64String(protectedBytes);
			return protectedString;
		}

		/// <summary>
		/// Unprotect the given string from storage
		/// </summary>
		/// <param name="protectedString">Base-64 encoded string stored as ProtectedData</param>
		/// <returns>Originally encoded string as UTF-8 string</returns>
		public static string UnprotectString(string protectedString)
		{
			if (string.IsNullOrEmpty(protectedString))
			{
				return string.Empty;
			}
			string unprotectedString = string.Empty;

			try
			{
				byte[] protectedBytes = Convert.FromBase64String(protectedString);
				byte[] unprotectedBytes = ProtectedData.Unprotect(protectedBytes, GenerateEntropy(), DataProtectionScope.LocalMachine);
				unprotectedString = Encoding.UTF8.GetString(unprotectedBytes);
			}
			catch
			{
			}
			return unprotectedString;
		}

		/// <summary>
		/// Generate a bit of "entropy" to use as encryption key. This is so we don't use default entropy (which is null)
		/// and so the key is "hard-coded" into this app, rather than stored in a file somewhere on disk.
		/// </summary>
		/// <returns></returns>
		private static byte[] GenerateEntropy()
		{
			char[] chars = "ImagingCenterEntropyString".ToCharArray();

			// Mush about with bits.
			for (int i = 0; i < chars.Length; i++)
			{
				int current = chars[i];
				// Lowercase a-z become 13 later in alphabet by wrapping around.
				if (current >= 0x61 && current <= 0x7A)
				{
					if (current > 0x6D)
					{
						current -= 13;
					}
					else
					{
						current += 13;
					}
				}
				// Uppercase A-Z become 13 later in alphabet by wrapping around.
				else if (current >= 0x41 && current <= 0x5A)
				{
					if (current > 0x4D)
					{
						current -= 13;
					}
					else
					{
						current += 13;
					}
				}
				chars[i] = (char)current;
			}

			string entropyString = new string(chars);

			byte[] utf8Bytes = Encoding.UTF8.GetBytes(entropyString);
			return utf8Bytes;
		}

		/// <summary>
		/// Read a setting value from settings
		/// </summary>
		/// <param name="propertyName">The settings property name to read value from</param>
		/// <exception cref="Exception">If an invalid property name is passed or property cannot be found</exception>
		private static object ReadPropertyValue(string propertyName)
		{
			return ReadPropertyValue(_commonIniData, _userIniData, propertyName, typeof(DesktopSettings));
		}

		private static void WritePropertyValue(string propertyName, object value)
		{
			WritePropertyValue(_commonIniData, _userIniData, propertyName, typeof(DesktopSettings), value);
		}

		private static object ReadPropertyValue(IniData commonIniData, IniData userIniData, string propertyName, Type parentType)
		{
			// Access the property via reflection
			PropertyInfo property = parentType.GetProperty(propertyName);
			if (property == null)
			{
				throw new Exception("Could not retrieve property info for " + propertyName);
			}

			// Get a type converter for this property, so we can convert it and return it
			TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
			if (converter == null)
			{
				throw new Exception("A TypeConverter does not exist for this property type. " + propertyName);
			}

			string iniSection = null;
			string iniDefault = string.Empty;
			var isUserScoped = false;

			// Read the attributes of this property to get the section and default value
			object[] attributes = property.GetCustomAttributes(false);
			foreach (var attrib in attributes)
			{
				if (attrib is SettingSectionAttribute sectionAttrib)
				{
					iniSection = sectionAttrib.Section;
				}
				else if (attrib is SettingDefaultAttribute defaultAttrib)
				{
					iniDefault = defaultAttrib.Value;
				}
				else if (attrib is UserScopedSettingAttribute)
				{
					isUserScoped = true;
				}
			}

			if (string.IsNullOrEmpty(iniSection))
			{
				throw new Exception("The property does not have a settings section defined.");
			}

			IniData iniData = isUserScoped ? userIniData : commonIniData;
			if (!iniData.Sections.ContainsSection(iniSection))
			{
				iniData.Sections.AddSection(iniSection);
			}

			if (!iniData.Sections[iniSection].ContainsKey(propertyName))
			{
				iniData.Sections[iniSection].AddKey(propertyName, iniDefault);
				if (isUserScoped)
				{
					_hasUserDataChanged = true;
				}
				else
				{
					_hasCommonDataChanged = true;
				}
			}
			else if (string.IsNullOrWhiteSpace(iniData[iniSection][propertyName]))
			{
				iniData[iniSection][propertyName] = iniDefault;
				if (isUserScoped)
				{
					_hasUserDataChanged = true;
				}
				else
				{
					_hasCommonDataChanged = true;
				}
			}

			string iniValue = iniData[iniSection][propertyName];
			// There may be valid strings that could not be converted. Ex: "5432x" -> Int would throw.
			// In that case, fall back to the default value.
			object returnValue;
			try
			{
				returnValue = converter.ConvertFromInvariantString(iniValue);
			}
			catch (Exception)
			{
				returnValue = converter.ConvertFromInvariantString(iniDefault);
			}
			if (returnValue == null)
			{
				throw new Exception("Could not read setting value. Possible invalid default value.");
			}

			return returnValue;
		}

		private static void WritePropertyValue(IniData commonIniData, IniData userIniData, string propertyName, Type parentType, object value)
		{
			// Access the property via reflection
			PropertyInfo property = parentType.GetProperty(propertyName);
			if (property == null)
			{
				throw new Exception("Could not retrieve property info for " + propertyName);
			}

			// Get a type converter for this property, so we can convert it and store it in the file
			TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
			if (converter == null)
			{
				throw new Exception("A TypeConverter does not exist for this property type. " + propertyName);
			}
			string valueString = converter.ConvertToInvariantString(value);

			string iniSection = null;
			var isUserScoped = false;
			// Read the attributes of this property to get the section and scope
			object[] attributes = property.GetCustomAttributes(false);
			foreach (var attrib in attributes)
			{
				if (attrib is SettingSectionAttribute sectionAttrib)
				{
					iniSection = sectionAttrib.Section;
				}
				else if (attrib is UserScopedSettingAttribute)
				{
					isUserScoped = true;
				}
			}
			if (string.IsNullOrEmpty(iniSection))
			{
				throw new Exception("The property does not have a settings section defined.");
			}

			IniData iniData = isUserScoped ? userIniData : commonIniData;

			if (!iniData.Sections.ContainsSection(iniSection))
			{
				iniData.Sections.AddSection(iniSection);
			}

			if (!iniData.Sections[iniSection].ContainsKey(propertyName))
			{
				iniData.Sections[iniSection].AddKey(propertyName);
			}

			// Only flag changes if the value has changed
			if (iniData[iniSection][propertyName] != valueString)
			{
				if (isUserScoped)
				{
					_hasUserDataChanged = true;
				}
				else
				{
					_hasCommonDataChanged = true;
				}
			}

			iniData[iniSection][propertyName] = valueString;
		}
	}
}
