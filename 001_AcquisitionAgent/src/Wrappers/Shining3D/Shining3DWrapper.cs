/*
 * Prepares and drives an external intraoral scanning program through files and command lines. A
 * caller gets a per-order folder from GetOrderFolderPath and writes an order XML describing the
 * patient with CreateOrderXml. LaunchIntraoralScan then hands that file to the launcher and asks
 * for STL output, and ExitApplication sends an exit command through a second launcher run. The
 * launcher and viewer lookups first read configured paths from AgentSettings and write back any
 * path found by a fallback. So once a registry-found launcher is cached, GetViewerPath can also
 * find the viewer beside it.
 */
using Agent.Common.Models;
using Microsoft.Win32;
using GalneZo.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace Acquisition_Agent.Wrappers.Shining3D
{
    public static class Shining3DWrapper
    {
        /// <summary>
        /// Combines the resolved base folder with the order number. Only the base folder is created
        /// here, so the order's own subfolder must be created before files are written into it.
        /// </summary>
        public static string GetOrderFolderPath(string orderNumber)
        {
            string baseFolderPath = GetOrderBaseFolderPath();
            return Path.Combine(baseFolderPath, orderNumber);
        }

        private static string GetOrderBaseFolderPath()
        {
            string orderFolderPath = AgentSettings.Shining3DOrderFolderPath;

            // Uses the configured folder when it is set and can be created. Any exception while
            // checking or creating it is logged, and the method falls through to the fallback
            // below instead of throwing.
            if (!string.IsNullOrWhiteSpace(orderFolderPath))
            {
                try
                {
                    if (!Directory.Exists(orderFolderPath))
                    {
                        Directory.CreateDirectory(orderFolderPath);
                    }
                    return orderFolderPath;
                }
                catch (Exception ex)
                {
                    Program.Logger.LogWarning($"Error accessing {orderFolderPath}: {ex.Message}. Falling back to ProgramData.");
                }
            }

            // The fallback sits under the machine-wide application data folder. Unlike the
            // configured path, errors while creating this one are not caught and reach the caller.
            string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Shining3DOrders");
            if (!Directory.Exists(defaultPath))
            {
                Directory.CreateDirectory(defaultPath);
            }
            return defaultPath;
        }

        public static void CreateOrderXml(string orderFilePath, string orderNumber, AcquisitionParameters parameters)
        {
            // Derives a patient code in 1..999 for a non-negative id. For example, PatientId 1000
            // gives 1000 % 999 + 1 = 2, and 998 gives 999.
            var simPatientCode = (int)(parameters.PatientId % 999 + 1);
            // The date of birth arrives as epoch milliseconds and is written as yyyy/MM/dd into
            // the PatientAge element. Without a date the element is empty.
            var simPatientAge = parameters.DateOfBirth.HasValue ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyy/MM/dd") : "";
            // Only the exact strings Male and Female are mapped, so any other casing, another
            // value or null gives an empty PatientSex.
            var simPatientSex = parameters.Gender == "Male" ? "male" : (parameters.Gender == "Female" ? "female" : "");
            // Formats the code as an 11-digit zero-padded string, so code 2 becomes 00000000002.
            var simContactInfo = (simPatientCode % 100000000000).ToString("D11");
            var xmlDoc = new XDocument(
                new XElement("SnDentalOrder",
                    new XElement("CustomName", orderNumber),
                    new XElement("Patient",
                        new XElement("PatientCode", simPatientCode),
                        new XElement("PatientName", $"{parameters.FirstName} {parameters.LastName}"),
                        new XElement("PatientAge", simPatientAge),
                        new XElement("PatientSex", simPatientSex),
                        new XElement("ContactInfo", simContactInfo)
                    )
                )
            );
            // Writes the document to the given path, replacing any file already there.
            xmlDoc.Save(orderFilePath);
        }

        public static Process LaunchIntraoralScan(string orderFilePath)
        {
            string exePath = GetLauncherPath();
            // The order path is quoted so that a folder with spaces stays one argument.
            string arguments = $"--source \"Common3rd\" --order \"{orderFilePath}\" --saveDataFormat \"stl\"";
            Program.Logger.LogDebug($"Launching IntraoralScan: {exePath} {arguments}");
            // The process is started and returned without waiting, so the caller decides whether
            // to watch it for exit.
            return Process.Start(exePath, arguments);
        }

        private static string GetLauncherPath()
        {
            // Prefer the configured path.
            if (File.Exists(AgentSettings.Shining3DLauncherPath))
            {
                return AgentSettings.Shining3DLauncherPath;
            }

            // Fall back to the classic "App Paths" registry lookup.
            var dir = (string)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\DentalLauncher.exe",
                "", "");
            // The registry value is treated as the launcher's full exe path.
            if (!string.IsNullOrWhiteSpace(dir))
            {
                var launcher = dir;
                if (File.Exists(launcher))
                {
                    // Caches the registry result in settings. Later calls then skip the lookup,
                    // and GetViewerPath can locate the viewer next to it.
                    AgentSettings.Shining3DLauncherPath = launcher;
                    return launcher;
                }
            }

            throw new FileNotFoundException("IntraoralScan not found. Please configure the Shining3DLauncherPath setting.");
        }

        public static string GetViewerPath()
        {
            // Prefer the configured path if it actually points at a file.
            if (File.Exists(AgentSettings.Shining3DViewerPath))
            {
                return AgentSettings.Shining3DViewerPath;
            }

            // Fall back to DentalViewer.exe living next to DentalLauncher.exe.
            if (File.Exists(AgentSettings.Shining3DLauncherPath))
            {
                // The viewer is expected in a DentalViewer subfolder of the launcher's folder.
                // Only the configured launcher path is checked, so this fallback works once
                // GetLauncherPath has stored a registry result there.
                var viewer = Path.Combine(
                    Path.GetDirectoryName(AgentSettings.Shining3DLauncherPath),
                    @"DentalViewer\DentalViewer.exe");
                if (File.Exists(viewer))
                {
                    AgentSettings.Shining3DViewerPath = viewer;
                    return viewer;
                }
            }

            throw new FileNotFoundException("DentalViewer not found. Please configure the Shining3DViewerPath setting.");
        }

        /// <summary>
        /// Tells the IntraoralScan process to exit via the launcher's --exit command.
        /// </summary>
        public static void ExitApplication()
        {
            // Resolves the launcher the same way LaunchIntraoralScan does and starts a separate
            // launcher instance with the exit command. That new process is neither awaited nor
            // returned.
            string exePath = GetLauncherPath();
            string arguments = $"--exit \"Exit\"";
            Program.Logger.LogDebug($"Exiting IntraoralScan: {exePath} {arguments}");
            Process.Start(exePath, arguments);
        }
    }
}
