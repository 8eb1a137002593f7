/*
 * Fills the preferences dialog's device lists and handles its controls, moving per-device settings
 * between those controls and AgentSettings.IniData or AgentSettings properties.
 * InitializeDeviceComboBoxes fills the combo boxes from the websocket device list and the TWAIN
 * source list. It also builds dictionaries that map each combo index back to its AgentDevice or
 * RotateFlipType, and every later handler uses them to turn a selection into an INI key. The
 * selection handlers set the shared _updatingUserInterface flag while they load stored values into
 * checkboxes and combos, and the matching change handlers return early while it is set, so loading
 * a value does not write it straight back. The remaining handlers open vendor settings dialogs or
 * wrappers, launch FilterInstaller.exe elevated, pick folders, and keep dependent controls enabled
 * or disabled.
 */
using Agent.Common;
using Agent.Common.Behaviors;
using AcquisitionCategory = Agent.Common.Models.AgentCategory;
using Agent.Common.Models;
using Acquisition_Agent.Behaviors;
using Acquisition_Agent.Properties;
using Acquisition_Agent.Wrappers.DSD;
using Acquisition_Agent.Wrappers.ITero;
using Acquisition_Agent.Wrappers.Medit;
using Acquisition_Agent.Wrappers.Schick;
using Acquisition_Agent.Wrappers.ThreeShape;
using Acquisition_Agent.Wrappers.XDR;

using BitFactory.Logging;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Acquisition_Agent
{
    public partial class PreferencesDialog : Form
    {
        /// <summary>
        /// Each device is added to a combo and then stored under Items.Count - 1, which equals the
        /// index of the item just added. This only holds if the combos start empty and nothing else
        /// inserts items, because the dictionaries are the only link from a selected index back to
        /// an AgentDevice.
        /// </summary>
        private void InitializeDeviceComboBoxes()
        {
            // Sorts by SortDeviceName rather than the raw name, so websocket devices appear in
            // order of their display names, and names containing "File" come first.
            List<AgentDevice> websocketDeviceList = AgentBehavior.Devices.OrderBy((AgentDevice device) => SortDeviceName(device.Name)).ToList();
            // TWAIN sources have no display-name mapping here, so they are sorted by their raw
            // source name.
            List<AgentDevice> twainDeviceList = TwainBehavior.GetTwainSources().OrderBy((AgentDevice device) => device.Name).ToList();

            // Intraoral PS and Sensors
            foreach (AgentDevice device in websocketDeviceList.Where((AgentDevice d) => d.Categories.Contains(AcquisitionCategory.DigitalSensor) || d.Categories.Contains(AcquisitionCategory.Panoramic) || d.Categories.Contains(AcquisitionCategory.Cephalometric) || d.Categories.Contains(AcquisitionCategory.PhosphorPlate)))
            {
                // The combo shows the mapped display name when DeviceNameMap has one, while the
                // dictionary keeps the AgentDevice itself, so settings are keyed by device.Name
                // and not by the text the user sees.
                string deviceName = AgentBehaviorBase.DeviceNameMap.ContainsKey(device.Name) ? AgentBehaviorBase.DeviceNameMap[device.Name] : device.Name;
                comboBoxDeviceJpeg.Items.Add(deviceName);
                _grayscaleDeviceDictionary.Add(comboBoxDeviceJpeg.Items.Count - 1, device);
            }

            // TWAIN Sensors
            foreach (AgentDevice device in twainDeviceList.Where((AgentDevice d) => d.Categories.Contains(AcquisitionCategory.DigitalSensor) || d.Categories.Contains(AcquisitionCategory.Panoramic) || d.Categories.Contains(AcquisitionCategory.Cephalometric) || d.Categories.Contains(AcquisitionCategory.PhosphorPlate)))
            {
                // These keys continue after the websocket entries in the same dictionary. For
                // example, with three websocket sensors listed first, the first TWAIN sensor lands
                // at index 3.
                comboBoxDeviceJpeg.Items.Add(device.Name);
                _grayscaleDeviceDictionary.Add(comboBoxDeviceJpeg.Items.Count - 1, device);
            }

            // The alternate-button list holds only these four specific devices, matched by exact
            // internal name, whatever their categories are.
            foreach (AgentDevice device in websocketDeviceList.Where((AgentDevice d) => d.Name == Intraoral.GenericIntraoralCamera || d.Name == "DexisDexcam3" || d.Name == Intraoral.SoProActeon || d.Name == "DigitalDocIris"))
            {
                string deviceName = AgentBehaviorBase.DeviceNameMap.ContainsKey(device.Name) ? AgentBehaviorBase.DeviceNameMap[device.Name] : device.Name;
                comboBoxDeviceAlternate.Items.Add(deviceName);
                _alternateDeviceDictionary.Add(comboBoxDeviceAlternate.Items.Count - 1, device);
            }

            // Every TWAIN source goes into both TWAIN combos in the same order, whatever its
            // categories are.
            foreach (AgentDevice device in twainDeviceList)
            {
                comboBoxTwainDeviceCategories.Items.Add(device.Name);
                comboBoxTwainDeviceRotation.Items.Add(device.Name);
                // Only the categories combo's count is used as the key, yet the rotation handlers
                // also index this dictionary with comboBoxTwainDeviceRotation.SelectedIndex. That
                // works only because both combos receive identical items in lockstep.
                _twainDeviceDictionary.Add(comboBoxTwainDeviceCategories.Items.Count - 1, device);
            }

            // These category strings become the SelectedItem values that the rotation and
            // pixel-size handlers cast to string and use as prefixes for INI section names, such
            // as the category followed by "TwainRotation".
            comboBoxRotateCategory.Items.Add(AcquisitionCategory.DigitalSensor);
            comboBoxRotateCategory.Items.Add(AcquisitionCategory.PhosphorPlate);
            comboBoxRotateCategory.Items.Add(AcquisitionCategory.Panoramic);
            comboBoxRotateCategory.Items.Add(AcquisitionCategory.Cephalometric);
            comboBoxRotateCategory.Items.Add(AcquisitionCategory.IntraoralCamera);

            // The order below must match RotateFlipType's numeric values 0 through 7, because
            // comboBoxRotateCategory_SelectedIndexChanged sets SelectedIndex directly from
            // (int)rotateFlipType. Reordering these items would select the wrong entry.
            comboBoxRotateFlip.Items.Add("No Rotation");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.RotateNoneFlipNone);
            comboBoxRotateFlip.Items.Add("Rotate 90");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate90FlipNone);
            comboBoxRotateFlip.Items.Add("Rotate 180");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate180FlipNone);
            comboBoxRotateFlip.Items.Add("Rotate 270");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate270FlipNone);
            comboBoxRotateFlip.Items.Add("Mirror");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.RotateNoneFlipX);
            comboBoxRotateFlip.Items.Add("Rotate 90 + Mirror");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate90FlipX);
            comboBoxRotateFlip.Items.Add("Flip");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate180FlipX);
            comboBoxRotateFlip.Items.Add("Rotate 90 + Flip");
            _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate270FlipX);
        }

        /// <summary>
        /// Returns the sort key used for websocket devices. Any name containing "File" maps to the
        /// empty string, which the default string ordering places before every non-empty name. For
        /// example, a device named "FileImport" sorts ahead of all mapped or unmapped names.
        /// </summary>
        internal static string SortDeviceName(string deviceName)
        {
            // The check is case-sensitive, so a name that only contains "file" in lower case is
            // sorted by its display name instead.
            if (deviceName.Contains("File"))
            {
                return string.Empty;
            }

            // Falls back to the raw name when DeviceNameMap has no entry, so unmapped devices
            // still sort alongside mapped ones.
            return AgentBehaviorBase.DeviceNameMap.ContainsKey(deviceName) ? AgentBehaviorBase.DeviceNameMap[deviceName] : deviceName;
        }

        /// <summary>
        /// This checkbox and checkBoxGenericStillPin exclude each other. Unchecking the other box
        /// fires its handler, but that handler does nothing when its box is unchecked, so the two
        /// never bounce back and forth.
        /// </summary>
        private void checkBoxGenericJoy_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxGenericJoy.Checked)
            {
                checkBoxGenericStillPin.Checked = false;
            }
        }

        private void checkBoxGenericStillPin_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxGenericStillPin.Checked)
            {
                checkBoxGenericJoy.Checked = false;
            }
        }

        private void buttonInstallStill_Click(object sender, EventArgs e)
        {
            // Before doing so, we at any rate need to warn the user that the service will need to be shutdown.
            MessageBox.Show(Resources.StringInstallStillPin);
            // Checking the still-pin box here also clears checkBoxGenericJoy through its
            // CheckedChanged handler. The box stays checked even if the launch below fails.
            checkBoxGenericStillPin.Checked = true;
            // UseShellExecute with the "runas" verb asks Windows to start the installer elevated,
            // with the application's startup folder as both its location and its working
            // directory.
            var processInfo = new ProcessStartInfo
            {
                Arguments = "-i -A",
                FileName = Path.Combine(Application.StartupPath, "FilterInstaller.exe"),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Application.StartupPath
            };
            // Any failure to start the process, including the user declining the elevation prompt,
            // is swallowed, so nothing reports that the installer did not run.
            try
            {
                Process.Start(processInfo);
            }
            catch
            {
                // suppress this one.
            }
        }

        private void buttonRemoveStill_Click(object sender, EventArgs e)
        {
            // Before doing so, we at any rate need to warn the user that the service will need to be shutdown.
            MessageBox.Show(Resources.StringRemoveStillPin);
            // Unchecking is done before the removal tool launches and is not undone if the launch
            // fails.
            checkBoxGenericStillPin.Checked = false;
            // This uses the same elevated launch of FilterInstaller.exe as the install button,
            // only with different arguments.
            var processInfo = new ProcessStartInfo()
            {
                Arguments = "-r -u",
                FileName = Path.Combine(Application.StartupPath, "FilterInstaller.exe"),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Application.StartupPath
            };
            try
            {
                Process.Start(processInfo);
            }
            catch
            {
                // suppress this one.
            }
        }

        /// <summary>
        /// Passes the AppData folder path to Process.Start so the shell opens it. Nothing here
        /// catches a failure.
        /// </summary>
        private void ButtonShowLogFilesClick(object sender, EventArgs e)
        {
            Process.Start(AgentSettings.AppDataPath);
        }

        private void buttonCorrectionFilePathDexisBrowse_Click(object sender, EventArgs e)
        {
            // This browse pattern repeats for each folder field: preselect the current text only
            // when it names an existing directory, hide the new-folder button, and write the
            // result back only when the user confirms with OK.
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                // A missing or empty path leaves SelectedPath at its default, so a stale value is
                // never passed to the dialog.
                if (Directory.Exists(textBoxCorrectionFilePathDexis.Text))
                {
                    folderBrowserDialog.SelectedPath = textBoxCorrectionFilePathDexis.Text;
                }

                folderBrowserDialog.ShowNewFolderButton = false;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxCorrectionFilePathDexis.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        private void buttonCorrectionFilePathHamamatsuBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                if (Directory.Exists(textBoxCorrectionFilePathHamamatsu.Text))
                {
                    folderBrowserDialog.SelectedPath = textBoxCorrectionFilePathHamamatsu.Text;
                }

                folderBrowserDialog.ShowNewFolderButton = false;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxCorrectionFilePathHamamatsu.Text = folderBrowserDialog.SelectedPath;
                }
            }

        }

        private void buttonCorrectionFilePathE2VBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                if (Directory.Exists(textBoxCorrectionFilePathE2V.Text))
                {
                    folderBrowserDialog.SelectedPath = textBoxCorrectionFilePathE2V.Text;
                }

                folderBrowserDialog.ShowNewFolderButton = false;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxCorrectionFilePathE2V.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// The settings dialog is modal to this form and is disposed as soon as it closes.
        /// </summary>
        private void buttonE2VSettings_Click(object sender, EventArgs e)
        {
            using (e2vSensorSettingsDialog dialog = new e2vSensorSettingsDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Initialize must run before ShowSettingsDialog. The using block disposes the wrapper once
        /// the modal settings dialog returns.
        /// </summary>
        private void buttonXDRSettings_Click(object sender, EventArgs e)
        {
            using (XdrWrapper xdrWrapper = new XdrWrapper())
            {
                xdrWrapper.Initialize();
                xdrWrapper.ShowSettingsDialog();
            }
        }

        private void buttonSchickSettings_Click(object sender, EventArgs e)
        {
            // A failure in either creating the acquisition control or showing its properties falls
            // through to the same error message.
            try
            {
                // CreateAcquireCtrl has to come before ShowPropertiesDialog, and the wrapper is a
                // local that is created again on every click.
                SchickWrapper schickWrapper = new SchickWrapper();
                schickWrapper.CreateAcquireCtrl();
                schickWrapper.ShowPropertiesDialog();
            }
            catch
            {
                MessageBox.Show(Resources.StringSchickSettingsError);
            }
        }

        /// <summary>
        /// This handler and buttonOpSettings_Click share the _dsdWrapper field, so clicking either
        /// one releases whatever scanner the other left open before opening its own.
        /// </summary>
        private void buttonOptimeSettings_Click(object sender, EventArgs e)
        {
            try
            {
                // The teardown order is CloseScanner, then FreeDsd, then clearing the field, which
                // mirrors the CreateDsd-then-OpenScanner setup below.
                if (_dsdWrapper != null)
                {
                    _dsdWrapper.CloseScanner();
                    _dsdWrapper.FreeDsd();
                    _dsdWrapper = null;
                }
                // A new wrapper is created on every click. The field keeps it after
                // ShowConfiguration returns, and the next click on either DSD button releases it.
                _dsdWrapper = new DsdWrapper();
                _dsdWrapper.CreateDsd();
                // This button opens the scanner with argument 4, where buttonOpSettings_Click uses
                // 9. The value is the only difference between the two handlers.
                _dsdWrapper.OpenScanner(4);
                _dsdWrapper.ShowConfiguration();
            }
            catch
            {
                // Any exception from teardown, creation, opening or the configuration dialog ends
                // up here, and _dsdWrapper may then still hold a partly set-up wrapper.
                MessageBox.Show(Resources.StringOptimeSettingsError);
            }
        }

        /// <summary>
        /// This works like buttonOptimeSettings_Click, including the shared _dsdWrapper teardown,
        /// except for the scanner argument and the error message.
        /// </summary>
        private void buttonOpSettings_Click(object sender, EventArgs e)
        {
            try
            {
                if (_dsdWrapper != null)
                {
                    _dsdWrapper.CloseScanner();
                    _dsdWrapper.FreeDsd();
                    _dsdWrapper = null;
                }
                _dsdWrapper = new DsdWrapper();
                _dsdWrapper.CreateDsd();
                // OpenScanner(9) is for newer Dexis cameras with a DEXIS license
                _dsdWrapper.OpenScanner(9);
                _dsdWrapper.ShowConfiguration();
            }
            catch
            {
                MessageBox.Show(Resources.StringOp30SettingsError);
            }
        }

        private void buttonITeroSettings_Click(object sender, EventArgs e)
        {
            using (ITeroSettingsDialog dialog = new ITeroSettingsDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        // Medit

        private void buttonMeditSettings_Click(object sender, EventArgs e)
        {
            using (MeditSettingsDialog dialog = new MeditSettingsDialog())
            {
                dialog.ShowDialog(this);
            }
        }


        // 3Shape
        private void buttonThreeShapeSettings_Click(object sender, EventArgs e)
        {
            using (ThreeShapeSettingsDialog dialog = new ThreeShapeSettingsDialog())
            {
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Loads the stored category set of the selected TWAIN source into the five category
        /// checkboxes, or clears and disables them when nothing is selected.
        /// </summary>
        private void comboBoxTwainDeviceCategories_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The flag stops checkBoxTwain_CheckedChanged from saving each checkbox while this
            // method sets them one at a time. Without it, the first assignment would persist a
            // partial category list.
            _updatingUserInterface = true;

            // Ensure we have a valid selection...
            if (comboBoxTwainDeviceCategories.SelectedIndex == -1)
            {
                // Note: We deliberately disable the checkboxes to force the user to select a device before enabling them.
                checkBoxDigitalSensorTwain.Checked = false;
                checkBoxPhosphorPlateTwain.Checked = false;
                checkBoxPanoramicTwain.Checked = false;
                checkBoxCephalometricTwain.Checked = false;
                checkBoxIntraoralCameraTwain.Checked = false;

                // The rotate/flip combo is also cleared and disabled here, even though it belongs
                // to the separate rotation device combo.
                comboBoxRotateFlip.SelectedIndex = -1;

                checkBoxDigitalSensorTwain.Enabled = false;
                checkBoxPhosphorPlateTwain.Enabled = false;
                checkBoxPanoramicTwain.Enabled = false;
                checkBoxCephalometricTwain.Enabled = false;
                checkBoxIntraoralCameraTwain.Enabled = false;
                comboBoxRotateFlip.Enabled = false;
            }
            else
            {
                // Names are trimmed before use as INI keys, the same way
                // checkBoxTwain_CheckedChanged does it, so reads and writes hit the same key.
                string deviceName = _twainDeviceDictionary[comboBoxTwainDeviceCategories.SelectedIndex].Name.Trim();

                // build the list of what we just read
                List<string> deviceCategories = new List<string>();
                // The stored value is a comma-separated list. RemoveEmptyEntries drops blanks, so
                // a value ending in a comma or holding two commas in a row still parses cleanly.
                if (AgentSettings.IniData.Sections.ContainsSection("Twain Categories") && AgentSettings.IniData["Twain Categories"].ContainsKey(deviceName))
                {
                    // populate the list with the keys
                    deviceCategories.AddRange(AgentSettings.IniData["Twain Categories"][deviceName].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    // populate with current defaults
                    deviceCategories.AddRange(new string[] { AcquisitionCategory.Panoramic, AcquisitionCategory.Cephalometric, AcquisitionCategory.DigitalSensor, AcquisitionCategory.IntraoralCamera });
                }

                // Each checkbox reflects exact membership of its category string. Unknown entries
                // in the stored list are simply ignored.
                checkBoxDigitalSensorTwain.Checked = deviceCategories.Contains(AcquisitionCategory.DigitalSensor);
                checkBoxPhosphorPlateTwain.Checked = deviceCategories.Contains(AcquisitionCategory.PhosphorPlate);
                checkBoxPanoramicTwain.Checked = deviceCategories.Contains(AcquisitionCategory.Panoramic);
                checkBoxCephalometricTwain.Checked = deviceCategories.Contains(AcquisitionCategory.Cephalometric);
                checkBoxIntraoralCameraTwain.Checked = deviceCategories.Contains(AcquisitionCategory.IntraoralCamera);
                
                checkBoxDigitalSensorTwain.Enabled = true;
                checkBoxPhosphorPlateTwain.Enabled = true;
                checkBoxPanoramicTwain.Enabled = true;
                checkBoxCephalometricTwain.Enabled = true;
                checkBoxIntraoralCameraTwain.Enabled = true;
            }

            _updatingUserInterface = false;
        }

        /// <summary>
        /// Shared CheckedChanged handler for all five TWAIN category checkboxes. It rebuilds the
        /// full category list from their current states and stores it under the selected source.
        /// </summary>
        private void checkBoxTwain_CheckedChanged(object sender, EventArgs e)
        {
            // The flag is set while comboBoxTwainDeviceCategories_SelectedIndexChanged is loading
            // values, so no write happens then.
            if (_updatingUserInterface)
            {
                return;
            }

            // DigitalSensor and PhosphorPlate exclude each other. Unchecking the other box
            // re-enters this handler, which saves once, and then this call continues and saves the
            // same final state again.
            if (sender == checkBoxDigitalSensorTwain && checkBoxDigitalSensorTwain.Checked)
            {
                checkBoxPhosphorPlateTwain.Checked = false;
            }

            if (sender == checkBoxPhosphorPlateTwain && checkBoxPhosphorPlateTwain.Checked)
            {
                checkBoxDigitalSensorTwain.Checked = false;
            }

            // The checkboxes are enabled only while a source is selected, so SelectedIndex is
            // expected to be valid here.
            string deviceName = _twainDeviceDictionary[comboBoxTwainDeviceCategories.SelectedIndex].Name.Trim();

            // The categories are collected in a fixed order regardless of which box was clicked.
            // For example, with IntraoralCamera and DigitalSensor checked, the stored value is
            // DigitalSensor, then IntraoralCamera, joined by a comma.
            List<string> deviceCategories = new List<string>();
            if (checkBoxDigitalSensorTwain.Checked)
            {
                deviceCategories.Add(AcquisitionCategory.DigitalSensor);
            }
            if (checkBoxPhosphorPlateTwain.Checked)
            {
                deviceCategories.Add(AcquisitionCategory.PhosphorPlate);
            }
            if (checkBoxPanoramicTwain.Checked)
            {
                deviceCategories.Add(AcquisitionCategory.Panoramic);
            }
            if (checkBoxCephalometricTwain.Checked)
            {
                deviceCategories.Add(AcquisitionCategory.Cephalometric);
            }
            if (checkBoxIntraoralCameraTwain.Checked)
            {
                deviceCategories.Add(AcquisitionCategory.IntraoralCamera);
            }

            // The section and key are created on first write, so a source that was never saved
            // gets its own entry. After that, the defaults in the loading handler no longer apply
            // to it.
            if (!AgentSettings.IniData.Sections.ContainsSection("Twain Categories"))
            {
                AgentSettings.IniData.Sections.AddSection("Twain Categories");
            }

            if (!AgentSettings.IniData["Twain Categories"].ContainsKey(deviceName))
            {
                AgentSettings.IniData["Twain Categories"].AddKey(deviceName);
            }

            // With every box unchecked, an empty string is stored, and the loading handler then
            // shows no categories instead of the defaults.
            AgentSettings.IniData["Twain Categories"][deviceName] = string.Join(",", deviceCategories);
        }

        /// <summary>
        /// Picking a rotation device resets the category and rotate/flip selections and leaves only
        /// the category combo enabled. The rotate/flip combo and the microns box stay disabled
        /// until a category is chosen.
        /// </summary>
        private void comboBoxTwainDeviceRotation_SelectedIndexChanged(object sender, EventArgs e)
        {
            _updatingUserInterface = true;

            // Ensure we have a valid selection...
            if (comboBoxTwainDeviceRotation.SelectedIndex == -1)
            {
                // These resets run under the flag, so comboBoxRotateCategory_SelectedIndexChanged
                // and comboBoxRotateFlip_SelectedIndexChanged return early and neither load nor
                // write settings.
                comboBoxRotateCategory.SelectedIndex = -1;
                comboBoxRotateFlip.SelectedIndex = -1;

                comboBoxRotateCategory.Enabled = false;
                comboBoxRotateFlip.Enabled = false;
            }
            else
            {
                comboBoxRotateCategory.SelectedIndex = -1;
                comboBoxRotateFlip.SelectedIndex = -1;

                comboBoxRotateCategory.Enabled = true;
                comboBoxRotateFlip.Enabled = false;
            }
            // The category selection is already -1 at this point, so the TextChanged raised by
            // clearing the text returns before touching the INI data.
            textBoxMicrons.Enabled = false;
            textBoxMicrons.Text = string.Empty;

            _updatingUserInterface = false;
        }

        /// <summary>
        /// Loads the rotation and pixel size stored for the selected TWAIN device under the chosen
        /// category. Along the way it moves any settings from the older "&lt;category&gt;Twain"
        /// section into "&lt;category&gt;TwainRotation".
        /// </summary>
        private void comboBoxRotateCategory_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
            {
                return;
            }

            _updatingUserInterface = true;

            // This relies on a rotation device being selected, which holds because the category
            // combo is only enabled once a device has been chosen.
            string deviceName = _twainDeviceDictionary[comboBoxTwainDeviceRotation.SelectedIndex].Name.Trim();

            // The old and new section names differ only by the "Rotation" suffix, so each category
            // is migrated separately the first time it is selected.
            string oldRotationSection = (string)comboBoxRotateCategory.SelectedItem + "Twain";
            string sectionName = (string)comboBoxRotateCategory.SelectedItem + "TwainRotation";
            if (AgentSettings.IniData.Sections.ContainsSection(oldRotationSection))
            {
                if (!AgentSettings.IniData.Sections.ContainsSection(sectionName))
                {
                    AgentSettings.IniData.Sections.AddSection(sectionName);
                }

                // Every key of the old section, for all devices and not only the selected one, is
                // copied into the new section before the old section is removed.
                foreach (var keyData in AgentSettings.IniData[oldRotationSection])
                {
                    AgentSettings.IniData[sectionName].AddKey(keyData.KeyName);
                    AgentSettings.IniData[sectionName][keyData.KeyName] = AgentSettings.IniData[oldRotationSection][keyData.KeyName];
                }

                // Removing the old section makes the migration a one-time step. Later calls skip
                // the block because the old section no longer exists.
                AgentSettings.IniData.Sections.RemoveSection(oldRotationSection);
            }

            if (AgentSettings.IniData.Sections.ContainsSection(sectionName) && AgentSettings.IniData[sectionName].ContainsKey(deviceName))
            {
                // The stored text is whatever comboBoxRotateFlip_SelectedIndexChanged wrote with
                // RotateFlipType.ToString(). A value that is not a valid enum name would make
                // Enum.Parse throw here.
                RotateFlipType rotateFlipType = (RotateFlipType)Enum.Parse(typeof(RotateFlipType), AgentSettings.IniData[sectionName][deviceName]);
                // The enum value is used directly as the combo index, which matches only because
                // the items were added in enum order 0 through 7. For example, Rotate270FlipNone
                // is value 3, which selects "Rotate 270".
                comboBoxRotateFlip.SelectedIndex = (int)rotateFlipType;
            }
            else
            {
                comboBoxRotateFlip.SelectedIndex = -1;
            }

            comboBoxRotateFlip.Enabled = true;
            // Pixel size is stored per category and device in its own "<category>TwainPixelSize"
            // section, separate from rotation.
            string pixelSizeSection = (string)comboBoxRotateCategory.SelectedItem + "TwainPixelSize";
            if (AgentSettings.IniData.Sections.ContainsSection(pixelSizeSection) && AgentSettings.IniData[pixelSizeSection].ContainsKey(deviceName))
            {
                // Setting Text raises textBoxMicrons_TextChanged, which does not check the flag,
                // so the value just read is written back under the same key.
                textBoxMicrons.Text = AgentSettings.IniData[pixelSizeSection][deviceName];
            }
            else
            {
                textBoxMicrons.Text = string.Empty;
            }

            textBoxMicrons.Enabled = true;

            _updatingUserInterface = false;
        }

        /// <summary>
        /// Saves the chosen rotate/flip for the selected device under
        /// "&lt;category&gt;TwainRotation" as the enum's name. The flag makes programmatic resets
        /// to -1 skip this write.
        /// </summary>
        private void comboBoxRotateFlip_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
            {
                return;
            }

            string deviceName = _twainDeviceDictionary[comboBoxTwainDeviceRotation.SelectedIndex].Name.Trim();

            string sectionName = (string)comboBoxRotateCategory.SelectedItem + "TwainRotation";
            // The combo index is turned into a RotateFlipType through the dictionary built in
            // InitializeDeviceComboBoxes.
            RotateFlipType rotateFlip = _rotateFlipDictionary[comboBoxRotateFlip.SelectedIndex];

            if (!AgentSettings.IniData.Sections.ContainsSection(sectionName))
            {
                AgentSettings.IniData.Sections.AddSection(sectionName);
            }

            if (!AgentSettings.IniData[sectionName].ContainsKey(deviceName))
            {
                AgentSettings.IniData[sectionName].AddKey(deviceName);
            }

            // The enum's text name is stored, not its number, and
            // comboBoxRotateCategory_SelectedIndexChanged reads it back with Enum.Parse.
            AgentSettings.IniData[sectionName][deviceName] = rotateFlip.ToString();

        }

        /// <summary>
        /// Shows the stored JPEG setting for the selected grayscale device, or clears and disables
        /// the checkbox when nothing is selected.
        /// </summary>
        private void comboBoxDeviceJpeg_SelectedIndexChanged(object sender, EventArgs e)
        {
            _updatingUserInterface = true;

            if (comboBoxDeviceJpeg.SelectedIndex == -1)
            {
                checkBoxUseJpegCompression.Checked = false;
                checkBoxUseJpegCompression.Enabled = false;
            }
            else
            {
                AgentDevice device = _grayscaleDeviceDictionary[comboBoxDeviceJpeg.SelectedIndex];
                // The setting is looked up by the device's internal name, not the mapped display
                // name shown in the combo.
                checkBoxUseJpegCompression.Checked = SettingsUtility.ReadJpegSetting(AgentSettings.IniData, device.Name);
                checkBoxUseJpegCompression.Enabled = true;
            }

            _updatingUserInterface = false;
        }

        /// <summary>
        /// Saves the JPEG choice for the selected device. The flag stops the programmatic
        /// assignment in comboBoxDeviceJpeg_SelectedIndexChanged from writing.
        /// </summary>
        private void checkBoxUseJpegCompression_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
            {
                return;
            }

            // The checkbox is enabled only while a device is selected, so the index is expected to
            // be valid.
            AgentDevice device = _grayscaleDeviceDictionary[comboBoxDeviceJpeg.SelectedIndex];
            SettingsUtility.WriteJpegSetting(AgentSettings.IniData, device.Name, checkBoxUseJpegCompression.Checked);
        }

        /// <summary>
        /// Loads the alternate-button setting for the selected device under the flag, or clears and
        /// disables the checkbox when nothing is selected.
        /// </summary>
        private void comboBoxDeviceAlternate_SelectedIndexChanged(object sender, EventArgs e)
        {
            _updatingUserInterface = true;

            if (comboBoxDeviceAlternate.SelectedIndex == -1)
            {
                checkBoxAlternateButton.Checked = false;
                checkBoxAlternateButton.Enabled = false;
            }
            else
            {
                AgentDevice device = _alternateDeviceDictionary[comboBoxDeviceAlternate.SelectedIndex];
                // The reader also receives the current still-pin checkbox state along with the INI
                // data and the device name.
                checkBoxAlternateButton.Checked = SettingsUtility.ReadAlternateSetting(AgentSettings.IniData, device.Name, checkBoxGenericStillPin.Checked);
                checkBoxAlternateButton.Enabled = true;
            }

            _updatingUserInterface = false;
        }

        /// <summary>
        /// Writes the alternate-button choice by internal device name, and is skipped while the
        /// selection handler is loading the value.
        /// </summary>
        private void checkBoxAlternateButton_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
            {
                return;
            }

            AgentDevice device = _alternateDeviceDictionary[comboBoxDeviceAlternate.SelectedIndex];
            SettingsUtility.WriteAlternateSetting(AgentSettings.IniData, device.Name, checkBoxAlternateButton.Checked);
        }

        /// <summary>
        /// Rebuilds the filter list whenever the family changes. Family index 0 offers five filters
        /// including Hygiene, index 1 offers four, and any other index leaves the list empty.
        /// </summary>
        private void comboBoxSironaDeviceFamily_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxSironaFilter.Items.Clear();
            switch (comboBoxSironaDeviceFamily.SelectedIndex)
            {
                case 0:
                    comboBoxSironaFilter.Items.AddRange(new object[] { "General", "Endodontic", "Periodontic", "Restorative", "Hygiene" });
                    break;
                case 1:
                    comboBoxSironaFilter.Items.AddRange(new object[] { "General", "Endodontic", "Periodontic", "Restorative" });
                    break;
            }

            // The filter combo is usable only when a family is selected. Sharpness stays disabled
            // until a filter is chosen again.
            comboBoxSironaFilter.Enabled = (comboBoxSironaDeviceFamily.SelectedIndex != -1);
            numericUpDownSironaSharpness.Enabled = false;
        }

        /// <summary>
        /// Copies the sharpness stored in AgentSettings for the chosen family and filter into the
        /// numeric control. The indices match the filter lists built in
        /// comboBoxSironaDeviceFamily_SelectedIndexChanged.
        /// </summary>
        private void comboBoxSironaFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            int deviceFamilyIndex = comboBoxSironaDeviceFamily.SelectedIndex;

            switch (deviceFamilyIndex)
            {
                case 0:
                    switch (comboBoxSironaFilter.SelectedIndex)
                    {
                        case 0:
                            // Assigning a value outside the control's Minimum and Maximum throws,
                            // so the stored settings must stay within that range.
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaSupremeGeneralSharp;
                            break;
                        case 1:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaSupremeEndodonticSharp;
                            break;
                        case 2:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaSupremePeriodonticSharp;
                            break;
                        case 3:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaSupremeRestorativeSharp;
                            break;
                        case 4:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaSupremeHygieneSharp;
                            break;
                    }
                    break;
                case 1:
                    switch (comboBoxSironaFilter.SelectedIndex)
                    {
                        case 0:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaVelocityGeneralSharp;
                            break;
                        case 1:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaVelocityEndodonticSharp;
                            break;
                        case 2:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaVelocityPeriodonticSharp;
                            break;
                        case 3:
                            numericUpDownSironaSharpness.Value = AgentSettings.SironaVelocityRestorativeSharp;
                            break;
                    }
                    break;
            }

            // The value assignments above raise numericUpDownSironaSharpness_ValueChanged, which
            // has no flag check and stores the same value back into the setting it came from.
            numericUpDownSironaSharpness.Enabled = (comboBoxSironaFilter.SelectedIndex != -1);
        }

        /// <summary>
        /// Writes the current sharpness into the AgentSettings property chosen by the same family
        /// and filter indices that comboBoxSironaFilter_SelectedIndexChanged reads from. With no
        /// matching pair, nothing is stored.
        /// </summary>
        private void numericUpDownSironaSharpness_ValueChanged(object sender, EventArgs e)
        {
            // The cast to int drops any fractional part of the decimal Value.
            int value = (int)numericUpDownSironaSharpness.Value;
            int deviceFamilyIndex = comboBoxSironaDeviceFamily.SelectedIndex;

            switch (deviceFamilyIndex)
            {
                case 0:
                    switch (comboBoxSironaFilter.SelectedIndex)
                    {
                        case 0:
                            AgentSettings.SironaSupremeGeneralSharp = value;
                            break;
                        case 1:
                            AgentSettings.SironaSupremeEndodonticSharp = value;
                            break;
                        case 2:
                            AgentSettings.SironaSupremePeriodonticSharp = value;
                            break;
                        case 3:
                            AgentSettings.SironaSupremeRestorativeSharp = value;
                            break;
                        case 4:
                            AgentSettings.SironaSupremeHygieneSharp = value;
                            break;
                    }
                    break;
                case 1:
                    switch (comboBoxSironaFilter.SelectedIndex)
                    {
                        case 0:
                            AgentSettings.SironaVelocityGeneralSharp = value;
                            break;
                        case 1:
                            AgentSettings.SironaVelocityEndodonticSharp = value;
                            break;
                        case 2:
                            AgentSettings.SironaVelocityPeriodonticSharp = value;
                            break;
                        case 3:
                            AgentSettings.SironaVelocityRestorativeSharp = value;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// The cache path box and its browse button follow the checkbox, so a path can only be
        /// edited while caching is enabled.
        /// </summary>
        private void checkBoxDICOMCache_CheckedChanged(object sender, EventArgs e)
        {
            textBoxDICOMCache.Enabled = checkBoxDICOMCache.Checked;
            buttonDICOMCacheBrowse.Enabled = checkBoxDICOMCache.Checked;
        }

        /// <summary>
        /// This follows the same folder-browse pattern as the correction-file buttons, applied to
        /// the DICOM cache path.
        /// </summary>
        private void buttonDICOMCacheBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.ShowNewFolderButton = false;
                if (Directory.Exists(textBoxDICOMCache.Text))
                {
                    folderBrowserDialog.SelectedPath = textBoxDICOMCache.Text;
                }

                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxDICOMCache.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Filters typed keys for the pixel-size box. Setting Handled discards a key, so only
        /// digits, one decimal point and backspace reach the text.
        /// </summary>
        private void textBoxMicrons_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only allow digits (which excludes the minus sign and negative values), the decimal portion, and the back key.
            // See here for the documentation of the \b or '\u0008' character: https://learn.microsoft.com/en-us/dotnet/csharp/programming-guide/strings/#escape-sequences
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != '\b')
            {
                e.Handled = true;
            }

            // Only allow one decimal point can't be the only character in a string
            if (e.KeyChar == '.')
            {
                // A point is rejected when the text already has one or is still empty. For
                // example, typing ".5" keeps only "5".
                if (textBoxMicrons.Text.Contains('.') || textBoxMicrons.Text.Length == 0)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Stores the typed pixel size for the selected rotation device under
        /// "&lt;category&gt;TwainPixelSize", or removes the key when the text is effectively empty.
        /// </summary>
        private void textBoxMicrons_TextChanged(object sender, EventArgs e)
        {
            // With no category there is no section name to build. This is also what makes the
            // clear in comboBoxTwainDeviceRotation_SelectedIndexChanged a no-op.
            if (comboBoxRotateCategory.SelectedIndex == -1)
            {
                return;
            }

            string sectionName = (string)comboBoxRotateCategory.SelectedItem + "TwainPixelSize";
            // The section is created even when the value turns out to be empty and only a key
            // removal follows.
            if (!AgentSettings.IniData.Sections.ContainsSection(sectionName))
            {
                AgentSettings.IniData.Sections.AddSection(sectionName);
            }

            string deviceName = _twainDeviceDictionary[comboBoxTwainDeviceRotation.SelectedIndex].Name.Trim();

            // Only leading and trailing points are stripped. For example, "12." is stored as "12",
            // and "." alone becomes empty.
            string value = textBoxMicrons.Text.Trim(new char[] { '.' });
            if (string.IsNullOrEmpty(value))
            {
                // An empty value deletes the device's key instead of storing a blank, so the
                // loading handler then shows an empty box.
                AgentSettings.IniData[sectionName].RemoveKey(deviceName);
            }
            else
            {
                AgentSettings.IniData[sectionName][deviceName] = value;
            }
        }

        /// <summary>
        /// This uses the same folder-browse pattern for the work directory text box.
        /// </summary>
        private void buttoniRayBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                if (Directory.Exists(textBoxiRayWorkDir.Text))
                {
                    folderBrowserDialog.SelectedPath = textBoxiRayWorkDir.Text;
                }

                folderBrowserDialog.ShowNewFolderButton = false;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxiRayWorkDir.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }
    }
}
