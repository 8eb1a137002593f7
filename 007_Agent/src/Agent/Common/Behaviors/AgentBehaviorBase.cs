/*
 * Announces the agent's version when a connection opens and handles device listing and auto-update
 * URLs. A ListDevices message is answered by the derived class. An UpdateUrl message goes through
 * PerformAutoUpdateCheck, which calls abstract hooks to store or clear the URL and to show the
 * update dialog. DeviceNameMap supplies display names for device identifiers.
 */
using Agent.Common.Models;
using BitFactory.Logging;
using System.Collections.Generic;

namespace Agent.Common.Behaviors
{
    public abstract class AgentBehaviorBase : LoggedBehavior
    {
        /// <summary>
        /// Builds a new dictionary on every read, so each read allocates again and any change a
        /// caller makes to the returned map is not seen by later reads. The collection initializer
        /// calls Add, so a repeated key would throw ArgumentException whenever the property is
        /// read. Values may repeat: both file import keys share one display name. Lookups use the
        /// default case-sensitive string comparer.
        /// </summary>
        public static Dictionary<string, string> DeviceNameMap
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "FileImport", "Import From File" },
                    { "MultiFileImport", "Import From File" },
                    { "DexisPlatinum", "DEXIS/Kavo Sensors (DTX Studio Bridge)" },
                    { "GenericIntraoralCamera", "Generic Intraoral Camera" },
                    { "DexisDexcam3", "DEXcam 3 / DEXcam 4" },
                    { "SoProActeon", "Sopro Cameras" },
                    { "DigitalDocIris", "Digital Doc Iris / Iris HD" },
                    { "PlanmecaProSensor", "Planmeca ProSensor HD" },
                    { "PlanmecaProMax", "Planmeca ProMax/ProOne" },
                    { "E2VIntraoral", "e2v" },
                    { "GendexGxs700", "Gendex GXS-700" },
                    { "PhosphorPlateSimulation", "Phosphor Plate Simulation" },
                    { "VisualixGxs", "Gendex Visualix GX-S" },
                    { "VisualixEhd", "Gendex Visualix eHD" },
                    { "DigeXam", "KaVo Dig eXam" },
                    { "Op30", "Instrumentarium OP30" },
                    { "Op300", "Instrumentarium OP300" },
                    { "Orthoralix", "Orthoralix 8500/9200 DDE" },
                    { "Gxdp300", "Gendex GXDP-300" },
                    { "Gxdp700", "Gendex GXDP-700" },
                    { "InstruOrigo", "Instrumentarium EXPRESS Origo" },
                    { "KavoSeOne", "KaVo Scan eXam One" },
                    { "Gxps500", "Gendex GXPS-500" },
                    { "InstruExpress", "Instrumentarium EXPRESS" },
                    { "KavoSe", "KaVo Scan eXam" },
                    { "DenoptixQst", "Gendex DenOptix QST" },
                    { "SoProPsPix", "Sopro PSPIX" },
                    { "SchickCdrElite", "Schick CDR / Elite" },
                    { "SironaIOSS", "Sirona / Schick USB 3 / AE" },
                    { "SoProSoPix", "Sopro SOPIX" },
                    { "SoProSoPixGen2", "SOPIX Gen 2" },
                    { "DigoraOptime", "Digora Optime" },
                    { "CarestreamRvg", "Carestream RVG 5XXX/6XXX" },
                    { "CarestreamCS7600", "Carestream CS7600" },
                    { "DexisSoftware", "DEXIS 9 / 10 Software" },
                    { "GalneZoHD1", "GalneZo HD1 1080P" },
                    { "Schick33", "Schick 33 / Xios XG" },
                    { "ProgenyClearVision", "Progeny ClearVision" },
                    { "Hamamatsu", "Apex / Hamamatsu" },
                    { "PhosphorPlateFileImport", "Phosphor Plate Import From File" },
                    { "RomexisSoftware", "Romexis Software" },
                    { "SidexisSoftware", "Sidexis Software" },
                    { "VistaScan", "Dürr VistaScan" },
                    { "DexisDexcam4", "DEXcam 4 HD" },
                    { "DexisCariVu", "DEXIS CariVu" },
                    { "DtxStudioSoftware", "DTX Studio Clinic Software" },
                    { "GxPicture", "GxPicture Device" },
                    { "GxPictureSensor", "GxPicture Sensor" },
                    { "GxPicturePhosphorPlate", "GxPicture Phosphor Plate" },
                    { "Owandy", "Owandy Opteo/One" },
                    { "Morita", "J Morita Devices" },
                    { "JMoritaSoftware", "i-Dixel Software" },
                    { "CarestreamSoftware", "Carestream Imaging" },
                    { "ShadewaveSoftware", "Shadewave Software" },
                    { "VatechSoftware", "Vatech CleverOne / EzDent-i" },
                    { "DCAir", "DC-Air / CEFLA" },
                    { "ClioPrime", "Clio Prime" },
                    { "Duo", "DUO" },
                    { "ImageWorksSoftware", "OneSystem" },
                    { "JazzSolo", "Jazz SOLO" },
                    { "GEM", "GEM" },
                    { "CARINA", "CARINA" },
                    { "XDR", "XDR" },
                    { "LegacyCaptureDevice", "Legacy Capture Device" },
                    { "KavoDevices", "Kavo Devices" },
                    { "Handy", "Handy" },
                    { "VixWinSoftware", "VixWin" },
                    { "iTeroSoftware", "iTero Software" },
                    { "Vatech", "Vatech / Digital DOC Blu" },
                    { "iRayPluto", "iRay / Woodpecker / Eighteeth" },
                    { "Acuity", "Acuity" },
                    { "ActeonAisSoftware", "Acteon AIS" },
                    { "PrexionSoftware", "Prexion Software" },
                    { "DSCoreSoftware", "DS Core Software" },
                    { "DexisSensors", "DEXIS/Kavo Sensors" },
                    { "MeditSoftware", "Medit Software" },
                    { "ThreeShapeSoftware", "3Shape Unite" },
                    { "Shining3DSoftware", "Shining 3D software" },
                    { "DexisIsScanFlowSoftware", "DEXIS IS ScanFlow" }
                };
            }
        }

        /// <summary>
        /// The version is sent after the base open handling on every new connection.
        /// </summary>
        protected override void OnOpen()
        {
            base.OnOpen();
            SendAgentMessage("AgentVersion", AutoUpdate.CoreVersion);
        }

        /// <summary>
        /// Only these two message names are handled; anything else is ignored at this level.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "UpdateUrl":
                    PerformAutoUpdateCheck(MessageBroker.Deserialize<AutoUpdateUrl>(agentMessage.Data));
                    break;
                case "ListDevices":
                    SendDeviceList();
                    break;
            }
        }

        /// <summary>
        /// The order of steps matters. A null payload clears the stored URL. A URL that fails
        /// verification or decodes to empty is dropped without touching the stored one. A valid URL
        /// is stored before the minimum-version check, so it is kept even when no dialog is shown.
        /// </summary>
        private void PerformAutoUpdateCheck(AutoUpdateUrl autoUpdateUrl)
        {
            if (autoUpdateUrl == null)
            {
                ClearAutoUpdateUrl();
                return;
            }

            string url = AutoUpdate.VerifyAndDecodeUrl(autoUpdateUrl);
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            StoreAutoUpdateUrl(url);
            // The dialog is shown only when the check returns true, and it receives the decoded
            // URL rather than the raw payload.
            if (AutoUpdate.PerformMinimumAutoUpdateCheck(url))
            {
                ShowAutoUpdateDialog(url);
            }
        }

        /// <summary>
        /// Derived classes decide how the device list is sent, where the update URL is kept, and
        /// how the update prompt is shown.
        /// </summary>
        protected abstract void SendDeviceList();
        protected abstract void StoreAutoUpdateUrl(string baseUrl);
        protected abstract void ClearAutoUpdateUrl();
        protected abstract void ShowAutoUpdateDialog(string baseUrl);
    }
}
