using System;
using System.IO;
using System.Linq;
using System.Text;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace GalneZo.Common
{
    /// <summary>
    /// Records log file locations in a per-application ini file so that a collector can find them.
    /// </summary>
    public static class LogAggregation
    {
        private const string LogSection = "Logs";
        private const string PathKey = "Path";

        public static bool RegisterLogLocation(string appName, string logPath, string logPattern)
        {
            // On Windows this is the shared ProgramData folder.
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            if (string.IsNullOrEmpty(localFolder))
                throw new Exception("ProgramData folder does not exist!");

            // Build expected ini file location in C:\ProgramData\MELVINIX_LogAggregation\{AppName}.ini
            localFolder = Path.Combine(localFolder, "MELVINIX_LogAggregation");
            if (!Directory.Exists(localFolder))
                Directory.CreateDirectory(localFolder);

            // appName is used as a file name, so any path separators or dots in it change where
            // the file lands; ChangeExtension replaces anything after the last dot.
            localFolder = Path.Combine(localFolder, appName);

            localFolder = Path.ChangeExtension(localFolder, "ini");

            // create parser
            var parser = new IniParser.FileIniDataParser();

            // parse the current file
            var logAggregationData = File.Exists(localFolder) ? parser.ReadFile(localFolder, Encoding.UTF8) : new IniParser.Model.IniData();

            // ensure the section exists
            logAggregationData.Sections.AddSection(LogSection);

            // fetch a specific section
            var logData = logAggregationData.Sections[LogSection];

            // check to see if the file pattern already exists in the section
            var fileLocation = Path.Combine(logPath, logPattern);
            // The match is an exact, case-sensitive string comparison against the combined path,
            // so the same location written differently gets registered twice.
            if (logData.Any(keyData => keyData.Value == fileLocation))
            {
                return false;
            }
            
            // add new location in order at the end
            logData.AddKey($"{PathKey}{logData.Count + 1}", fileLocation);
            // The whole file is rewritten; nothing here guards against two processes registering
            // at the same time.
            parser.WriteFile(localFolder, logAggregationData, Encoding.UTF8);
            return true;
        }
    }
}
