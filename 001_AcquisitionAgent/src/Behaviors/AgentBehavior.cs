/*
 * Builds the catalogue of acquisition devices the agent can offer and sends a filtered, ordered
 * copy of it as a "ListDevices" message. Each catalogue entry maps a device name to an endpoint
 * and the image categories it supplies, with flags for the Dexis and Carestream vendor groups.
 * SendDeviceList merges the catalogue with the TWAIN sources and, if AllowedDevices.txt sits
 * beside the executable, keeps only the names listed there. It then reorders the list according to
 * two AgentSettings filter flags: a stable sort on a group digit plus the lower-cased name, after
 * which DexisSensors and/or CarestreamRvg are pinned to the front. The auto-update members write
 * the update URL to AgentSettings only when it changes, and show one modeless dialog on the main
 * form's thread, replacing any earlier one.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;

namespace Acquisition_Agent.Behaviors
{
    /// <summary>
    /// Overrides hooks of AgentBehaviorBase to supply this agent's device list and its auto-update
    /// URL handling. All members are static except the overrides, so state lives in AgentSettings
    /// and the single dialog field.
    /// </summary>
    public class AgentBehavior : AgentBehaviorBase
    {
        /// <summary>
        /// Holds the most recently shown update dialog so the next ShowAutoUpdateDialog call can
        /// close and dispose it. At most one dialog is therefore live. It is only read and written
        /// after the call has been moved onto the main form's thread.
        /// </summary>
        private static AutoUpdateDialog _autoUpdateDialog;

        /// <summary>
        /// Rebuilds the list and rereads EnableSimulationDevices on every access, so each caller
        /// gets a fresh array. Names are not unique: FileImport appears four times, Owandy three
        /// times and KavoDevices twice, each copy with a different endpoint or category set. A
        /// lookup by name therefore returns every one of these entries.
        /// </summary>
        public static AgentDevice[] Devices
        {
            get
            {
                // Without a whitelist or vendor filter, this literal order, after the optional
                // simulation entries, is the order sent to the client. Entries that leave
                // ModelSnapshotOption, VolumeSnapshotOption or the vendor flags unset keep the
                // AgentDevice defaults for them.
                var devices = new List<AgentDevice>
                {
                    new AgentDevice
                    {
                        // The vendor flags set here matter to the sort keys below. Because this
                        // entry is Dexis-flagged and its name contains "import", it falls in group
                        // 1 under the Dexis-only key, in group 2 under the Carestream-only key,
                        // and in group 3 under the combined key.
                        Name = "FileImport",
                        Endpoint = "/FileImport",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "ThreeDeeVolume" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "FileImport",
                        Endpoint = "/MultiFileImport",
                        Categories = new[] { "ThreeDeeModel" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "PhosphorPlateFileImport",
                        Endpoint = "/MultiFileImport",
                        Categories = new[] { "PhosphorPlate" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "GEM",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "CARINA",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "DexisSensors",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "DexisPlatinum",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "GendexGxs700",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "PlanmecaProSensor",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "VisualixGxs",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "VisualixEhd",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "DigeXam",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "SchickCdrElite",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "Schick33",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "SironaIOSS",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "SoProSoPix",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "SoProSoPixGen2",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "CarestreamRvg",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" },
                        IsCarestreamDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "ProgenyClearVision",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "Hamamatsu",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "E2VIntraoral",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "GxPictureSensor",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "Owandy",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "DCAir",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "ClioPrime",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "Duo",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "JazzSolo",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "XDR",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "Handy",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "iRayPluto",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "Vatech",
                        Endpoint = "/IntraoralSensor",
                        Categories = new[] { "DigitalSensor" }
                    },
                    new AgentDevice
                    {
                        Name = "PlanmecaProMax",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "Op30",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic" }
                    },
                    new AgentDevice
                    {
                        Name = "Orthoralix",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "Gxdp300",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic" }
                    },
                    new AgentDevice
                    {
                        Name = "Gxdp700",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "Morita",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "KavoDevices",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "GxPicture",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "Owandy",
                        Endpoint = "/DigitalPanCeph",
                        Categories = new[] { "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "ScanX",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate", "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "CarestreamCS7600",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" },
                        IsCarestreamDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "InstruExpress",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "InstruOrigo",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "KavoSe",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "KavoSeOne",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "Gxps500",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "DenoptixQst",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate", "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "SoProPsPix",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "DigoraOptime",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "VistaScan",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate", "Panoramic", "Cephalometric" }
                    },
                    new AgentDevice
                    {
                        Name = "GxPicturePhosphorPlate",
                        Endpoint = "/PhosphorPlate",
                        Categories = new[] { "PhosphorPlate" }
                    },
                    new AgentDevice
                    {
                        Name = "GalneZoHD1",
                        Endpoint = "/IntraoralCamera",
                        Categories = new[] { "IntraoralCamera" }
                    },
                    new AgentDevice
                    {
                        Name = "GenericIntraoralCamera",
                        Endpoint = "/IntraoralCamera",
                        Categories = new[] { "IntraoralCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "DexisDexcam3",
                        Endpoint = "/IntraoralCamera",
                        Categories = new[] { "IntraoralCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "SoProActeon",
                        Endpoint = "/IntraoralCamera",
                        Categories = new[] { "IntraoralCamera" }
                    },
                    new AgentDevice
                    {
                        Name = "DigitalDocIris",
                        Endpoint = "/IntraoralCamera",
                        Categories = new[] { "IntraoralCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "DexisDexcam4",
                        Endpoint = "/LegacyIntraoralCamera",
                        Categories = new[] { "IntraoralCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "DexisCariVu",
                        Endpoint = "/LegacyIntraoralCamera",
                        Categories = new[] { "IntraoralCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "LegacyCaptureDevice",
                        Endpoint = "/LegacyIntraoralCamera",
                        Categories = new[] { "IntraoralCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "FileImport",
                        Endpoint = "/FileImport",
                        Categories = new[] { "DigitalCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "FileImport",
                        Endpoint = "/MultiFileImport",
                        Categories = new[] { "DigitalCamera" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "DexisSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeVolume" },
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "RomexisSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeModel", "ThreeDeeVolume" },
                        ModelSnapshotOption = true,
                        VolumeSnapshotOption = true
                    },
                    new AgentDevice
                    {
                        Name = "SidexisSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeVolume" },
                        VolumeSnapshotOption = true
                    },
                    new AgentDevice
                    {
                        Name = "JMoritaSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeVolume" },
                        VolumeSnapshotOption = true
                    },
                    new AgentDevice
                    {
                        Name = "DtxStudioSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeModel", "ThreeDeeVolume" },
                        ModelSnapshotOption = false,
                        VolumeSnapshotOption = false,
                        IsDexisDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "CarestreamSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeVolume" },
                        VolumeSnapshotOption = false,
                        IsCarestreamDevice = true
                    },
                    new AgentDevice
                    {
                        Name = "ShadewaveSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "IntraoralCamera" }
                    },
                    new AgentDevice
                    {
                        Name = "VatechSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeVolume" },
                        VolumeSnapshotOption = true
                    },
                    new AgentDevice
                    {
                        Name = "ImageWorksSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeVolume" },
                        VolumeSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "VixWinSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeVolume" },
                        VolumeSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "iTeroSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "IntraoralCamera", "ThreeDeeModel" },
                        ModelSnapshotOption = true
                    },
                    new AgentDevice
                    {
                        Name = "ActeonAisSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeVolume" },
                        VolumeSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "DSCoreSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeModel" },
                        ModelSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "MeditSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeModel" },
                        ModelSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "ThreeShapeSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeModel" },
                        ModelSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "Shining3DSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeModel" },
                        ModelSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "DexisIsScanFlowSoftware",
                        Endpoint = "/SoftwareBridge",
                        Categories = new[] { "ThreeDeeModel" },
                        ModelSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "Owandy",
                        Endpoint = "/ConeBeam",
                        Categories = new[] { "ThreeDeeVolume" },
                        VolumeSnapshotOption = false
                    },
                    new AgentDevice
                    {
                        Name = "KavoDevices",
                        Endpoint = "/ConeBeam",
                        Categories = new[] { "ThreeDeeVolume" },
                        VolumeSnapshotOption = false,
                        IsDexisDevice = true
                    }
                };

                // Both simulation entries carry IsDexisDevice = true. Under the Dexis-only key
                // they therefore sort with the real Dexis devices as "1simulation" and
                // "1phosphorplatesimulation", not in the simulation group 3.
                if (AgentSettings.EnableSimulationDevices)
                {
                    // Inserted at index 0 so the simulation device heads the list whenever no
                    // vendor reordering is applied.
                    devices.Insert(0, new AgentDevice
                    {
                        Name = "Simulation",
                        Endpoint = "/Simulation",
                        Categories = new[]
                        {
                            "DigitalSensor", "Panoramic", "Cephalometric", "ThreeDeeModel", "ThreeDeeVolume"
                        },
                        ModelSnapshotOption = true,
                        VolumeSnapshotOption = true,
                        IsDexisDevice = true
                    });
                    // Index 1 places the phosphor-plate simulation straight after the first
                    // simulation entry and ahead of every catalogue device.
                    devices.Insert(1, new AgentDevice
                    {
                        Name = "PhosphorPlateSimulation",
                        Endpoint = "/PhosphorPlateSimulation",
                        Categories = new[] { "PhosphorPlate" },
                        IsDexisDevice = true
                    });
                }

                // A new array is returned each time, so callers may change it without affecting
                // later reads of Devices.
                return devices.ToArray();
            }
        }

        /// <summary>
        /// Gathers the candidate devices, narrows them by the optional whitelist, then reorders
        /// them by vendor. Without the whitelist file the result is the full catalogue followed by
        /// all TWAIN sources. With it, devices appear in the file's line order, and in catalogue
        /// order within a single name.
        /// </summary>
        protected override void SendDeviceList()
        {
            var devices = new List<AgentDevice>();
            // Materialised once so the whitelist loop below can scan the TWAIN sources for every
            // line without enumerating GetTwainSources again.
            var twainDevices = TwainBehavior.GetTwainSources().ToArray();

            // The whitelist is looked up relative to the application's startup folder, not the
            // working directory. Its mere existence switches to whitelist mode: an empty file
            // yields an empty device list, with no TWAIN sources either.
            var allowedDevicesFile = Path.Combine(Application.StartupPath, "AllowedDevices.txt");
            if (File.Exists(allowedDevicesFile))
            {
                // Each line is matched whole and case-insensitively against device names. Lines
                // are not trimmed, so surrounding spaces stop a match. A line repeated in the file
                // adds its devices again. One line can add several entries, as "Owandy" adds all
                // three Owandy devices.
                var allowedDevices = File.ReadAllLines(allowedDevicesFile);
                // Devices is read inside this loop, so the catalogue is rebuilt once per whitelist
                // line, and once more for each GxPicture companion lookup.
                foreach (var whitelistedDevice in allowedDevices)
                {
                    devices.AddRange(Devices.Where(device =>
                        device.Name.Equals(whitelistedDevice, StringComparison.OrdinalIgnoreCase)));
                    devices.AddRange(twainDevices.Where(device =>
                        device.Name.Equals(whitelistedDevice, StringComparison.OrdinalIgnoreCase)));

                    // Special handling for GxPicture - if it's whitelisted, ensure both GxPictureSensor and GxPicturePhosphorPlate are included
                    if (whitelistedDevice == "GxPicture")
                    {
                        // The companion is added only if the file does not already name it, which
                        // avoids adding it twice. This check and the "GxPicture" test above use
                        // exact-case comparison. A line such as "gxpicture" still adds the
                        // GxPicture devices but not the companions. A differently cased companion
                        // line is matched by the case-insensitive lookup and then added again
                        // here.
                        if (!allowedDevices.Any(n => n == "GxPictureSensor"))
                        {
                            // GxPictureSensor is an /IntraoralSensor entry, so whitelisting
                            // GxPicture brings in a sensor endpoint as well as the /DigitalPanCeph
                            // one.
                            devices.AddRange(Devices.Where(device =>
                                device.Name.Equals("GxPictureSensor", StringComparison.OrdinalIgnoreCase)));
                        }
                        // Same rule for the phosphor-plate companion, which adds the
                        // /PhosphorPlate GxPicture entry.
                        if (!allowedDevices.Any(n => n == "GxPicturePhosphorPlate"))
                        {
                            // As above, the lookup is case-insensitive even though the guard that
                            // leads here is not.
                            devices.AddRange(Devices.Where(device =>
                                device.Name.Equals("GxPicturePhosphorPlate", StringComparison.OrdinalIgnoreCase)));
                        }
                    }
                }
            }
            else
            {
                // Catalogue entries come before TWAIN sources, so with no vendor filter the TWAIN
                // devices always appear last.
                devices.AddRange(Devices);
                devices.AddRange(twainDevices);
            }

            // Apply vendor prioritization based on settings
            var applyDexisFilter = AgentSettings.ApplyDexisDeviceFilter;
            // Both settings are read once, so one message is built from a consistent pair of
            // flags.
            var applyCarestreamFilter = AgentSettings.ApplyCarestreamDeviceFilter;

            // The combined ordering is used only when both flags are set. When neither is set, the
            // list keeps the order it was built in.
            if (applyDexisFilter && applyCarestreamFilter)
            {
                devices = PrioritizeDexisThenCarestream(devices);
            }
            else if (applyDexisFilter)
            {
                devices = PrioritizeDexisDevices(devices);
            }
            else if (applyCarestreamFilter)
            {
                devices = PrioritizeCarestreamDevices(devices);
            }

            // The list is sent in its final order, so any reordering must be done before this
            // call.
            SendAgentMessage("ListDevices", devices);
        }

        /// <summary>
        /// Sorting by a key uses OrderBy, which is stable, so entries with equal keys, such as the
        /// four FileImport copies, keep their relative order. Alphabetical order alone would put
        /// "1dexiscarivu" ahead of "1dexissensors", so DexisSensors is moved to index 0 afterwards.
        /// </summary>
        private static List<AgentDevice> PrioritizeDexisDevices(List<AgentDevice> devices)
        {
            var result = devices.OrderBy(GetDexisOnlySortKey).ToList();
            MoveDexisSensorsToFirst(result);
            return result;
        }

        /// <summary>
        /// The order of the two moves matters. DexisSensors is placed at index 0 first, then
        /// CarestreamRvg is placed at index 1. Done the other way round, inserting DexisSensors at
        /// 0 would push CarestreamRvg down to index 2. If DexisSensors was filtered out,
        /// CarestreamRvg still lands at index 1, behind whatever sorted first.
        /// </summary>
        private static List<AgentDevice> PrioritizeDexisThenCarestream(List<AgentDevice> devices)
        {
            // Under the combined key, Carestream devices form group 2. So apart from the pinned
            // CarestreamRvg, they follow every Dexis-flagged device.
            var result = devices.OrderBy(GetDexisCarestreamSortKey).ToList();
            MoveDexisSensorsToFirst(result);
            MoveCarestreamRvgToPosition(result, 1);
            return result;
        }

        /// <summary>
        /// Carestream-flagged devices sort first, then CarestreamRvg is pinned at the head.
        /// Otherwise alphabetical order would put "1carestreamcs7600" before "1carestreamrvg".
        /// </summary>
        private static List<AgentDevice> PrioritizeCarestreamDevices(List<AgentDevice> devices)
        {
            var result = devices.OrderBy(GetCarestreamOnlySortKey).ToList();
            // CarestreamRvg is pinned at the head, so the Dexis flag has no effect on ordering in
            // this mode.
            MoveCarestreamRvgToFirst(result);
            return result;
        }

        /// <summary>
        /// Changes the list in place. The name test is exact-case, and only the first DexisSensors
        /// entry is moved. If none is present, for example when a whitelist omits it, the list is
        /// left unchanged.
        /// </summary>
        private static void MoveDexisSensorsToFirst(List<AgentDevice> devices)
        {
            var dexisSensors = devices.FirstOrDefault(d => d.Name == "DexisSensors");
            if (dexisSensors != null)
            {
                // Removing before inserting keeps the list length unchanged and avoids listing the
                // device twice.
                devices.Remove(dexisSensors);
                devices.Insert(0, dexisSensors);
            }
        }

        /// <summary>
        /// Same in-place move as for DexisSensors, applied to the first CarestreamRvg entry.
        /// Nothing happens if it is absent.
        /// </summary>
        private static void MoveCarestreamRvgToFirst(List<AgentDevice> devices)
        {
            var carestreamRvg = devices.FirstOrDefault(d => d.Name == "CarestreamRvg");
            if (carestreamRvg != null)
            {
                devices.Remove(carestreamRvg);
                devices.Insert(0, carestreamRvg);
            }
        }

        /// <summary>
        /// The position is clamped to the list's length after removal. For example, if
        /// CarestreamRvg is the only device, removing it leaves a count of 0 and it is reinserted
        /// at Min(1, 0) = 0. An unclamped Insert(1) on an empty list would throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void MoveCarestreamRvgToPosition(List<AgentDevice> devices, int position)
        {
            var carestreamRvg = devices.FirstOrDefault(d => d.Name == "CarestreamRvg");
            if (carestreamRvg != null)
            {
                devices.Remove(carestreamRvg);
                // With more than one device, the clamp has no effect and the device goes exactly
                // to the requested index.
                devices.Insert(Math.Min(position, devices.Count), carestreamRvg);
            }
        }

        /// <summary>
        /// Builds a key of one group digit followed by the lower-cased name. Every group is a
        /// single digit, so all "1…" keys sort before "2…" regardless of the name. The vendor flag
        /// is tested before the name, so a Carestream-flagged device whose name contains "import"
        /// still falls in group 1. Examples: CarestreamSoftware gives "1carestreamsoftware",
        /// FileImport gives "2fileimport", Owandy gives "4owandy".
        /// </summary>
        private static string GetCarestreamOnlySortKey(AgentDevice device)
        {
            var lower = device.Name.ToLowerInvariant();
            var categoryOrder = 4; // Default: others
            if (device.IsCarestreamDevice)
                categoryOrder = 1; // Carestream devices
            else if (lower.Contains("import"))
                categoryOrder = 2; // FileImport
            else if (lower.Contains("simulation"))
                categoryOrder = 3; // Simulation
            // The name is lower-cased, so devices that differ only in the casing of their names
            // sort together.
            return $"{categoryOrder}{lower}";
        }

        /// <summary>
        /// Same scheme as the Carestream-only key, but with the Dexis flag. Since the flag is
        /// tested first, Dexis-flagged FileImport and Simulation entries get "1fileimport" and
        /// "1simulation" and mix with the Dexis hardware. Only unflagged names containing "import"
        /// or "simulation" reach groups 2 and 3.
        /// </summary>
        private static string GetDexisOnlySortKey(AgentDevice device)
        {
            var lower = device.Name.ToLowerInvariant();
            var categoryOrder = 4; // Default: others
            if (device.IsDexisDevice)
                categoryOrder = 1; // DexisDevices
            else if (lower.Contains("import"))
                categoryOrder = 2; // FileImport
            else if (lower.Contains("simulation"))
                categoryOrder = 3; // Simulation
            return $"{categoryOrder}{lower}";
        }

        /// <summary>
        /// Here the name tests run before the vendor flags, so Dexis-flagged import and simulation
        /// entries drop to groups 3 and 4 and sit below both vendors' hardware. A device carrying
        /// both vendor flags would get group 1, because the Dexis flag is tested first. Examples:
        /// DexisSensors gives "1dexissensors", CarestreamRvg gives "2carestreamrvg",
        /// PhosphorPlateFileImport gives "3phosphorplatefileimport", Vatech gives "5vatech".
        /// </summary>
        private static string GetDexisCarestreamSortKey(AgentDevice device)
        {
            var lower = device.Name.ToLowerInvariant();
            int categoryOrder;
            // "import" is tested before "simulation", so a name containing both words would be
            // placed in group 3.
            if (lower.Contains("import"))
                categoryOrder = 3; // FileImport
            else if (lower.Contains("simulation"))
                categoryOrder = 4; // Simulation
            else if (device.IsDexisDevice)
                categoryOrder = 1; // DexisDevices
            else if (device.IsCarestreamDevice)
                categoryOrder = 2; // Carestream devices
            else
                categoryOrder = 5; // Others
            return $"{categoryOrder}{lower}";
        }

        /// <summary>
        /// The setting is assigned only when the new URL differs from the stored one, so repeated
        /// calls with the same URL perform no write. A null baseUrl is stored whenever the current
        /// value is not already null.
        /// </summary>
        protected override void StoreAutoUpdateUrl(string baseUrl)
        {
            if (AgentSettings.AutoUpdateUrl == baseUrl)
            {
                return;
            }

            AgentSettings.AutoUpdateUrl = baseUrl;
        }

        /// <summary>
        /// An empty string is written, never null. If the value is already null or empty, the call
        /// returns without writing.
        /// </summary>
        protected override void ClearAutoUpdateUrl()
        {
            if (string.IsNullOrEmpty(AgentSettings.AutoUpdateUrl))
            {
                return;
            }

            AgentSettings.AutoUpdateUrl = string.Empty;
        }

        /// <summary>
        /// Every dialog operation runs on the main form's UI thread. When called from another
        /// thread, the method re-invokes itself through Invoke, which blocks the caller until the
        /// dialog has been shown. The nested call then finds InvokeRequired false and takes the
        /// direct path.
        /// </summary>
        protected override void ShowAutoUpdateDialog(string baseUrl)
        {
            if (Program.MainForm.InvokeRequired)
            {
                // The cast to Action<string> is needed because Control.Invoke takes a general
                // Delegate, and a method group cannot be passed as one without a concrete delegate
                // type.
                Program.MainForm.Invoke((Action<string>)ShowAutoUpdateDialog, baseUrl);
                // The return stops the original thread from also creating a dialog after the
                // marshalled call finishes.
                return;
            }

            // Any earlier dialog is closed if still on screen and then disposed, so repeated
            // update prompts replace one another rather than stacking.
            if (_autoUpdateDialog != null)
            {
                if (_autoUpdateDialog.Visible)
                {
                    _autoUpdateDialog.Close();
                }

                _autoUpdateDialog.Dispose();
            }

            // BaseUrl is set in the initializer, before Show, so it is already in place when the
            // dialog is first displayed.
            _autoUpdateDialog = new AutoUpdateDialog
            {
                BaseUrl = baseUrl
            };

            // Show is modeless and returns at once, leaving the dialog open while the agent
            // carries on. The static field keeps the only reference the next call needs in order
            // to close it.
            _autoUpdateDialog.Show();
        }
    }
}
