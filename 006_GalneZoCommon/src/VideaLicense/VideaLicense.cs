using System;
using System.IO;
using System.Text;
using Acquisition_Agent.Models;
using IniParser;

namespace GalneZo.Common.VideaLicense
{
    /// <summary>
    /// The Videa credentials of a desktop install, kept in the [Videa] section of the desktop settings file.
    /// </summary>
    public static class VideaLicense
    {
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelnero Imaging Center", "Imaging.ini");

        /// <summary>
        /// Returns null unless all three values are stored.
        /// </summary>
        public static VideaCredentials GetVideaCredentials()
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }

            var section = new FileIniDataParser().ReadFile(SettingsPath, Encoding.Default)["Videa"];
            var credentials = new VideaCredentials
            {
                VideaOrganizationId = section?["VideaOrganizationId"],
                VideaLocationId = section?["VideaLocationId"],
                VideaLocationSecret = section?["VideaLocationSecret"]
            };

            return string.IsNullOrEmpty(credentials.VideaOrganizationId) || string.IsNullOrEmpty(credentials.VideaLocationId) || string.IsNullOrEmpty(credentials.VideaLocationSecret)
                ? null
                : credentials;
        }
    }
}
