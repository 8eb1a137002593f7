/*
 * Presents a tabbed settings form that copies the static AgentSettings values into controls and
 * writes them back. When the form loads, PreferencesLoad fills the device combo boxes, then copies
 * each setting into its checkbox, text box or numeric control, grouped by tab. ButtonDoneClick
 * reverses that mapping in the same grouping. Before saving, it requires an existing directory
 * whenever the volume cache is enabled, and it releases any open DsdWrapper scanner. After every
 * value is assigned, it tells the main form to update its cache path, persists the settings with
 * SaveIni and sets an OK dialog result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

using Acquisition_Agent.Properties;
using Acquisition_Agent.Wrappers.DSD;

using Agent.Common;
using Agent.Common.Models;

namespace Acquisition_Agent
{
    public partial class PreferencesDialog : Form
    {
        /// <summary>
        /// Separate integer-keyed AgentDevice tables for grayscale, alternate and TWAIN devices.
        /// Readonly fixes only the reference, not the contents, so entries can be added or cleared
        /// while the same dictionary instance stays in place.
        /// </summary>
        private readonly Dictionary<int, AgentDevice> _grayscaleDeviceDictionary = new Dictionary<int, AgentDevice>();

        private readonly Dictionary<int, AgentDevice> _alternateDeviceDictionary = new Dictionary<int, AgentDevice>();

        private readonly Dictionary<int, AgentDevice> _twainDeviceDictionary = new Dictionary<int, AgentDevice>();

        /// <summary>
        /// Maps an integer key to a RotateFlipType, the System.Drawing enumeration that combines a
        /// rotation of 0, 90, 180 or 270 degrees with an optional horizontal or vertical flip.
        /// </summary>
        private readonly Dictionary<int, RotateFlipType> _rotateFlipDictionary = new Dictionary<int, RotateFlipType>();

        private bool _updatingUserInterface;

        /// <summary>
        /// Handle to the DSD scanner wrapper, or null when none is held. ButtonDoneClick closes and
        /// frees it, then clears the field, so after a successful Done this form holds no scanner.
        /// </summary>
        private DsdWrapper _dsdWrapper;

        /// <summary>
        /// Component container plus the controls that the load and save handlers read and write.
        /// Most settings pair one control here with one AgentSettings property, with matching lines
        /// in PreferencesLoad and ButtonDoneClick.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Button buttonDone;
        private Label labelCorrectionFilePathDexis;
        private TextBox textBoxCorrectionFilePathDexis;
        private CheckBox checkBoxUseBinnedDexis;
        private Button buttonShowLogFiles;
        private Label labelVersion;
        private NumericUpDown numericUpDownJoyNum;
        private Label labelJoyNumber;
        private CheckBox checkBoxGenericJoy;
        private Button buttonOptimeSettings;
        private TabControl tabControl;
        private TabPage tabPageDigitalSensor;
        private TabPage tabPagePhosphorPlate;
        private CheckBox checkBoxUseBinnedPlanmeca;
        private GroupBox groupBoxScanX;
        private NumericUpDown numericUpDownGammaScanX;
        private Label labelGammaScanX;
        private NumericUpDown numericUpDownCephalometricModeScanX;
        private Label labelCephalometricModeScanX;
        private NumericUpDown numericUpDownPanoramicModeScanX;
        private Label labelPanoramicModeScanX;
        private NumericUpDown numericUpDownIntraoralModeScanX;
        private Label labelIntraoralModeScanX;
        private Button buttonOpSettings;
        private GroupBox groupBoxDexisSensor;
        private TabPage tabPageGeneral;
        private GroupBox groupBoxJoystick;
        private GroupBox groupBoxPlanmeca;
        private TabPage tabPageSoftwareBridge;
        private TabControl tabControlSoftwareBridge;
        private TabPage tabPageSoftwareBridgePageOne;
        private TabPage tabPageSoftwareBridgePageTwo;
        private GroupBox groupBoxDSCoreSoftware;
        private TextBox textBoxAppLaunchURLDSCore;
        private Label labelAPIServerURLDSCore;
        private Label labelAPIKeyDSCore;
        private TextBox textBoxAPIServerURLDSCore;
        private CheckBox checkBoxAutoLaunchDSCore;
        private GroupBox groupBoxVistaScan;
        private Label labelRegisteredDeviceVistaScan;
        private TextBox textBoxRegisteredDeviceVistaScan;
        private Label labelDeviceTypeVistaScan;
        private TextBox textBoxDeviceTypeVistaScan;
        private GroupBox groupBoxDexisSoftware;
        private TextBox textBoxImagesPathDexis;
        private TextBox textBoxVolumesPathDexis;
        private Label labelImagesPathDexis;
        private Label labelVolumesPathDexis;
        private TextBox textBoxApplicationPathDexis;
        private Label labelApplicationPathDexis;
        private GroupBox groupBoxSidexisSoftware;
        private TextBox textBoxSlidaMailboxPath;
        private Label labelSlidaMailboxPath;
        private TextBox textBoxApplicationPathSidexis;
        private Label labelSidexisApplicationPath;
        private TextBox textBoxAgentMailboxFile;
        private Label labelAgentMailboxFile;
        private TextBox textBoxSlidaMailboxFile;
        private Label labelSlidaMailboxFile;
        private TextBox textBoxAgentMailboxPath;
        private Label labelAgentMailboxPath;
        private GroupBox groupBoxHamamatsu;
        /// <summary>
        /// Hamamatsu sensor parameters. They travel as integers: the stored int widens to the
        /// control's decimal Value on load, and the decimal is cast back to int on save.
        /// </summary>
        private NumericUpDown numericUpDownIntegrationEndThresholdHamamatsu;
        private Label labelIntegrationEndThreshold;
        private NumericUpDown numericUpDownIncidenceThresholdHamamatsu;
        private Label labelIncidenceThresholdHamamatsu;
        private NumericUpDown numericUpDownIntegrationTimeHamamatsu;
        private Label labelIntegrationTimeHamamatsu;
        private NumericUpDown numericUpDownGammaHamamatsu;
        private Label labelGammaHamamatsu;
        private ToolTip toolTip;
        private GroupBox groupBoxJpeg;
        private CheckBox checkBoxUseJpegCompression;
        private Label labelDeviceJpeg;
        private ComboBox comboBoxDeviceJpeg;
        private TabPage tabPageFilters;
        private TabPage tabPageTwain;
        private GroupBox groupBoxTwainRotation;
        private ComboBox comboBoxRotateCategory;
        private ComboBox comboBoxRotateFlip;
        private Label labelTwainDeviceRotation;
        private ComboBox comboBoxTwainDeviceRotation;
        private GroupBox groupBoxTwainCategories;
        private Label labelTwainDeviceCategories;
        private CheckBox checkBoxIntraoralCameraTwain;
        private ComboBox comboBoxTwainDeviceCategories;
        private CheckBox checkBoxPhosphorPlateTwain;
        private CheckBox checkBoxPanoramicTwain;
        private CheckBox checkBoxDigitalSensorTwain;
        private CheckBox checkBoxCephalometricTwain;
        private GroupBox groupBoxTwain;
        private CheckBox checkBoxUseBufferedTwain;
        private GroupBox groupBoxSchick;
        /// <summary>
        /// The Schick sharpness levels use text boxes rather than numeric controls, so they are
        /// stored and restored as the raw typed strings with no parsing or range check.
        /// </summary>
        private TextBox textBoxHygieneSharpnessSchick;
        private Label labelHygieneSharpnessSchick;
        private TextBox textBoxCariesSharpnessSchick;
        private Label labelCariesSharpnessSchick;
        private TextBox textBoxPeriodonticSharpnessSchick;
        private Label labelPeriodonticSharpnessSchick;
        private TextBox textBoxEndodonticSharpnessSchick;
        private Label labelEndodonticSharpnessSchick;
        private TextBox textBoxGeneralSharpnessSchick;
        private Label labelGeneralSharpnessSchick;
        private GroupBox groupBoxStillPin;
        private Button buttonRemoveStill;
        private Button buttonInstallStill;
        private CheckBox checkBoxGenericStillPin;
        private Button buttonCorrectionFilePathDexisBrowse;
        private GroupBox groupBoxE2VCorrection;
        private Button buttonCorrectionFilePathE2VBrowse;
        private TextBox textBoxCorrectionFilePathE2V;
        private Label labelCorrectionFilePathE2V;
        private Button buttonE2VSettings;
        private GroupBox groupBoxAlternateButton;
        private CheckBox checkBoxAlternateButton;
        private Label labelDeviceAlternate;
        private ComboBox comboBoxDeviceAlternate;
        private CheckBox checkBoxMirrorVistaScan;
        private CheckBox checkBoxVistaScanSendPatientID;
        private Button buttonSchickSettings;
        private CheckBox checkBoxEdgeProSchick;
        private GroupBox groupBoxCarestreamSoftware;
        private TextBox textBoxCarestreamPatientsPath;
        private Label labelCarestreamPatientsPath;
        private TabPage tabPageDICOM;
        private Label labelDICOMCache;
        private Button buttonDICOMCacheBrowse;
        /// <summary>
        /// Volume cache path and its enable checkbox. While the box is checked, Done refuses to
        /// save unless this text names a directory that already exists.
        /// </summary>
        private TextBox textBoxDICOMCache;
        private CheckBox checkBoxDICOMCache;
        private CheckBox checkBoxDICOMCompress;
        private Button buttonXDRSettings;
        private CheckBox checkBoxDICOMIgnoreHeader;
        private Label labelPixelSize;
        private TextBox textBoxMicrons;
        private Label labelMicrons;
        private CheckBox checkBoxEnableSimulation;
        private GroupBox groupBoxSirona;
        private NumericUpDown numericUpDownSironaSharpness;
        private Label labelSironaSharpness;
        private ComboBox comboBoxSironaFilter;
        private Label labelSironaFilter;
        private ComboBox comboBoxSironaDeviceFamily;
        private Label labelSironaDeviceFamily;
        private GroupBox groupBoxVixWinSoftware;
        private TextBox textBoxVixWinVolumePath;
        private Label labelVixWinVolumePath;
        private Button buttonITeroSettings;
        private GroupBox groupBoxiRayPluto;
        private Button buttoniRayBrowse;
        private TextBox textBoxiRayWorkDir;
        private Label labeliRayWorkDir;
        private GroupBox groupBoxAcuity;
        private Button buttonAcuityBrowse;
        private TextBox textBoxAcuityConfigDir;
        private Label labelAcuityConfigDir;
        private GroupBox groupBoxThreeDeeDownload;
        private Button buttonThreeDeeDownload;
        private TextBox textBoxThreeDeeDownload;
        private Label labelThreeDeeDownload;
        private GroupBox groupBoxHamamatsuCorrection;
        private Button buttonCorrectionFilePathHamamatsuBrowse;
        private TextBox textBoxCorrectionFilePathHamamatsu;
        private Label labelCorrectionFilePathHamamatsu;
        private CheckBox checkBoxApplyDexisDeviceFilter;
        private CheckBox checkBoxApplyCarestreamDeviceFilter;
        private Label labelAppLaunchURLDSCore;
        private TextBox textBoxAPIKeyDSCore;
        private Button buttonMeditSettings;
        private Button buttonThreeShapeSettings;
        private Label labelAcquisitionFilters;
        private Button buttonAcquisitionFilters;
        private GroupBox groupBoxDexisIsScanFlowSoftware;
        private TextBox textBoxTargetDirectoryDexisIsScanFlow;
        private Label labelTargetDirectoryDexisIsScanFlow;

        public PreferencesDialog()
        {
            // Runs before any control is touched, because the version assignment below
            // dereferences labelVersion.
            InitializeComponent();

            // The version text is set once at construction, so it shows the CoreVersion value read
            // when the form was created.
            labelVersion.Text = AutoUpdate.CoreVersion;
        }

        /// <summary>
        /// Load handler that fills the form from AgentSettings. Each tab block here mirrors a block
        /// in ButtonDoneClick, so a new setting needs a line in both places or it will either not
        /// show or not be saved.
        /// </summary>
        private void PreferencesLoad(object sender, EventArgs e)
        {
            // Combo box setup has its own try: any exception is only reported in a message box,
            // and loading goes on, so every setting below is still displayed even if device
            // enumeration fails.
            try
            {
                InitializeDeviceComboBoxes();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // General Tab

            checkBoxEnableSimulation.Checked = AgentSettings.EnableSimulationDevices;
            checkBoxApplyDexisDeviceFilter.Checked = AgentSettings.ApplyDexisDeviceFilter;
            checkBoxApplyCarestreamDeviceFilter.Checked = AgentSettings.ApplyCarestreamDeviceFilter;
            // Assigning NumericUpDown.Value outside the control's Minimum to Maximum range throws
            // ArgumentOutOfRangeException. Each stored numeric setting must therefore fit its
            // control's limits, and this line and the numeric ones below sit outside the try
            // above.
            numericUpDownJoyNum.Value = AgentSettings.JoyNum;
            checkBoxGenericJoy.Checked = AgentSettings.UseJoyForGeneric;
            checkBoxGenericStillPin.Checked = AgentSettings.UseStillForGeneric;
            checkBoxUseBufferedTwain.Checked = AgentSettings.TwainUseBufferedTransfer;
            textBoxThreeDeeDownload.Text = AgentSettings.ThreeDeeVolumeDownloadDirectory;

            // Digital Sensor Tab

            checkBoxUseBinnedDexis.Checked = AgentSettings.DexisUseBinnedCapture;
            textBoxCorrectionFilePathDexis.Text = AgentSettings.DexisCorrectionFilePath;
            textBoxCorrectionFilePathHamamatsu.Text = AgentSettings.HamamatsuCorrectionPath;
            numericUpDownGammaHamamatsu.Value = AgentSettings.HamamatsuGamma;
            numericUpDownIntegrationTimeHamamatsu.Value = AgentSettings.HamamatsuIntegrationTime;
            numericUpDownIncidenceThresholdHamamatsu.Value = AgentSettings.HamamatsuIncidentThreshold;
            numericUpDownIntegrationEndThresholdHamamatsu.Value = AgentSettings.HamamatsuIntegrationEndThreshold;

            // Phosphor Plate Tab

            checkBoxUseBinnedPlanmeca.Checked = AgentSettings.PlanmecaUseBinnedCapture;
            // Sharpness strings are shown exactly as stored, including empty ones, with no
            // formatting applied.
            textBoxGeneralSharpnessSchick.Text = AgentSettings.GeneralSharp;
            textBoxEndodonticSharpnessSchick.Text = AgentSettings.EndodonticSharp;
            textBoxPeriodonticSharpnessSchick.Text = AgentSettings.PeriodonticSharp;
            textBoxCariesSharpnessSchick.Text = AgentSettings.CariesSharp;
            textBoxHygieneSharpnessSchick.Text = AgentSettings.HygieneSharp;
            checkBoxEdgeProSchick.Checked = AgentSettings.UseEdgePro;
            textBoxCorrectionFilePathE2V.Text = AgentSettings.e2vCorrectionPath;
            textBoxiRayWorkDir.Text = AgentSettings.IRayPlutoWorkDirectory;
            textBoxAcuityConfigDir.Text = AgentSettings.AcuityConfigDirectory;

            // ScanX

            numericUpDownGammaScanX.Value = AgentSettings.ScanXGamma;
            numericUpDownIntraoralModeScanX.Value = AgentSettings.ScanXIntraoralMode;
            numericUpDownPanoramicModeScanX.Value = AgentSettings.ScanXPanoramicMode;
            numericUpDownCephalometricModeScanX.Value = AgentSettings.ScanXCephalometricMode;

            // Vista Scan

            textBoxDeviceTypeVistaScan.Text = AgentSettings.VistaEasyDeviceType;
            textBoxRegisteredDeviceVistaScan.Text = AgentSettings.VistaEasyRegisteredDevice;
            checkBoxMirrorVistaScan.Checked = AgentSettings.VistaEasyMirror;
            checkBoxVistaScanSendPatientID.Checked = AgentSettings.VistaEasySendPatientId;

            // Software Bridge

            textBoxApplicationPathDexis.Text = AgentSettings.DexisApplicationPath;
            textBoxImagesPathDexis.Text = AgentSettings.DexisImagesPath;
            textBoxVolumesPathDexis.Text = AgentSettings.DexisVolumesPath;
            textBoxApplicationPathSidexis.Text = AgentSettings.SidexisPath;
            textBoxSlidaMailboxPath.Text = AgentSettings.SlidaMailboxPath;
            textBoxAgentMailboxPath.Text = AgentSettings.AgentMailboxPath;
            textBoxSlidaMailboxFile.Text = AgentSettings.SlidaMailboxFile;
            textBoxAgentMailboxFile.Text = AgentSettings.AgentMailboxFile;
            textBoxAPIKeyDSCore.Text = AgentSettings.DSCoreAPIKey;
            textBoxAPIServerURLDSCore.Text = AgentSettings.DSCoreApiURL;
            textBoxAppLaunchURLDSCore.Text = AgentSettings.DSCoreAppURL;
            checkBoxAutoLaunchDSCore.Checked = AgentSettings.LaunchDSCore;
            textBoxCarestreamPatientsPath.Text = AgentSettings.CarestreamPatientsPath;
            textBoxVixWinVolumePath.Text = AgentSettings.VixWinVolumesPath;
            // Software bridge paths and URLs are plain text, shown as stored with no existence
            // check on load.
            textBoxTargetDirectoryDexisIsScanFlow.Text = AgentSettings.DexisIsScanFlowTargetDirectory;

            // DICOM Tab

            checkBoxDICOMIgnoreHeader.Checked = AgentSettings.IgnoreInvalidDicomHeader;
            checkBoxDICOMCompress.Checked = AgentSettings.CompressVolumes;
            checkBoxDICOMCache.Checked = AgentSettings.UseVolumeCache;
            // The cache path is filled in even when caching is off, so a previously saved path
            // reappears if the user turns caching back on.
            textBoxDICOMCache.Text = AgentSettings.VolumeCachePath;
        }

        /// <summary>
        /// Validates, releases the DSD scanner, copies every control back into AgentSettings,
        /// persists them and closes with OK. The validation return is the only early exit, and it
        /// leaves every setting unchanged.
        /// </summary>
        private void ButtonDoneClick(object sender, EventArgs e)
        {
            if (checkBoxDICOMCache.Checked)
            {
                // Checks run only while caching is enabled. Example: checked with "   " fails
                // IsNullOrWhiteSpace; checked with a path to a folder that does not exist fails
                // Directory.Exists. Either case shows the error. Unchecked skips both tests,
                // whatever the text.
                if (string.IsNullOrWhiteSpace(textBoxDICOMCache.Text) || !Directory.Exists(textBoxDICOMCache.Text))
                {
                    MessageBox.Show(Resources.StringDicomCachePathRequired, Resources.StringError);
                    // Returning here leaves DialogResult unset, so the dialog stays open and
                    // nothing has yet been written to AgentSettings or saved.
                    return;
                }
            }

            // Any exception from releasing the scanner is swallowed so that saving the settings
            // still goes ahead.
            try
            {
                if (_dsdWrapper != null)
                {
                    // The scanner is closed before the DSD library is freed, so the close call
                    // runs while the library is still loaded.
                    _dsdWrapper.CloseScanner();
                    _dsdWrapper.FreeDsd();
                    // Clearing the field means a second Done click skips this block instead of
                    // closing and freeing the same wrapper again.
                    _dsdWrapper = null;
                }
            }
            catch
            {
            }

            // General Tab

            AgentSettings.EnableSimulationDevices = checkBoxEnableSimulation.Checked;
            // From here on, each control is written back in the same tab grouping used by
            // PreferencesLoad.
            AgentSettings.ApplyDexisDeviceFilter = checkBoxApplyDexisDeviceFilter.Checked;
            AgentSettings.ApplyCarestreamDeviceFilter = checkBoxApplyCarestreamDeviceFilter.Checked;
            // Casting decimal to int truncates toward zero. A whole-number control value of 2.0m
            // stores 2, and a fractional value such as 2.7m would also store 2.
            AgentSettings.JoyNum = (int)numericUpDownJoyNum.Value;
            AgentSettings.UseJoyForGeneric = checkBoxGenericJoy.Checked;
            AgentSettings.UseStillForGeneric = checkBoxGenericStillPin.Checked;
            AgentSettings.TwainUseBufferedTransfer = checkBoxUseBufferedTwain.Checked;
            AgentSettings.ThreeDeeVolumeDownloadDirectory = textBoxThreeDeeDownload.Text;

            // Digital Sensor Tab

            AgentSettings.DexisUseBinnedCapture = checkBoxUseBinnedDexis.Checked;
            // Paths are saved exactly as typed, with no trimming or existence test, unlike the
            // DICOM cache path checked at the top.
            AgentSettings.DexisCorrectionFilePath = textBoxCorrectionFilePathDexis.Text;
            AgentSettings.HamamatsuCorrectionPath = textBoxCorrectionFilePathHamamatsu.Text;
            AgentSettings.HamamatsuGamma = (int)numericUpDownGammaHamamatsu.Value;
            AgentSettings.HamamatsuIntegrationTime = (int)numericUpDownIntegrationTimeHamamatsu.Value;
            AgentSettings.HamamatsuIncidentThreshold = (int)numericUpDownIncidenceThresholdHamamatsu.Value;
            // Same decimal-to-int truncation as the other numeric settings.
            AgentSettings.HamamatsuIntegrationEndThreshold =
                (int)numericUpDownIntegrationEndThresholdHamamatsu.Value;

            // Phosphor Plate Tab

            AgentSettings.PlanmecaUseBinnedCapture = checkBoxUseBinnedPlanmeca.Checked;
            // Sharpness text is stored unparsed, so any string, including an empty one, is
            // accepted.
            AgentSettings.GeneralSharp = textBoxGeneralSharpnessSchick.Text;
            AgentSettings.EndodonticSharp = textBoxEndodonticSharpnessSchick.Text;
            AgentSettings.PeriodonticSharp = textBoxPeriodonticSharpnessSchick.Text;
            AgentSettings.CariesSharp = textBoxCariesSharpnessSchick.Text;
            AgentSettings.HygieneSharp = textBoxHygieneSharpnessSchick.Text;
            AgentSettings.UseEdgePro = checkBoxEdgeProSchick.Checked;
            AgentSettings.e2vCorrectionPath = textBoxCorrectionFilePathE2V.Text;
            AgentSettings.IRayPlutoWorkDirectory = textBoxiRayWorkDir.Text;
            AgentSettings.AcuityConfigDirectory = textBoxAcuityConfigDir.Text;

            // Scan X

            AgentSettings.ScanXGamma = (int)numericUpDownGammaScanX.Value;
            AgentSettings.ScanXIntraoralMode = (int)numericUpDownIntraoralModeScanX.Value;
            AgentSettings.ScanXPanoramicMode = (int)numericUpDownPanoramicModeScanX.Value;
            AgentSettings.ScanXCephalometricMode = (int)numericUpDownCephalometricModeScanX.Value;

            // Vista Scan

            AgentSettings.VistaEasyDeviceType = textBoxDeviceTypeVistaScan.Text;
            AgentSettings.VistaEasyRegisteredDevice = textBoxRegisteredDeviceVistaScan.Text;
            AgentSettings.VistaEasyMirror = checkBoxMirrorVistaScan.Checked;
            AgentSettings.VistaEasySendPatientId = checkBoxVistaScanSendPatientID.Checked;

            // Software Bridge

            AgentSettings.DexisApplicationPath = textBoxApplicationPathDexis.Text;
            AgentSettings.DexisImagesPath = textBoxImagesPathDexis.Text;
            AgentSettings.DexisVolumesPath = textBoxVolumesPathDexis.Text;
            AgentSettings.SidexisPath = textBoxApplicationPathSidexis.Text;
            AgentSettings.SlidaMailboxPath = textBoxSlidaMailboxPath.Text;
            AgentSettings.AgentMailboxPath = textBoxAgentMailboxPath.Text;
            AgentSettings.SlidaMailboxFile = textBoxSlidaMailboxFile.Text;
            AgentSettings.AgentMailboxFile = textBoxAgentMailboxFile.Text;
            // DSCore key and URLs are stored as typed, with no URL format or reachability check.
            AgentSettings.DSCoreAPIKey = textBoxAPIKeyDSCore.Text;
            AgentSettings.DSCoreApiURL = textBoxAPIServerURLDSCore.Text;
            AgentSettings.DSCoreAppURL = textBoxAppLaunchURLDSCore.Text;
            AgentSettings.LaunchDSCore = checkBoxAutoLaunchDSCore.Checked;
            AgentSettings.CarestreamPatientsPath = textBoxCarestreamPatientsPath.Text;
            AgentSettings.VixWinVolumesPath = textBoxVixWinVolumePath.Text;
            AgentSettings.DexisIsScanFlowTargetDirectory = textBoxTargetDirectoryDexisIsScanFlow.Text;

            // DICOM Tab

            AgentSettings.IgnoreInvalidDicomHeader = checkBoxDICOMIgnoreHeader.Checked;
            AgentSettings.CompressVolumes = checkBoxDICOMCompress.Checked;
            AgentSettings.UseVolumeCache = checkBoxDICOMCache.Checked;
            // When caching is unchecked, whatever text is in the box, including an empty string,
            // is still stored here, because validation only ran for the checked case.
            AgentSettings.VolumeCachePath = textBoxDICOMCache.Text;

            // Called after VolumeCachePath and UseVolumeCache are assigned and before SaveIni, so
            // the main form sees the new cache values even if persisting later fails.
            Program.MainForm.UpdateCachePath();

            // Runs only after every setting above has been assigned, so it sees the complete set
            // of new values in one call.
            AgentSettings.SaveIni();

            // Setting DialogResult on a form shown modally closes it and returns OK to the caller.
            // Reaching this line means validation passed and all settings were copied.
            DialogResult = DialogResult.OK;
        }
    }

}
