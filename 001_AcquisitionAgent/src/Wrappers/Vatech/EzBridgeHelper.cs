/*
 * Drives an external bridge executable through temporary XML files and command-line launches. It
 * can search a patient's images, create a patient, download an image or thumbnail, and launch the
 * bridge on a patient. Each XML request method gets an in/out file pair from GetXmlPaths and
 * writes a request document to the in-file. It then runs the private StartEzBridge with /in and
 * /out arguments, which polls for exit under a 30-second limit and reads the Return element from
 * the out-file, and finally parses the command-specific elements; both files are deleted in
 * finally. The executable path is resolved on each launch from the registry,
 * AgentSettings.EzDentBinPath and fixed install folders, and EzAcqModeToToothNumbers separately
 * turns an acquisition mode code into tooth numbers.
 */
using Agent.Common.Models;
using BitFactory.Logging;
using Microsoft.Win32;
using GalneZo.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace Acquisition_Agent.Wrappers.Vatech
{
    public static class EzBridgeHelper
    {
        /// <summary>
        /// Every request file is written as UTF-8; Encoding.UTF8 also makes XmlWriter emit a
        /// byte-order mark, and WriteStartDocument adds a matching encoding declaration.
        /// </summary>
        private static readonly XmlWriterSettings XmlWriterSettings = new XmlWriterSettings
        {
            Encoding = Encoding.UTF8
        };

        /// <summary>
        /// Upper bound on a waited bridge run before the polling loops throw; both waiting
        /// StartEzBridge overloads use it.
        /// </summary>
        private static readonly TimeSpan EzBridgeTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Asks the bridge for every image of chart number patientId. It returns true with the
        /// parsed Image entries, or false on cancellation or a nonzero Return value, and images is
        /// an empty array whenever it returns false. Exceptions from starting, timing out or
        /// parsing propagate after the temporary files are removed.
        /// </summary>
        public static bool TryGetImages(string patientId, CancellationToken cancellationToken, out EzBridgeImageResult[] images)
        {
            // Assigned first so the out parameter is set even when a later step returns false or
            // throws.
            images = new EzBridgeImageResult[0];

            GetXmlPaths(out string xmlInPath, out string xmlOutPath);
            try
            {
                // Create the EzBridge request
                using (XmlWriter xmlWriter = XmlWriter.Create(xmlInPath, XmlWriterSettings))
                {
                    // Produces Request > SearchImage > Patient with a ChartNo attribute; XmlWriter
                    // escapes the chart number as an attribute value.
                    xmlWriter.WriteStartDocument();

                    xmlWriter.WriteStartElement("Request");

                    xmlWriter.WriteStartElement("SearchImage");

                    xmlWriter.WriteStartElement("Patient");
                    xmlWriter.WriteAttributeString("ChartNo", patientId);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndDocument();
                }

                // Process the request
                EzBridgeResult bridgeResult = StartEzBridge(xmlInPath, xmlOutPath, cancellationToken);

                // Checked before the result because a cancelled run returns the default Value -1,
                // which would otherwise be logged as a bridge failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // Any nonzero Value counts as failure, including the -1 that ReadBridgeResult
                // leaves when the out-file is missing or has no Return element.
                if (bridgeResult.Value != 0)
                {
                    Program.Logger.LogWarning($"EzBridge SearchImage result: {bridgeResult.Value}, {bridgeResult.Text}");
                    return false;
                }

                // Only reached after a zero Return value, which requires the out-file to exist and
                // contain a Return element.
                images = ReadImageResult(xmlOutPath);
                 
                return true;
            }
            finally
            {
                // Runs on success, failure and exceptions alike; File.Exists covers runs where the
                // bridge never created the out-file or the request file was never written.
                if (File.Exists(xmlInPath))
                {
                    File.Delete(xmlInPath);
                }

                if (File.Exists(xmlOutPath))
                {
                    File.Delete(xmlOutPath);
                }
            }
        }

        /// <summary>
        /// Registers the patient described by parameters in the bridge. It throws on any failure
        /// value other than the one accepted below. Cancellation returns quietly without throwing,
        /// so from this method alone a caller cannot tell a cancelled run from a successful one.
        /// </summary>
        public static void CreatePatient(AcquisitionParameters parameters, CancellationToken cancellationToken)
        { 
            GetXmlPaths(out string xmlInPath, out string xmlOutPath);

            try
            {
                // Create the EzBridge request
                using (XmlWriter xmlWriter = XmlWriter.Create(xmlInPath, XmlWriterSettings))
                {
                    xmlWriter.WriteStartDocument();

                    xmlWriter.WriteStartElement("Request");

                    xmlWriter.WriteStartElement("CreatePatient");

                    xmlWriter.WriteStartElement("Patient");
                    xmlWriter.WriteAttributeString("ChartNo", parameters.PreferredPatientId);
                    xmlWriter.WriteAttributeString("FirstName", parameters.FirstName);
                    xmlWriter.WriteAttributeString("LastName", parameters.LastName);
                    // Any Gender other than exactly "Male" is sent as "F", including null or a
                    // different casing such as "male".
                    xmlWriter.WriteAttributeString("Gender", parameters.Gender == "Male" ? "M" : "F");
                    // DateOfBirth holds epoch milliseconds. It is converted and written as
                    // month-day-year with dashes, for example 03-07-1990, and the attribute is
                    // empty when no birth date is set.
                    xmlWriter.WriteAttributeString("Birthdate", parameters.DateOfBirth.HasValue ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("MM-dd-yyyy") : "");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndDocument();
                }

                // Process the request
                EzBridgeResult bridgeResult = StartEzBridge(xmlInPath, xmlOutPath, cancellationToken);

                // Returning before the result check keeps a cancelled run, whose default Value is
                // -1, from being thrown as an error.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Error -100029 means that EzBridge already has the patient so consider this a success
                if (bridgeResult.Value != 0 && bridgeResult.Value != -100029)
                {
                    throw new Exception($"EzBridge CreatePatient result: {bridgeResult.Value}, {bridgeResult.Text}");
                }
            }
            finally
            {
                if (File.Exists(xmlInPath))
                {
                    File.Delete(xmlInPath);
                }

                if (File.Exists(xmlOutPath))
                {
                    File.Delete(xmlOutPath);
                }
            }
        }

        /// <summary>
        /// Has the bridge write the thumbnail of imgFileName into the temp folder and returns the
        /// ThmFileName attribute of the first Result element. No cancellation token is passed, so
        /// the wait ends only on process exit or the 30-second timeout. A nonzero Return value
        /// throws.
        /// </summary>
        public static EzBridgeThmFileResult DownloadThumbnail(string imgFileName)
        {
            GetXmlPaths(out string xmlInPath, out string xmlOutPath);

            try
            {
                //create the EzBridge request
                using (XmlWriter xmlWriter = XmlWriter.Create(xmlInPath, XmlWriterSettings))
                {
                    xmlWriter.WriteStartDocument();

                    xmlWriter.WriteStartElement("Request");

                    xmlWriter.WriteStartElement("DownloadThumbnail");

                    xmlWriter.WriteStartElement("Image");
                    xmlWriter.WriteAttributeString("ImgFileName", imgFileName);
                    // The downloaded thumbnail lands in the same temp folder as the request files,
                    // but finally deletes only the two XML files, so the thumbnail remains for the
                    // caller.
                    xmlWriter.WriteAttributeString("OutputPath", Path.GetTempPath());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndDocument();
                }
                //process the request
                EzBridgeResult bridgeResult = StartEzBridge(xmlInPath, xmlOutPath, CancellationToken.None);
                // With CancellationToken.None, a -1 Value here can only come from a missing
                // out-file or a missing Return element.
                if (bridgeResult.Value != 0)
                {
                    throw new Exception($"EzBridge DownloadThumbnail command was not successful! Value: {bridgeResult.Value} Text: {bridgeResult.Text}");
                }

                // This should be the 'Result' node
                return ReadThmFileResult(xmlOutPath);
            }
            finally
            {
                //No matter what, delete the temporary files
                if (File.Exists(xmlInPath))
                {
                    File.Delete(xmlInPath);
                }

                if (File.Exists(xmlOutPath))
                {
                    File.Delete(xmlOutPath);
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as DownloadThumbnail, but with a DownloadImage request. It
        /// returns the ImgFileName attribute of the first Result element, which stays null when the
        /// out-file has none.
        /// </summary>
        public static EzBridgeImgFileResult DownloadImage(string imgFileName)
        {
            GetXmlPaths(out string xmlInPath, out string xmlOutPath);

            try
            {
                //create the EzBridge request
                using (XmlWriter xmlWriter = XmlWriter.Create(xmlInPath, XmlWriterSettings))
                {
                    xmlWriter.WriteStartDocument();

                    xmlWriter.WriteStartElement("Request");

                    xmlWriter.WriteStartElement("DownloadImage");

                    xmlWriter.WriteStartElement("Image");
                    xmlWriter.WriteAttributeString("ImgFileName", imgFileName);
                    // As with thumbnails, the downloaded image stays in the temp folder; only the
                    // two XML files are removed in finally.
                    xmlWriter.WriteAttributeString("OutputPath", Path.GetTempPath());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndDocument();
                }
                //process the request
                EzBridgeResult bridgeResult = StartEzBridge(xmlInPath, xmlOutPath, CancellationToken.None);
                if (bridgeResult.Value != 0)
                {
                    throw new Exception($"EzBridge DownloadImage command was not successful! Value: {bridgeResult.Value} Text: {bridgeResult.Text}");
                }

                // This should be the 'Result' node
                return ReadImgFileResult(xmlOutPath);
            }
            finally
            {
                //Delete the temp files no matter what
                if (File.Exists(xmlInPath))
                {
                    File.Delete(xmlInPath);
                }

                if (File.Exists(xmlOutPath))
                {
                    File.Delete(xmlOutPath);
                }
            }
        }

        /// <summary>
        /// Launches the bridge directly on a patient instead of going through XML files. With /run:
        /// arguments it polls for exit like the XML path, returning early on cancellation and
        /// throwing after EzBridgeTimeout. With /main: arguments it returns as soon as the process
        /// has started, without waiting.
        /// </summary>
        public static void StartEzBridge(string patientId, CancellationToken cancellationToken)
        {
            // Checked before launching so that a cancelled caller starts no process.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            string arguments;
            string ezDentPath = GetPatientLaunchPath(out arguments, patientId);

            Program.Logger.LogInfo("Running EzBridge at: " + ezDentPath + " with: " + arguments);

            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = ezDentPath,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
            });

            if (process == null)
            {
                throw new Exception("EzBridge process could not be started!");
            }

            // GetPatientLaunchPath produces /run: only when isCleverOne is false, so only that
            // form of launch is waited on here.
            if (arguments.StartsWith("/run:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    //wait for EzBridge to exit
                    DateTime start = DateTime.Now;
                    // Polls in 250 ms steps so cancellation and the timeout are noticed between
                    // waits; both of them leave through finally.
                    do
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        if (DateTime.Now - start >= EzBridgeTimeout)
                        {
                            throw new Exception("EzBridge process command timed out!");
                        }
                    } while (!process.WaitForExit(250));
                }
                finally
                {
                    // After a normal exit this wait returns at once. After a cancel or timeout it
                    // allows 5 more seconds, then kills the process if it is still running.
                    process.WaitForExit(5000);

                    if (!process.HasExited)
                    {
                        process.Kill();
                    }

                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Launches the bridge on a patient with an image file argument and returns immediately;
        /// the started process is neither awaited nor kept.
        /// </summary>
        public static void StartEzBridge(string patientId, string filename)
        {
            string arguments;
            string ezDentPath = GetPatientLaunchPath(out arguments, patientId, filename);

            Program.Logger.LogInfo("Running EzBridge at: " + ezDentPath + " with: " + arguments);

            Process.Start(new ProcessStartInfo
            {
                FileName = ezDentPath,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }

        /// <summary>
        /// Reads InstalledDirectory from the 64-bit registry view of HKLM, so the lookup does not
        /// depend on whether this process runs as 32- or 64-bit. It returns null when the key is
        /// absent or the value is not a string.
        /// </summary>
        private static string GetCleverOnePath()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = key.OpenSubKey("SOFTWARE\\Ewoosoft\\CleverOne"))
                {
                    return subKey?.GetValue("InstalledDirectory") as string;
                }
            }
        }

        /// <summary>
        /// Resolves the bridge executable and builds its patient arguments in the form chosen by
        /// the path: a path containing CleverOne, in any case, gets /main:chart_no=..., and any
        /// other path gets /run:.... An /img: part is added only when filename is not null or
        /// whitespace. Example: patientId 1042 with filename C:\img\a.dcm on a non-CleverOne path
        /// gives /run:"1042" /img:"C:\img\a.dcm".
        /// </summary>
        private static string GetPatientLaunchPath(out string arguments, string patientId, string filename = null)
        {
            string ezBridgePath = GetEzBridgePath();
            bool isCleverOne = ezBridgePath.IndexOf("CleverOne", StringComparison.OrdinalIgnoreCase) >= 0;

            // Both values are escaped before being wrapped in quotes, so an embedded quote or a
            // trailing backslash cannot end the quoted argument early; a null filename stays null
            // and selects the form without /img:.
            patientId = EscapeQuotedArgument(patientId);
            filename = EscapeQuotedArgument(filename);

            arguments = isCleverOne
                ? (string.IsNullOrWhiteSpace(filename)
                    ? "/main:chart_no=\"" + patientId + "\""
                    : "/main:chart_no=\"" + patientId + "\" /img:\"" + filename + "\"")
                : (string.IsNullOrWhiteSpace(filename)
                    ? "/run:\"" + patientId + "\""
                    : "/run:\"" + patientId + "\" /img:\"" + filename + "\"");

            return ezBridgePath;
        }

        /// <summary>
        /// Escapes a value for use between double quotes under the usual Windows command-line
        /// parsing rules, without adding the quotes itself. A run of n backslashes before a quote
        /// becomes 2n+1 backslashes plus the quote, a run at the end becomes 2n, and any other run
        /// is copied as is. Example: x\"y becomes x\\\"y, and C:\dir\ becomes C:\dir\\. Null and
        /// empty values are returned unchanged.
        /// </summary>
        private static string EscapeQuotedArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            // Backslashes are counted and held back until the next character shows whether they
            // need doubling.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                sb.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled because the caller places a closing quote directly
            // after this value.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same 64-bit registry lookup as GetCleverOnePath but a different key; its
        /// InstalledDirectory supplies the first candidate bin folder.
        /// </summary>
        private static string GetEzDentPath()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = key.OpenSubKey("SOFTWARE\\Ewoosoft\\E2"))
                {
                    return subKey?.GetValue("InstalledDirectory") as string;
                }
            }
        }

        /// <summary>
        /// Maps an acquisition mode string to tooth numbers. A mode whose first two characters
        /// parse as an integer yields that single number, and an exactly two-character code from
        /// R1-R8 or L1-L8 yields an upper and lower pair. Anything else returns an empty array.
        /// dateOfBirth is in epoch milliseconds and chooses between the two switch tables.
        /// </summary>
        public static int[] EzAcqModeToToothNumbers(string acqMode, long? dateOfBirth)
        {
            // Null and one-character modes are rejected here, before Substring(0, 2) would throw
            // on them.
            if (acqMode == null || acqMode.Length < 2)
            {
                return new int[0];
            }
            //this acquisition mode is a single tooth (ie. it starts with the tooth number)
            if (Int32.TryParse(acqMode.Substring(0, 2), out int toothNumber))
            {
                return new int[] {toothNumber};
            }
            //this guarantees that what is checked after is a 2-arch acq mode
            else if (acqMode.Length > 2)
            {
                return new int[0];
            }
            //this checks if the patient's age is greater or equal to 13 and returns the tooth numbers accordingly
            else if (dateOfBirth == null || (DateTime.Now.Year - dateOfBirth.Value.ToDateTimeFromEpochMilliseconds().Year >= 13))
            {
                // R codes map to the 1x/4x pair and L codes to the 2x/3x pair, with the code's
                // digit as the second digit; for example, "R3" gives {13, 43} and "L6" gives {26,
                // 36}.
                switch (acqMode)
                {
                    case "R8":
                        return new int[] { 18, 48 };
                    case "R7":
                        return new int[] { 17, 47 };
                    case "R6":
                        return new int[] { 16, 46 };
                    case "R5":
                        return new int[] { 15, 45 };
                    case "R4":
                        return new int[] { 14, 44 };
                    case "R3":
                        return new int[] { 13, 43 };
                    case "R2":
                        return new int[] { 12, 42 };
                    case "R1":
                        return new int[] { 11, 41 };
                    case "L1":
                        return new int[] { 21, 31 };
                    case "L2":
                        return new int[] { 22, 32 };
                    case "L3":
                        return new int[] { 23, 33 };
                    case "L4":
                        return new int[] { 24, 34 };
                    case "L5":
                        return new int[] { 25, 35 };
                    case "L6":
                        return new int[] { 26, 36 };
                    case "L7":
                        return new int[] { 27, 37 };
                    case "L8":
                        return new int[] { 28, 38 };
                }
            }
            //this checks if the patient's age is less than 13 and returns the tooth numbers accordingly
            else
            {
                // Positions 1-5 map to the 5x/8x pairs for R and the 6x/7x pairs for L, so "R3"
                // gives {53, 83} and "L2" gives {62, 72}; positions 6-8 keep the same pairs as the
                // first table.
                switch (acqMode)
                {
                    case "R5":
                        return new int[] { 55, 85 };
                    case "R4":
                        return new int[] { 54, 84 };
                    case "R3":
                        return new int[] { 53, 83 };
                    case "R2":
                        return new int[] { 52, 82 };
                    case "R1":
                        return new int[] { 51, 81 };
                    case "L1":
                        return new int[] { 61, 71 };
                    case "L2":
                        return new int[] { 62, 72 };
                    case "L3":
                        return new int[] { 63, 73 };
                    case "L4":
                        return new int[] { 64, 74 };
                    case "L5":
                        return new int[] { 65, 75 };
                    case "R8":
                        return new int[] { 18, 48 };
                    case "R7":
                        return new int[] { 17, 47 };
                    case "R6":
                        return new int[] { 16, 46 };
                    case "L6":
                        return new int[] { 26, 36 };
                    case "L7":
                        return new int[] { 27, 37 };
                    case "L8":
                        return new int[] { 28, 38 };
                }
            }
            // Reached when a two-character code matches no case, for example "X1" or "R9".
            return new int[0];
        }



        /// <summary>
        /// Names the request and response files in the temp folder with a shared DateTime.Now.Ticks
        /// prefix, so each call's pair belongs together and is deleted together.
        /// </summary>
        private static void GetXmlPaths(out string xmlInPath, out string xmlOutPath)
        {
            long epoch = DateTime.Now.Ticks;
            xmlInPath = Path.Combine(Path.GetTempPath(), $"{epoch}_EzBridgeIn.xml");
            xmlOutPath = Path.Combine(Path.GetTempPath(), $"{epoch}_EzBridgeOut.xml");
        }

        /// <summary>
        /// Runs the bridge on an in/out file pair and returns the parsed Return element. The
        /// initial -1 result comes back unchanged when cancellation is seen during the wait, and a
        /// timeout throws. A missing or incomplete out-file yields Value -1, with explaining text
        /// set by ReadBridgeResult.
        /// </summary>
        private static EzBridgeResult StartEzBridge(string xmlInPath, string xmlOutPath, CancellationToken cancellationToken)
        {
            EzBridgeResult bridgeResult = new EzBridgeResult
            {
                Value = -1,
                Text = "Unable to process EzBridge response."
            };

            //start EzBridge
            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                FileName = GetEzBridgePath(),
                Arguments = "/in:\"" + xmlInPath + "\" /out:\"" + xmlOutPath + "\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            };

            Program.Logger.LogInfo("Running EzBridge at: " + processInfo.FileName + " with: " + processInfo.Arguments);

            Process process = Process.Start(processInfo);

            if (process == null)
            {
                throw new Exception("EzBridge process could not be started!");
            }
            
            try
            {
                //wait for EzBridge to exit
                DateTime start = DateTime.Now;
                // Uses the same 250 ms polling as the patient launch overload.
                do
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return bridgeResult;
                    }

                    if (DateTime.Now - start >= EzBridgeTimeout)
                    {
                        throw new Exception("EzBridge process command timed out!");
                    }
                } while (!process.WaitForExit(250));

                // Read only after the process has exited, so the bridge has finished writing the
                // out-file.
                ReadBridgeResult(xmlOutPath, out bridgeResult);

                return bridgeResult;
            }
            finally
            {
                // After a normal exit this returns immediately; after cancellation or a timeout it
                // allows 5 more seconds before killing the process.
                process.WaitForExit(5000);

                if (!process.HasExited)
                {
                    process.Kill();
                }

                process.Dispose();
            }
        }

        /// <summary>
        /// Picks the executable in a fixed order: VTEzBridge.exe under the bin folder of the
        /// GetCleverOnePath install, then VTEzBridge64.exe in any candidate folder, then
        /// VTEzBridge32.exe in any candidate folder. Because the 64-bit pass covers all folders
        /// first, a 64-bit copy in the last folder wins over a 32-bit copy in the first. The
        /// registry is read again on every call.
        /// </summary>
        private static string GetEzBridgePath()
        {
            string cleverOnePath = GetCleverOnePath();
            if (!string.IsNullOrWhiteSpace(cleverOnePath))
            {
                string cleverOneBridgePath = Path.Combine(cleverOnePath, "bin", "VTEzBridge.exe");
                if (File.Exists(cleverOneBridgePath))
                {
                    return cleverOneBridgePath;
                }
            }

            List<string> binDirectories = GetEzBridgeBinDirectories();

            foreach (string binDirectory in binDirectories)
            {
                string filename64 = Path.Combine(binDirectory, "VTEzBridge64.exe");
                if (File.Exists(filename64))
                {
                    return filename64;
                }
            }

            foreach (string binDirectory in binDirectories)
            {
                string filename32 = Path.Combine(binDirectory, "VTEzBridge32.exe");
                if (File.Exists(filename32))
                {
                    return filename32;
                }
            }

            // Returned even when the file does not exist, so a missing install surfaces later as a
            // Process.Start failure rather than here.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "VATECH", "EzDent-i", "Bin", "VTEzBridge32.exe");
        }

        /// <summary>
        /// Lists candidate bin folders in priority order: the registry install directory, the
        /// configured AgentSettings.EzDentBinPath, then the install folder under Program Files and
        /// under Program Files (x86). In a 32-bit process, both special folders resolve to the x86
        /// location.
        /// </summary>
        private static List<string> GetEzBridgeBinDirectories()
        {
            List<string> binDirectories = new List<string>();

            string ezDentPath = GetEzDentPath();
            if (!string.IsNullOrWhiteSpace(ezDentPath))
            {
                binDirectories.Add(Path.Combine(ezDentPath, "bin"));
            }

            string agentPath = AgentSettings.EzDentBinPath;
            if (!string.IsNullOrEmpty(agentPath))
            {
                binDirectories.Add(agentPath);
            }

            binDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VATECH", "EzDent-i", "Bin"));
            binDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "VATECH", "EzDent-i", "Bin"));

            return binDirectories;
        }

        /// <summary>
        /// Fills result from the first Return element in the out-file, taking its Value and Text
        /// attributes. Result stays at Value -1, with a message naming the cause, when the file is
        /// missing or has no Return element. int.Parse throws when Value is absent or not an
        /// integer, and that exception leaves through the caller's finally.
        /// </summary>
        private static void ReadBridgeResult(string xmlOutPath, out EzBridgeResult result)
        {
            result = new EzBridgeResult
            {
                Value = -1,
                Text = "Unable to process EzBridge response."
            };

            if (!File.Exists(xmlOutPath))
            {
                result.Text = "EzBridge output file was not created.";
                return;
            }

            using (XmlReader xmlReader = XmlReader.Create(xmlOutPath))
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.IsStartElement() && xmlReader.Name == "Return")
                    {
                        result.Value = int.Parse(xmlReader["Value"]);
                        result.Text = xmlReader["Text"];
                        return;
                    }
                }
            }

            result.Text = "EzBridge response did not contain a Return element.";
        }
        /// <summary>
        /// Collects one EzBridgeImageResult for each Image start element anywhere in the out-file,
        /// in document order. Absent attributes come back null, and a file with no Image elements
        /// gives an empty array.
        /// </summary>
        private static EzBridgeImageResult[] ReadImageResult(string xmlOutPath)
        {
            var images = new List<EzBridgeImageResult>();
            using (XmlReader xmlReader = XmlReader.Create(xmlOutPath))
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.IsStartElement() && xmlReader.Name == "Image")
                    {
                        images.Add(new EzBridgeImageResult
                        {
                            ImgFileName = xmlReader["ImgFileName"],
                            Modality = xmlReader["Modality"],
                            AcqDateTime = xmlReader["AcqDateTime"],
                            UpdateDateTime = xmlReader["UpdateDateTime"],
                            AcqMode = xmlReader["AcqMode"],
                        });
                    }
                }
            }
            return images.ToArray();
        }
        /// <summary>
        /// Takes ThmFileName from the first Result element only; if there is none, the returned
        /// object keeps its default values.
        /// </summary>
        private static EzBridgeThmFileResult ReadThmFileResult(string xmlOutPath)
        {
            EzBridgeThmFileResult thmImage = new EzBridgeThmFileResult();
            using (XmlReader xmlReader = XmlReader.Create(xmlOutPath))
            {
                while (xmlReader.Read())
                {
                    //Read result.
                    if (xmlReader.IsStartElement() && xmlReader.Name == "Result")
                    {
                        thmImage.ThmFileName = xmlReader["ThmFileName"];
                        break;
                    }
                }
            }
            return thmImage;
        }

        /// <summary>
        /// Uses the same first-Result lookup as ReadThmFileResult but takes ImgFileName instead.
        /// </summary>
        private static EzBridgeImgFileResult ReadImgFileResult(string xmlOutPath)
        {
            EzBridgeImgFileResult img = new EzBridgeImgFileResult();
            using (XmlReader xmlReader = XmlReader.Create(xmlOutPath))
            {
                while (xmlReader.Read())
                {
                    //Read Img.
                    if (xmlReader.IsStartElement() && xmlReader.Name == "Result")
                    {
                        img.ImgFileName = xmlReader["ImgFileName"];
                        break;
                    }
                }
            }
            return img;
        }
    }

    /// <summary>
    /// One Image entry from a search response; every attribute, including both date-time values, is
    /// kept as the raw string from the XML.
    /// </summary>
    public class EzBridgeImageResult
    {
        public string ImgFileName { get; set; }

        public string Modality { get; set; }

        public string AcqDateTime { get; set; }

        public string UpdateDateTime { get; set; }

        public string AcqMode { get; set; }
    }
}
