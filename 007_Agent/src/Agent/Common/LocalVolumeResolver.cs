/*
 * Maps an image path to an existing file under a local storage root. The root is the StoragePath
 * value in the DataStore section of an INI file under the common application data folder.
 * TryResolve uses rooted paths as given and joins other paths to the root. It accepts the result
 * only if it lies under the root and exists. IsImageAshxUrl is a separate, case-insensitive
 * substring test for "Image.ashx".
 */
using System;
using System.IO;
using IniParser;
using IniParser.Model;

namespace Agent.Common
{
    public static class LocalVolumeResolver
    {
        private const string DTXICIniRelativePath = @"Pelnero Imaging Center\Imaging.ini";
        private const string DataStoreSection = "DataStore";
        private const string StoragePathKey = "StoragePath";

        public static bool TryResolve(string imagePath, out string sourcePath)
        {
            sourcePath = null;

            if (string.IsNullOrWhiteSpace(imagePath))
                return false;

            var storagePath = TryReadDTXICStoragePath();
            if (string.IsNullOrWhiteSpace(storagePath))
                return false;

            // Converts URL-style forward slashes so the path methods below see native separators.
            var relative = imagePath.Replace('/', Path.DirectorySeparatorChar);
            string candidate;
            // Drive paths like "C:\x" and UNC paths like "\\server\share" are taken as absolute. A
            // path with a single leading separator, such as "\img\a.dcm", is joined to the root
            // with the separator trimmed, so root "D:\Store" gives "D:\Store\img\a.dcm".
            if (Path.IsPathRooted(relative)
                && (relative[0] != Path.DirectorySeparatorChar || relative.StartsWith(new string(Path.DirectorySeparatorChar, 2))))
            {
                candidate = Path.GetFullPath(relative);
            }
            else
            {
                candidate = Path.GetFullPath(Path.Combine(storagePath, relative.TrimStart(Path.DirectorySeparatorChar)));
            }

            // GetFullPath resolves ".." segments before the prefix test. The added trailing
            // separator stops "D:\Store2\x" from matching root "D:\Store".
            var storageRoot = EnsureTrailingSeparator(Path.GetFullPath(storagePath));
            if (!candidate.StartsWith(storageRoot, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!File.Exists(candidate))
                return false;

            sourcePath = candidate;
            return true;
        }

        public static bool IsImageAshxUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            return url.IndexOf("Image.ashx", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string TryReadDTXICStoragePath()
        {
            try
            {
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var iniPath = Path.Combine(commonAppData, DTXICIniRelativePath);
                if (!File.Exists(iniPath))
                    return null;

                var parser = new FileIniDataParser();
                // Read with the system's default ANSI code page rather than UTF-8.
                IniData data = parser.ReadFile(iniPath, System.Text.Encoding.Default);

                if (!data.Sections.ContainsSection(DataStoreSection))
                    return null;

                if (!data[DataStoreSection].ContainsKey(StoragePathKey))
                    return null;

                var value = data[DataStoreSection][StoragePathKey];
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception ex)
            {
                // Logger may be unset here, and any read failure leaves the path unresolved.
                MessageBroker.Logger?.LogWarning("Could not read DTXIC storage path from Imaging.ini: " + ex.Message);
                return null;
            }
        }

        private static string EnsureTrailingSeparator(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var sep = Path.DirectorySeparatorChar;
            if (path[path.Length - 1] != sep)
                return path + sep;

            return path;
        }
    }
}
