/*
 * Loads a native capture library at run time and drives one acquisition session through it.
 * LoadLibrary binds the exports; Open sends patient, study and output-folder settings as XML and
 * registers EventCallback; Show displays the interface; Close ends the session. EventCallback
 * appends image file names to Images and sets IsCancelled. Open resets both, and callers read them
 * afterwards. The function-pointer fields stay null until LoadLibrary runs, so it must precede
 * Open, Show and Close.
 */
using Acquisition_Agent.Win32;
using Agent.Common.Models;
using Microsoft.Win32;
using GalneZo.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Acquisition_Agent.Wrappers.NCI
{
    public static class NciWrapper
    {
        public static bool IsCancelled { get; private set; }

        public static List<string> Images { get; } = new List<string>();

        /// <summary>
        /// Holding the delegate in a static field keeps it reachable while native code may call it.
        /// A delegate created only for the call could be collected while its pointer is still in
        /// use.
        /// </summary>
        private static readonly NciNative.NciEventCallback NciEventCallback = EventCallback;

        private static IntPtr _hModule = IntPtr.Zero;

        private static NciNative.NciClientActivity _nciClientActivity;

        private static NciNative.NciClose _nciClose;

        private static NciNative.NciOpen _nciOpen;

        private static NciNative.NciShow _nciShow;

        /// <summary>
        /// Returns true only when the registry value is a string that System.Version can parse,
        /// such as "1.2.3". The full name is needed because the Version class in this namespace
        /// would otherwise be chosen.
        /// </summary>
        public static bool IsNciInstalled()
        {
            var version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IAM", "IAMVersion", null) as string;
            if (version == null)
            {
                return false;
            }

            if (!System.Version.TryParse(version, out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Once a module handle is stored, later calls return at once, even when given a different
        /// folder.
        /// </summary>
        public static void LoadLibrary(string folder)
        {
            if (_hModule != IntPtr.Zero)
            {
                return;
            }

            _hModule = Kernel32.LoadLibrary(Path.Combine(folder, "ncihl.dll"));

            // Get function pointers
            _nciClientActivity = Kernel32.GetProcAddress<NciNative.NciClientActivity>(_hModule, "NCI_ClientActivity");
            _nciClose = Kernel32.GetProcAddress<NciNative.NciClose>(_hModule, "NCI_Close");
            _nciOpen = Kernel32.GetProcAddress<NciNative.NciOpen>(_hModule, "NCI_Open");
            _nciShow = Kernel32.GetProcAddress<NciNative.NciShow>(_hModule, "NCI_Show");
        }

        public static int Open(AcquisitionParameters parameters, string imageFolder, string volumeFolder)
        {
            IsCancelled = false;
            Images.Clear();

            var now = DateTime.UtcNow;
            // Builds the study UID from a fixed root, the process ID and the UTC ticks. A
            // 24-character root, a 5-digit ID and 18-digit ticks give 48 characters, so the
            // 64-character cut and trailing-dot trim affect only longer values.
            var instanceId = $"2.16.840.1.114059.4.1.2.{Process.GetCurrentProcess().Id}.{now.Ticks}";
            if (instanceId.Length > 64)
            {
                instanceId = instanceId.Substring(0, 64).TrimEnd('.');
            }
            var patientDob = parameters.DateOfBirth.HasValue ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd") : string.Empty;
            // Only the exact strings "Male" and "Female" map to M and F. Any other value,
            // including other casing or null, becomes O.
            var patientSex = parameters.Gender switch
            {
                "Male" => "M",
                "Female" => "F",
                _ => "O",
            };

            var dicomData = new DicomData
            {
                Application = new DicomApplication
                {
                    ImplementationClassId = "2.16.840.1.114059.4",
                    ImplementationVersionName = "dexkavo",
                    SoftwareVersion = "1.3.2.31"
                },
                Series = new DicomSeries
                {
                    InstanceUidRoot = "2.16.840.1.114059.4.1.4",
                    Number = string.Empty
                },
                SopCommonModule = new DicomSopCommonModule
                {
                    SopInstanceUidRoot = "2.16.840.1.114059.4.1.4"
                },
                ForModule = new DicomForModule
                {
                    ForuidRoot = "2.16.840.1.114059.4.1.4"
                },
                IeiModule = new DicomIeiModule
                {
                    IeuidRoot = "2.16.840.1.114059.4.1.4"
                },
                Patient = new DicomPatient
                {
                    BirthDate = patientDob,
                    Name = parameters.LastName + "^" + parameters.FirstName,
                    PatientId = parameters.PreferredPatientId,
                    Sex = patientSex
                },
                PrivateTags = new List<DicomPrivateTag>(),
                Study = new DicomStudy
                {
                    Date = now.ToString("yyyy-MM-dd"),
                    InstanceId = instanceId,
                    ReferringPhysicianName = string.Empty,
                    StudyId = string.Empty,
                    Time = now.ToString("HH:mm:ss")
                }
            };

            var args = new NciOpenArgs
            {
                Client = new Client
                {
                    ApplicationId = "dexis",
                    UserId = Environment.UserName.Replace(" ", string.Empty)
                },
                Localization = new Localization
                {
                    Brand = "kavo",
                    Language = "en"
                },
                Appearance = new Appearance
                {
                    Mode = "normal"
                },
                Image = new Media
                {
                    Format = "TIFF",
                    Path = imageFolder
                },
                Volume = new Media
                {
                    Format = "DICOM_ECT",
                    Path = volumeFolder
                },
                DicomData = dicomData,
                Version = new Version
                {
                    Description = "NCI HL version 1",
                    Number = "1"
                },
                Patient = new Patient
                {
                    Id = parameters.PreferredPatientId,
                    Name = parameters.LastName + "^" + parameters.FirstName
                }
            };

            var xmlData = args.ToXmlString();
            var reserved = string.Empty;

            // The XML is passed as null-terminated UTF-8 bytes, matching the interpretation flag.
            var xmlBytes = Encoding.UTF8.GetBytes(xmlData + "\0");
            // The XML buffer and the empty reserved string are unmanaged copies. The finally block
            // frees both whether _nciOpen returns or throws.
            IntPtr pXmlData = Marshal.AllocHGlobal(xmlBytes.Length);
            Marshal.Copy(xmlBytes, 0, pXmlData, xmlBytes.Length);
            IntPtr pReserved = Marshal.StringToHGlobalAnsi(reserved);
            try
            {
                return _nciOpen(pXmlData, NciNative.ENciParamInterp.NciXmlUtf8, NciEventCallback, pReserved);
            }
            finally
            {
                Marshal.FreeHGlobal(pXmlData);
                Marshal.FreeHGlobal(pReserved);
            }
        }

        public static void Show()
        {
            _nciShow(0);
            _nciClientActivity(1);
        }

        public static bool Close()
        {
            var result = _nciClose(0);
            // Any non-negative result from NCI_Close counts as success.
            return result >= 0;
        }

        /// <summary>
        /// Branches on the first parameter, while the log line uses eventParam.event_id. For
        /// eventId 1, it drops the last byte counted in datasize and adds the resulting file name
        /// to Images.
        /// </summary>
        private static int EventCallback(int eventId, ref NciNative.NciEvent eventParam, IntPtr appData)
        {
            Program.Logger.LogInfo($"NCI callback event: {(NciNative.NciStatus)eventParam.event_id}");

            if (eventId == 1)
            {
                var filename = Marshal.PtrToStringAnsi(eventParam.data, (int)(eventParam.datasize - 1));
                Program.Logger.LogInfo($"NCI callback image: {filename}");
                Images.Add(filename);
            }
            else if (eventId == 8 || eventId == 11 && eventParam.data.ToInt32() == 0)
            {
                Program.Logger.LogInfo("NCI callback cancel.");
                IsCancelled = true;
            }

            return 0;
        }

        /// <summary>
        /// Writes without indentation or an XML declaration. The empty prefix mapping stops
        /// XmlSerializer from adding xsi and xsd declarations. The result is a .NET string, so the
        /// UTF-8 setting does not shape it; Open encodes the text itself.
        /// </summary>
        private static string ToXmlString<T>(this T input)
        {
            using(StringWriter sw = new StringWriter())
            {
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Encoding = Encoding.UTF8;
                xws.Indent = false;
                xws.OmitXmlDeclaration = true;

                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // We don't want the annoying defaults namespaces!
                namespaces.Add("", "");

                using(var writer = XmlWriter.Create(sw, xws))
                {
                    new XmlSerializer(typeof(T))
                        .Serialize(writer, input, namespaces);
                }

                return sw.ToString();
            }
        }
    }
}
