/*
 * Lets the user load an image as 8-bit grayscale, pick a device, adjust that device's acquisition
 * filters and see the filtered result. Device choices come from agent devices and TWAIN sources in
 * four image categories, and each control edit writes the full settings back under the device name
 * in AgentSettings.IniData, which is saved when the dialog closes. A timer compares the settings
 * read from the controls with the ones the current preview was made with and, when they differ and
 * the worker is idle, hands a snapshot of the settings and a clone of the loaded image to a
 * BackgroundWorker. The worker filters the clone, and the completion handler, back on the UI
 * thread, swaps it in as the filtered image and display bitmap. The _updatingUserInterface flag
 * keeps the change handlers from saving while the code itself is changing controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using ImageUtility;
using Acquisition_Agent.Behaviors;
using Acquisition_Agent.Properties;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Acquisition_Agent
{
    public class FiltersPreviewDialog : Form
    {
        /// <summary>
        /// Set while the code itself changes controls; the change handlers return early while it is
        /// true, so a half-loaded set of values is never written back for the device.
        /// </summary>
        private bool _updatingUserInterface;
        /// <summary>
        /// Unfiltered source converted to 8-bit luminance; filtering only ever works on clones of
        /// it.
        /// </summary>
        private Image<L8> _image;
        /// <summary>
        /// Settings the current _filtered image was produced with, or null after a new load;
        /// timer_Tick compares against it to decide whether to run the filters again.
        /// </summary>
        private FilterSettings _filterSettings;
        /// <summary>
        /// Latest filter output, taken over from the worker's result; it is what Save Image writes.
        /// </summary>
        private Image<L8> _filtered;
        /// <summary>
        /// Bitmap drawn by panelImage_Paint: the unfiltered image right after a load, then each new
        /// filtered result.
        /// </summary>
        private System.Drawing.Bitmap _bitmap;

        /// <summary>
        /// Maps a rotate/flip combo index to its enum value, filled in the same order the items are
        /// added in the Load handler.
        /// </summary>
        private readonly Dictionary<int, RotateFlipType> _rotateFlipDictionary = new Dictionary<int, RotateFlipType>();
        /// <summary>
        /// Maps a device combo index to its device, so equal display names still resolve to
        /// separate entries.
        /// </summary>
        private readonly Dictionary<int, AgentDevice> _grayscaleDeviceDictionary = new Dictionary<int, AgentDevice>();

        public FiltersPreviewDialog()
        {
            InitializeComponent();

            // DoubleBuffered and ResizeRedraw are protected on Panel, so they are set by
            // reflection; double buffering avoids flicker while repainting, and ResizeRedraw
            // repaints the whole panel on resize so the fitted image is redrawn at the new size.
            typeof(Panel).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty,
                null,
                panelImage,
                new object[] { true }
            );

            typeof(Panel).InvokeMember(
                "ResizeRedraw",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty,
                null,
                panelImage,
                new object[] { true }
            );
        }

        #region Event Handlers

        private void FiltersPreviewDialog_Load(object sender, EventArgs e)
        {
            try
            {
                // Each item is added before its dictionary entry, so Items.Count - 1 is the index
                // of the item just added; these eight entries are in the order FilterSettingsToUI
                // relies on when it casts the stored enum to an index.
                comboBoxRotateFlip.Items.Add(RotateFlipType.RotateNoneFlipNone.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.RotateNoneFlipNone);

                comboBoxRotateFlip.Items.Add(RotateFlipType.Rotate90FlipNone.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate90FlipNone);

                comboBoxRotateFlip.Items.Add(RotateFlipType.Rotate180FlipNone.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate180FlipNone);

                comboBoxRotateFlip.Items.Add(RotateFlipType.Rotate270FlipNone.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate270FlipNone);

                comboBoxRotateFlip.Items.Add(RotateFlipType.RotateNoneFlipX.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.RotateNoneFlipX);

                comboBoxRotateFlip.Items.Add(RotateFlipType.Rotate90FlipX.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate90FlipX);

                comboBoxRotateFlip.Items.Add(RotateFlipType.Rotate180FlipX.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate180FlipX);

                comboBoxRotateFlip.Items.Add(RotateFlipType.Rotate270FlipX.ToDisplayText());
                _rotateFlipDictionary.Add(comboBoxRotateFlip.Items.Count - 1, RotateFlipType.Rotate270FlipX);

                // Agent devices, ordered by PreferencesDialog.SortDeviceName, are listed first,
                // then TWAIN sources by name; both lists keep only devices in the four categories
                // tested below.
                var devices = AgentBehavior.Devices
                    .OrderBy(device => PreferencesDialog.SortDeviceName(device.Name))
                    .ToList();

                var twainDevices = TwainBehavior.GetTwainSources()
                    .OrderBy(device => device.Name)
                    .ToList();

                foreach (var device in devices.Where(d => d.Categories.Contains("DigitalSensor") ||
                                                          d.Categories.Contains("Panoramic") ||
                                                          d.Categories.Contains("Cephalometric") ||
                                                          d.Categories.Contains("PhosphorPlate")))
                {
                    // Shows the mapped name when DeviceNameMap has one, but the dictionary keeps
                    // the device itself, so settings are still stored under device.Name and two
                    // devices with the same Name share one entry.
                    var name = AgentBehaviorBase.DeviceNameMap.ContainsKey(device.Name) ? AgentBehaviorBase.DeviceNameMap[device.Name] : device.Name;
                    comboBoxDevice.Items.Add(name);
                    _grayscaleDeviceDictionary.Add(comboBoxDevice.Items.Count - 1, device);
                }

                foreach (var device in twainDevices.Where(d => d.Categories.Contains("DigitalSensor") ||
                                                               d.Categories.Contains("Panoramic") ||
                                                               d.Categories.Contains("Cephalometric") ||
                                                               d.Categories.Contains("PhosphorPlate")))
                {
                    comboBoxDevice.Items.Add(device.Name);
                    _grayscaleDeviceDictionary.Add(comboBoxDevice.Items.Count - 1, device);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops filling the lists; whatever was added before it stays
                // selectable.
                MessageBox.Show(ex.Message);
            }
        }

        private void FiltersPreviewDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Filter edits go into AgentSettings.IniData as they happen; this call persists them
            // when the dialog closes, however it is closed.
            AgentSettings.SaveIni();
        }

        /// <summary>
        /// Runs on each tick of the timer enabled in InitializeComponent with no interval set, so
        /// at the 100 ms default; it coalesces fast edits, since at most one filter run is in
        /// flight and the next idle tick picks up whatever the controls show then.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (_image != null && backgroundWorker.IsBusy == false)
            {
                // Reads every control on each tick; whether a new run starts rests on
                // FilterSettings.Equals.
                var filterSettings = FilterSettingsFromUI();

                if (filterSettings.Equals(_filterSettings) == false)
                {
                    UseWaitCursor = true;
                    textBoxStatus.Text = Resources.StringProcessing;
                    // The worker gets a clone, so _image itself is never changed by filtering and
                    // can still be replaced by a later load.
                    backgroundWorker.RunWorkerAsync(
                        new WorkerArgs
                        {
                            FilterSettings = filterSettings,
                            Image = _image.Clone()
                        });
                }
                else
                {
                    // Settings match: shows the last run's summary, and writes only when the text
                    // differs so the box is not reset every tick.
                    var status = _filterSettings == null ? Resources.StringReady : _filterSettings.ToStatusString();

                    if (textBoxStatus.Text != status)
                    {
                        textBoxStatus.Text = status;
                    }
                }
            }

            // Load is locked while filtering so _image is not swapped mid-run; Save also needs a
            // filtered result.
            buttonLoadImage.Enabled = backgroundWorker.IsBusy == false;
            buttonSaveImage.Enabled = backgroundWorker.IsBusy == false && _filtered != null;
        }

        /// <summary>
        /// Loads the selected device's stored settings into the controls, or defaults when nothing
        /// is selected, under the flag so the controls' own handlers do not save during the load.
        /// </summary>
        private void comboBoxDevice_SelectedIndexChanged(object sender, EventArgs e)
        {
            _updatingUserInterface = true;

            if (comboBoxDevice.SelectedIndex == -1)
            {
                FilterSettingsToUI(new FilterSettings());
            }
            else
            {
                var device = _grayscaleDeviceDictionary[comboBoxDevice.SelectedIndex];

                var filterSettings = SettingsUtility.ReadFilterSettings(AgentSettings.IniData, device.Name);
                FilterSettingsToUI(filterSettings);
            }

            // Enable states are refreshed after the values, since post smoothing depends on which
            // sharpening box ended up checked.
            UpdateCheckBoxEnabledStates();
            UpdateNumericUpDownEnabledStates();

            _updatingUserInterface = false;
        }

        private void comboBoxRotateFlip_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
                return;

            SaveFilterSettingsForSelectedDevice();
        }

        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
                return;

            // The two sharpening modes are exclusive: checking one clears the other, turns post
            // smoothing on and sets its radius (4 for the guided mask, 3 for the unsharp mask,
            // within that control's 3–9 range); unchecking either turns post smoothing off. The
            // linked changes go through the WithoutEvent helpers so this handler does not re-enter
            // and save an in-between state.
            if (sender == checkBoxApplyGuidedMask)
            {
                if (checkBoxApplyGuidedMask.Checked)
                {
                    UpdateCheckWithoutEvent(checkBoxApplyUnsharpMask, false);
                    UpdateCheckWithoutEvent(checkBoxApplyPostMedian, true);
                    UpdateNumericUpDownWithoutEvent(numericUpDownPostMedianRadius, 4);
                }
                else
                {
                    UpdateCheckWithoutEvent(checkBoxApplyPostMedian, false);
                }
            }

            if (sender == checkBoxApplyUnsharpMask)
            {
                if (checkBoxApplyUnsharpMask.Checked)
                {
                    UpdateCheckWithoutEvent(checkBoxApplyGuidedMask, false);
                    UpdateCheckWithoutEvent(checkBoxApplyPostMedian, true);
                    UpdateNumericUpDownWithoutEvent(numericUpDownPostMedianRadius, 3);
                }
                else
                {
                    UpdateCheckWithoutEvent(checkBoxApplyPostMedian, false);
                }
            }

            UpdateCheckBoxEnabledStates();
            UpdateNumericUpDownEnabledStates();
            // Saved once, after the linked boxes have settled, so the stored settings match what
            // the controls now show.
            SaveFilterSettingsForSelectedDevice();
        }

        /// <summary>
        /// Shared by all eight NumericUpDown controls.
        /// </summary>
        private void numericUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (_updatingUserInterface)
                return;

            SaveFilterSettingsForSelectedDevice();
        }

        private void buttonLoadImage_Click(object sender, EventArgs e)
        {
            var fileName = string.Empty;

            using (var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = Resources.StringImportImageFilter,
                InitialDirectory = System.IO.Directory.Exists(AgentSettings.InitialDirectory) ? AgentSettings.InitialDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Multiselect = false,
                Title = Resources.StringImportFile
            })
            {
                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen folder becomes the starting folder for later open and save
                    // dialogs.
                    AgentSettings.InitialDirectory = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                    fileName = openFileDialog.FileName;
                }
            }

            if (string.IsNullOrWhiteSpace(fileName))
                return;

            Image image = null;

            try
            {
                // TIFF and DICOM go through ImageUtility.BitmapHelper; any other file is left to
                // ImageSharp's own format detection.
                if (ImageUtility.BitmapHelper.IsTiffFile(fileName))
                {
                    image = ImageUtility.BitmapHelper.LoadTiffFromFile(fileName);
                }
                else if (ImageUtility.BitmapHelper.IsDicomFile(fileName))
                {
                    image = ImageUtility.BitmapHelper.LoadDicomFromFile(fileName);
                }
                else
                {
                    image = Image.Load(fileName);
                }

                // Old state is released only after the file loaded, so a failed load leaves the
                // previous image on screen. Clearing _filterSettings drops the record of the
                // previous run, so the new image is compared afresh on the next tick.
                _filterSettings = null;
                _image?.Dispose();
                _image = null;
                _filtered?.Dispose();
                _filtered = null;
                _bitmap?.Dispose();
                _bitmap = null;
                // Whatever the file's pixel format, the working copy is converted to 8-bit
                // luminance; the loaded image itself is disposed in finally, success or not.
                _image = image.CloneAs<L8>();
                _bitmap = _image.ToBitmap();

                // Refresh repaints at once, showing the unfiltered image until the first filter
                // run completes.
                panelImage.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Resources.StringError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                image?.Dispose();
            }
        }

        private void buttonSaveImage_Click(object sender, EventArgs e)
        {
            if (_filtered == null)
            {
                return;
            }

            using (var saveFileDialog = new SaveFileDialog
            {
                Filter = Resources.StringSaveImageFilter,
                InitialDirectory = System.IO.Directory.Exists(AgentSettings.InitialDirectory) ? AgentSettings.InitialDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            })
            {
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // FilterIndex is 1-based and follows the order of entries in
                    // StringSaveImageFilter; any other index saves nothing.
                    if (saveFileDialog.FilterIndex == 1) // PNG
                    {
                        _filtered.SaveAsPng(saveFileDialog.FileName);
                    }
                    else if (saveFileDialog.FilterIndex == 2) // JPEG
                    {
                        _filtered.SaveAsJpeg(saveFileDialog.FileName);
                    }
                }
            }
        }

        private void buttonDone_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void panelImage_Paint(object sender, PaintEventArgs e)
        {
            // Nothing is drawn until an image has been loaded; the black panel background shows
            // instead.
            if (_bitmap == null)
            {
                return;
            }

            PaintUtility.SetHighQualityPaint(e.Graphics);
            PaintUtility.DrawBitmapInsideRectangle(e.Graphics, _bitmap, panelImage.ClientRectangle, true);
        }

        /// <summary>
        /// Runs on a worker thread and touches only the WorkerArgs it was given, never controls or
        /// dialog fields. The filter calls' return values are not used, so the chain relies on each
        /// call changing args.Image in place; the order is fixed: rotate/flip, gamma, pre median,
        /// classic unsharp, guided unsharp, post median.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!(e.Argument is WorkerArgs args))
                return;

            args.Image.RotateFlip(args.FilterSettings.RotateFlipType.ToRotateFlipType());

            if (args.FilterSettings.ApplyGamma)
                args.Image.Gamma(args.FilterSettings.GammaAmount / 100.0);

            if (args.FilterSettings.ApplyPreMedian)
                args.Image.Median(args.FilterSettings.PreMedianRadius);

            if (args.FilterSettings.ApplyUnsharpMask)
                args.Image.UnsharpMask(args.FilterSettings.UnsharpMaskRadius, args.FilterSettings.UnsharpMaskAmount);

            if (args.FilterSettings.ApplyGuidedMask)
                args.Image.UnsharpMaskGuided(args.FilterSettings.GuidedMaskRadius, args.FilterSettings.GuidedMaskAmount, args.FilterSettings.GuidedMaskEpsilon);

            if (args.FilterSettings.ApplyPostMedian)
                args.Image.Median(args.FilterSettings.PostMedianRadius);

            // The same object goes back, so the completion handler gets the settings and the image
            // they produced as one pair.
            e.Result = args;
        }

        /// <summary>
        /// Runs on the UI thread, so it may replace fields and update controls.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                // _filterSettings is left unchanged, so the next tick still sees a difference and
                // starts another run with the current settings.
                textBoxStatus.Text = "Filtering error: " + (e.Error?.Message ?? "Filtering cancelled");
            }
            else
            {
                var args = e.Result as WorkerArgs;

                if (args != null)
                {
                    // The worker's clone becomes the new _filtered; the previous filtered image
                    // and bitmap are disposed before their fields are replaced.
                    _filterSettings = args.FilterSettings;
                    _filtered?.Dispose();
                    _filtered = args.Image;
                    _bitmap?.Dispose();
                    _bitmap = args.Image.ToBitmap();
                    textBoxStatus.Text = _filterSettings.ToStatusString();

                    // Invalidate only queues a repaint; Paint then draws the new _bitmap.
                    panelImage.Invalidate();
                }
            }

            // Cleared on every outcome, including a result that is not WorkerArgs.
            UseWaitCursor = false;
        }

        #endregion

        #region Private Helper Methods

        private void UpdateCheckBoxEnabledStates()
        {
            var deviceSelected = comboBoxDevice.SelectedIndex != -1;

            comboBoxRotateFlip.Enabled = deviceSelected;
            checkBoxApplyGamma.Enabled = deviceSelected;
            checkBoxApplyPreMedian.Enabled = deviceSelected;
            checkBoxApplyUnsharpMask.Enabled = deviceSelected;
            checkBoxApplyGuidedMask.Enabled = deviceSelected;
            // Post smoothing is only offered alongside one of the sharpening modes.
            checkBoxApplyPostMedian.Enabled = deviceSelected && (checkBoxApplyGuidedMask.Checked || checkBoxApplyUnsharpMask.Checked);
        }

        /// <summary>
        /// Each parameter box follows only its own check box, so it is off whenever that box is
        /// unchecked.
        /// </summary>
        private void UpdateNumericUpDownEnabledStates()
        {
            numericUpDownGamma.Enabled = checkBoxApplyGamma.Checked;
            numericUpDownPreMedianRadius.Enabled = checkBoxApplyPreMedian.Checked;
            numericUpDownUnsharpMaskRadius.Enabled = checkBoxApplyUnsharpMask.Checked;
            numericUpDownUnsharpMaskAmount.Enabled = checkBoxApplyUnsharpMask.Checked;
            numericUpDownGuidedMaskRadius.Enabled = checkBoxApplyGuidedMask.Checked;
            numericUpDownGuidedMaskAmount.Enabled = checkBoxApplyGuidedMask.Checked;
            numericUpDownGuidedMaskEpsilon.Enabled = checkBoxApplyGuidedMask.Checked;
            numericUpDownPostMedianRadius.Enabled = checkBoxApplyPostMedian.Checked;
        }

        /// <summary>
        /// Sets the flag around the change so handlers ignore it, then clears it unconditionally,
        /// so it must not be called while the flag is meant to stay set.
        /// </summary>
        private void UpdateCheckWithoutEvent(CheckBox checkBox, bool checkedState)
        {
            _updatingUserInterface = true;
            checkBox.Checked = checkedState;
            _updatingUserInterface = false;
        }

        private void UpdateNumericUpDownWithoutEvent(NumericUpDown numericUpDown, decimal value)
        {
            _updatingUserInterface = true;
            numericUpDown.Value = value;
            _updatingUserInterface = false;
        }

        private FilterSettings FilterSettingsFromUI()
        {
            RotateFlipType rotateFlipType;
            // With no rotation selected (index -1) the lookup fails and no rotation is used.
            if (!_rotateFlipDictionary.TryGetValue(comboBoxRotateFlip.SelectedIndex, out rotateFlipType))
                rotateFlipType = RotateFlipType.RotateNoneFlipNone;

            // The enum is stored by name through ToString, and the decimal control values are cast
            // to int; the controls keep the default of no decimal places, so nothing is lost.
            return new FilterSettings
            {
                RotateFlipType = rotateFlipType.ToString(),
                ApplyGamma = checkBoxApplyGamma.Checked,
                GammaAmount = (int) numericUpDownGamma.Value,
                ApplyPreMedian = checkBoxApplyPreMedian.Checked,
                PreMedianRadius = (int) numericUpDownPreMedianRadius.Value,
                ApplyUnsharpMask = checkBoxApplyUnsharpMask.Checked,
                UnsharpMaskRadius = (int) numericUpDownUnsharpMaskRadius.Value,
                UnsharpMaskAmount = (int) numericUpDownUnsharpMaskAmount.Value,
                ApplyGuidedMask = checkBoxApplyGuidedMask.Checked,
                GuidedMaskRadius = (int) numericUpDownGuidedMaskRadius.Value,
                GuidedMaskAmount = (int) numericUpDownGuidedMaskAmount.Value,
                GuidedMaskEpsilon = (int) numericUpDownGuidedMaskEpsilon.Value,
                ApplyPostMedian = checkBoxApplyPostMedian.Checked,
                PostMedianRadius = (int) numericUpDownPostMedianRadius.Value
            };
        }

        private void FilterSettingsToUI(FilterSettings settings)
        {
            // The enum's integer value is used directly as the combo index, which holds only while
            // the items added in the Load handler follow the enum's order.
            comboBoxRotateFlip.SelectedIndex = (int) settings.RotateFlipType.ToRotateFlipType();

            checkBoxApplyGamma.Checked = settings.ApplyGamma;
            // Each stored value must lie within the Minimum and Maximum set for its control in
            // InitializeComponent, because NumericUpDown throws when Value is set outside that
            // range.
            numericUpDownGamma.Value = settings.GammaAmount;

            checkBoxApplyPreMedian.Checked = settings.ApplyPreMedian;
            numericUpDownPreMedianRadius.Value = settings.PreMedianRadius;

            checkBoxApplyUnsharpMask.Checked = settings.ApplyUnsharpMask;
            numericUpDownUnsharpMaskRadius.Value = settings.UnsharpMaskRadius;
            numericUpDownUnsharpMaskAmount.Value = settings.UnsharpMaskAmount;

            checkBoxApplyGuidedMask.Checked = settings.ApplyGuidedMask;
            numericUpDownGuidedMaskRadius.Value = settings.GuidedMaskRadius;
            numericUpDownGuidedMaskAmount.Value = settings.GuidedMaskAmount;
            numericUpDownGuidedMaskEpsilon.Value = settings.GuidedMaskEpsilon;

            checkBoxApplyPostMedian.Checked = settings.ApplyPostMedian;
            numericUpDownPostMedianRadius.Value = settings.PostMedianRadius;
        }

        /// <summary>
        /// Writes the whole current settings, not just the changed control, under the selected
        /// device's name; without a selected device an edit only affects the preview.
        /// </summary>
        private void SaveFilterSettingsForSelectedDevice()
        {
            if (comboBoxDevice.SelectedIndex == -1)
            {
                return;
            }

            var device = _grayscaleDeviceDictionary[comboBoxDevice.SelectedIndex];
            var settings = FilterSettingsFromUI();

            SettingsUtility.WriteFilterSettings(AgentSettings.IniData, device.Name, settings);
        }

        #endregion

        /// <summary>
        /// Carries a settings snapshot and the image to filter to the worker, and comes back as its
        /// result.
        /// </summary>
        private class WorkerArgs
        {
            public FilterSettings FilterSettings { get; set; }
            public Image<L8> Image { get; set; }
        }

        #region Windows Forms Designer Generated Code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox groupBoxAcquisitionFilters;
        private System.Windows.Forms.CheckBox checkBoxApplyPostMedian;
        private System.Windows.Forms.Label labelPostMedianRadius;
        private System.Windows.Forms.NumericUpDown numericUpDownPostMedianRadius;
        private System.Windows.Forms.NumericUpDown numericUpDownUnsharpMaskAmount;
        private System.Windows.Forms.Label labelUnsharpMaskAmount;
        private System.Windows.Forms.CheckBox checkBoxApplyPreMedian;
        private System.Windows.Forms.Label labelPreMedianRadius;
        private System.Windows.Forms.NumericUpDown numericUpDownUnsharpMaskRadius;
        private System.Windows.Forms.NumericUpDown numericUpDownPreMedianRadius;
        private System.Windows.Forms.Label labelUnsharpMaskRadius;
        private System.Windows.Forms.CheckBox checkBoxApplyUnsharpMask;
        private System.Windows.Forms.NumericUpDown numericUpDownGamma;
        private System.Windows.Forms.Label labelGamma;
        private System.Windows.Forms.CheckBox checkBoxApplyGamma;
        private System.Windows.Forms.Panel panelTools;
        private System.Windows.Forms.Button buttonSaveImage;
        private System.Windows.Forms.Button buttonLoadImage;
        private System.Windows.Forms.Panel panelImage;
        private System.Windows.Forms.NumericUpDown numericUpDownGuidedMaskEpsilon;
        private System.Windows.Forms.Label labelGuidedMaskEpsilon;
        private System.Windows.Forms.NumericUpDown numericUpDownGuidedMaskAmount;
        private System.Windows.Forms.Label labelGuidedMaskAmount;
        private System.Windows.Forms.NumericUpDown numericUpDownGuidedMaskRadius;
        private System.Windows.Forms.Label labelGuidedMaskRadius;
        private System.Windows.Forms.CheckBox checkBoxApplyGuidedMask;
        private System.Windows.Forms.TextBox textBoxStatus;
        /// <summary>
        /// One run at a time: timer_Tick checks IsBusy before calling RunWorkerAsync, which throws
        /// if a run is still active.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.Label labelDeviceFilter;
        private System.Windows.Forms.ComboBox comboBoxDevice;
        private System.Windows.Forms.Button buttonDone;
        private System.Windows.Forms.Label labelDeviceRotation;
        private System.Windows.Forms.ComboBox comboBoxRotateFlip;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBoxAcquisitionFilters = new System.Windows.Forms.GroupBox();
            this.comboBoxRotateFlip = new System.Windows.Forms.ComboBox();
            this.labelDeviceRotation = new System.Windows.Forms.Label();
            this.labelDeviceFilter = new System.Windows.Forms.Label();
            this.comboBoxDevice = new System.Windows.Forms.ComboBox();
            this.numericUpDownGuidedMaskEpsilon = new System.Windows.Forms.NumericUpDown();
            this.labelGuidedMaskEpsilon = new System.Windows.Forms.Label();
            this.numericUpDownGuidedMaskAmount = new System.Windows.Forms.NumericUpDown();
            this.labelGuidedMaskAmount = new System.Windows.Forms.Label();
            this.numericUpDownGuidedMaskRadius = new System.Windows.Forms.NumericUpDown();
            this.labelGuidedMaskRadius = new System.Windows.Forms.Label();
            this.checkBoxApplyGuidedMask = new System.Windows.Forms.CheckBox();
            this.checkBoxApplyPostMedian = new System.Windows.Forms.CheckBox();
            this.labelPostMedianRadius = new System.Windows.Forms.Label();
            this.numericUpDownPostMedianRadius = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownUnsharpMaskAmount = new System.Windows.Forms.NumericUpDown();
            this.labelUnsharpMaskAmount = new System.Windows.Forms.Label();
            this.checkBoxApplyPreMedian = new System.Windows.Forms.CheckBox();
            this.labelPreMedianRadius = new System.Windows.Forms.Label();
            this.numericUpDownUnsharpMaskRadius = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownPreMedianRadius = new System.Windows.Forms.NumericUpDown();
            this.labelUnsharpMaskRadius = new System.Windows.Forms.Label();
            this.checkBoxApplyUnsharpMask = new System.Windows.Forms.CheckBox();
            this.numericUpDownGamma = new System.Windows.Forms.NumericUpDown();
            this.labelGamma = new System.Windows.Forms.Label();
            this.checkBoxApplyGamma = new System.Windows.Forms.CheckBox();
            this.panelTools = new System.Windows.Forms.Panel();
            this.buttonDone = new System.Windows.Forms.Button();
            this.buttonSaveImage = new System.Windows.Forms.Button();
            this.buttonLoadImage = new System.Windows.Forms.Button();
            this.panelImage = new System.Windows.Forms.Panel();
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.groupBoxAcquisitionFilters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGuidedMaskEpsilon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGuidedMaskAmount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGuidedMaskRadius)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPostMedianRadius)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownUnsharpMaskAmount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownUnsharpMaskRadius)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPreMedianRadius)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGamma)).BeginInit();
            this.panelTools.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxAcquisitionFilters
            // 
            this.groupBoxAcquisitionFilters.Controls.Add(this.comboBoxRotateFlip);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelDeviceRotation);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelDeviceFilter);
            this.groupBoxAcquisitionFilters.Controls.Add(this.comboBoxDevice);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownGuidedMaskEpsilon);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelGuidedMaskEpsilon);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownGuidedMaskAmount);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelGuidedMaskAmount);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownGuidedMaskRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelGuidedMaskRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.checkBoxApplyGuidedMask);
            this.groupBoxAcquisitionFilters.Controls.Add(this.checkBoxApplyPostMedian);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelPostMedianRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownPostMedianRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownUnsharpMaskAmount);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelUnsharpMaskAmount);
            this.groupBoxAcquisitionFilters.Controls.Add(this.checkBoxApplyPreMedian);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelPreMedianRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownUnsharpMaskRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownPreMedianRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelUnsharpMaskRadius);
            this.groupBoxAcquisitionFilters.Controls.Add(this.checkBoxApplyUnsharpMask);
            this.groupBoxAcquisitionFilters.Controls.Add(this.numericUpDownGamma);
            this.groupBoxAcquisitionFilters.Controls.Add(this.labelGamma);
            this.groupBoxAcquisitionFilters.Controls.Add(this.checkBoxApplyGamma);
            this.groupBoxAcquisitionFilters.Location = new System.Drawing.Point(12, 12);
            this.groupBoxAcquisitionFilters.Name = "groupBoxAcquisitionFilters";
            this.groupBoxAcquisitionFilters.Size = new System.Drawing.Size(200, 433);
            this.groupBoxAcquisitionFilters.TabIndex = 0;
            this.groupBoxAcquisitionFilters.TabStop = false;
            this.groupBoxAcquisitionFilters.Text = "Acquisition Filters";
            // 
            // comboBoxRotateFlip
            // 
            this.comboBoxRotateFlip.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRotateFlip.Enabled = false;
            this.comboBoxRotateFlip.FormattingEnabled = true;
            this.comboBoxRotateFlip.Location = new System.Drawing.Point(7, 72);
            this.comboBoxRotateFlip.Name = "comboBoxRotateFlip";
            this.comboBoxRotateFlip.Size = new System.Drawing.Size(187, 21);
            this.comboBoxRotateFlip.TabIndex = 3;
            this.toolTip.SetToolTip(this.comboBoxRotateFlip, "Choose which rotation to apply");
            this.comboBoxRotateFlip.SelectedIndexChanged += new System.EventHandler(this.comboBoxRotateFlip_SelectedIndexChanged);
            // 
            // labelDeviceRotation
            // 
            this.labelDeviceRotation.AutoSize = true;
            this.labelDeviceRotation.Location = new System.Drawing.Point(6, 56);
            this.labelDeviceRotation.Name = "labelDeviceRotation";
            this.labelDeviceRotation.Size = new System.Drawing.Size(92, 13);
            this.labelDeviceRotation.TabIndex = 2;
            this.labelDeviceRotation.Text = "Apply Rotate/Flip:";
            // 
            // labelDeviceFilter
            // 
            this.labelDeviceFilter.AutoSize = true;
            this.labelDeviceFilter.Location = new System.Drawing.Point(7, 16);
            this.labelDeviceFilter.Name = "labelDeviceFilter";
            this.labelDeviceFilter.Size = new System.Drawing.Size(44, 13);
            this.labelDeviceFilter.TabIndex = 0;
            this.labelDeviceFilter.Text = "Device:";
            // 
            // comboBoxDevice
            // 
            this.comboBoxDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDevice.FormattingEnabled = true;
            this.comboBoxDevice.Location = new System.Drawing.Point(7, 32);
            this.comboBoxDevice.Name = "comboBoxDevice";
            this.comboBoxDevice.Size = new System.Drawing.Size(187, 21);
            this.comboBoxDevice.TabIndex = 1;
            this.comboBoxDevice.SelectedIndexChanged += new System.EventHandler(this.comboBoxDevice_SelectedIndexChanged);
            // 
            // numericUpDownGuidedMaskEpsilon
            // 
            this.numericUpDownGuidedMaskEpsilon.Enabled = false;
            this.numericUpDownGuidedMaskEpsilon.Location = new System.Drawing.Point(64, 347);
            this.numericUpDownGuidedMaskEpsilon.Maximum = new decimal(new int[] { 6500, 0, 0, 0 });
            this.numericUpDownGuidedMaskEpsilon.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownGuidedMaskEpsilon.Name = "numericUpDownGuidedMaskEpsilon";
            this.numericUpDownGuidedMaskEpsilon.Size = new System.Drawing.Size(58, 20);
            this.numericUpDownGuidedMaskEpsilon.TabIndex = 21;
            this.numericUpDownGuidedMaskEpsilon.Value = new decimal(new int[] { 300, 0, 0, 0 });
            this.numericUpDownGuidedMaskEpsilon.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // labelGuidedMaskEpsilon
            // 
            this.labelGuidedMaskEpsilon.AutoSize = true;
            this.labelGuidedMaskEpsilon.Location = new System.Drawing.Point(8, 349);
            this.labelGuidedMaskEpsilon.Name = "labelGuidedMaskEpsilon";
            this.labelGuidedMaskEpsilon.Size = new System.Drawing.Size(35, 13);
            this.labelGuidedMaskEpsilon.TabIndex = 20;
            this.labelGuidedMaskEpsilon.Text = "Edge:";
            // 
            // numericUpDownGuidedMaskAmount
            // 
            this.numericUpDownGuidedMaskAmount.Enabled = false;
            this.numericUpDownGuidedMaskAmount.Location = new System.Drawing.Point(64, 321);
            this.numericUpDownGuidedMaskAmount.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            this.numericUpDownGuidedMaskAmount.Name = "numericUpDownGuidedMaskAmount";
            this.numericUpDownGuidedMaskAmount.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownGuidedMaskAmount.TabIndex = 19;
            this.numericUpDownGuidedMaskAmount.Value = new decimal(new int[] { 40, 0, 0, 0 });
            this.numericUpDownGuidedMaskAmount.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // labelGuidedMaskAmount
            // 
            this.labelGuidedMaskAmount.AutoSize = true;
            this.labelGuidedMaskAmount.Location = new System.Drawing.Point(8, 323);
            this.labelGuidedMaskAmount.Name = "labelGuidedMaskAmount";
            this.labelGuidedMaskAmount.Size = new System.Drawing.Size(50, 13);
            this.labelGuidedMaskAmount.TabIndex = 18;
            this.labelGuidedMaskAmount.Text = "Strength:";
            // 
            // numericUpDownGuidedMaskRadius
            // 
            this.numericUpDownGuidedMaskRadius.Enabled = false;
            this.numericUpDownGuidedMaskRadius.Location = new System.Drawing.Point(64, 295);
            this.numericUpDownGuidedMaskRadius.Maximum = new decimal(new int[] { 30, 0, 0, 0 });
            this.numericUpDownGuidedMaskRadius.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericUpDownGuidedMaskRadius.Name = "numericUpDownGuidedMaskRadius";
            this.numericUpDownGuidedMaskRadius.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownGuidedMaskRadius.TabIndex = 17;
            this.numericUpDownGuidedMaskRadius.Value = new decimal(new int[] { 7, 0, 0, 0 });
            this.numericUpDownGuidedMaskRadius.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // labelGuidedMaskRadius
            // 
            this.labelGuidedMaskRadius.AutoSize = true;
            this.labelGuidedMaskRadius.Location = new System.Drawing.Point(8, 297);
            this.labelGuidedMaskRadius.Name = "labelGuidedMaskRadius";
            this.labelGuidedMaskRadius.Size = new System.Drawing.Size(38, 13);
            this.labelGuidedMaskRadius.TabIndex = 16;
            this.labelGuidedMaskRadius.Text = "Effect:";
            // 
            // checkBoxApplyGuidedMask
            // 
            this.checkBoxApplyGuidedMask.AutoSize = true;
            this.checkBoxApplyGuidedMask.Enabled = false;
            this.checkBoxApplyGuidedMask.Location = new System.Drawing.Point(9, 272);
            this.checkBoxApplyGuidedMask.Name = "checkBoxApplyGuidedMask";
            this.checkBoxApplyGuidedMask.Size = new System.Drawing.Size(154, 17);
            this.checkBoxApplyGuidedMask.TabIndex = 15;
            this.checkBoxApplyGuidedMask.Text = "Apply Sharpening (Modern)";
            this.checkBoxApplyGuidedMask.UseVisualStyleBackColor = true;
            this.checkBoxApplyGuidedMask.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // checkBoxApplyPostMedian
            // 
            this.checkBoxApplyPostMedian.AutoSize = true;
            this.checkBoxApplyPostMedian.Enabled = false;
            this.checkBoxApplyPostMedian.Location = new System.Drawing.Point(9, 373);
            this.checkBoxApplyPostMedian.Name = "checkBoxApplyPostMedian";
            this.checkBoxApplyPostMedian.Size = new System.Drawing.Size(129, 17);
            this.checkBoxApplyPostMedian.TabIndex = 22;
            this.checkBoxApplyPostMedian.Text = "Apply Post Smoothing";
            this.checkBoxApplyPostMedian.UseVisualStyleBackColor = true;
            this.checkBoxApplyPostMedian.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // labelPostMedianRadius
            // 
            this.labelPostMedianRadius.AutoSize = true;
            this.labelPostMedianRadius.Location = new System.Drawing.Point(8, 398);
            this.labelPostMedianRadius.Name = "labelPostMedianRadius";
            this.labelPostMedianRadius.Size = new System.Drawing.Size(50, 13);
            this.labelPostMedianRadius.TabIndex = 23;
            this.labelPostMedianRadius.Text = "Strength:";
            // 
            // numericUpDownPostMedianRadius
            // 
            this.numericUpDownPostMedianRadius.Enabled = false;
            this.numericUpDownPostMedianRadius.Location = new System.Drawing.Point(64, 396);
            this.numericUpDownPostMedianRadius.Maximum = new decimal(new int[] { 9, 0, 0, 0 });
            this.numericUpDownPostMedianRadius.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericUpDownPostMedianRadius.Name = "numericUpDownPostMedianRadius";
            this.numericUpDownPostMedianRadius.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownPostMedianRadius.TabIndex = 24;
            this.numericUpDownPostMedianRadius.Value = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericUpDownPostMedianRadius.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // numericUpDownUnsharpMaskAmount
            // 
            this.numericUpDownUnsharpMaskAmount.Enabled = false;
            this.numericUpDownUnsharpMaskAmount.Location = new System.Drawing.Point(62, 246);
            this.numericUpDownUnsharpMaskAmount.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            this.numericUpDownUnsharpMaskAmount.Name = "numericUpDownUnsharpMaskAmount";
            this.numericUpDownUnsharpMaskAmount.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownUnsharpMaskAmount.TabIndex = 14;
            this.numericUpDownUnsharpMaskAmount.Value = new decimal(new int[] { 20, 0, 0, 0 });
            this.numericUpDownUnsharpMaskAmount.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // labelUnsharpMaskAmount
            // 
            this.labelUnsharpMaskAmount.AutoSize = true;
            this.labelUnsharpMaskAmount.Location = new System.Drawing.Point(6, 248);
            this.labelUnsharpMaskAmount.Name = "labelUnsharpMaskAmount";
            this.labelUnsharpMaskAmount.Size = new System.Drawing.Size(50, 13);
            this.labelUnsharpMaskAmount.TabIndex = 13;
            this.labelUnsharpMaskAmount.Text = "Strength:";
            // 
            // checkBoxApplyPreMedian
            // 
            this.checkBoxApplyPreMedian.AutoSize = true;
            this.checkBoxApplyPreMedian.Enabled = false;
            this.checkBoxApplyPreMedian.Location = new System.Drawing.Point(7, 148);
            this.checkBoxApplyPreMedian.Name = "checkBoxApplyPreMedian";
            this.checkBoxApplyPreMedian.Size = new System.Drawing.Size(124, 17);
            this.checkBoxApplyPreMedian.TabIndex = 7;
            this.checkBoxApplyPreMedian.Text = "Apply Pre Smoothing";
            this.checkBoxApplyPreMedian.UseVisualStyleBackColor = true;
            this.checkBoxApplyPreMedian.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // labelPreMedianRadius
            // 
            this.labelPreMedianRadius.AutoSize = true;
            this.labelPreMedianRadius.Location = new System.Drawing.Point(6, 173);
            this.labelPreMedianRadius.Name = "labelPreMedianRadius";
            this.labelPreMedianRadius.Size = new System.Drawing.Size(50, 13);
            this.labelPreMedianRadius.TabIndex = 8;
            this.labelPreMedianRadius.Text = "Strength:";
            // 
            // numericUpDownUnsharpMaskRadius
            // 
            this.numericUpDownUnsharpMaskRadius.Enabled = false;
            this.numericUpDownUnsharpMaskRadius.Location = new System.Drawing.Point(62, 220);
            this.numericUpDownUnsharpMaskRadius.Maximum = new decimal(new int[] { 30, 0, 0, 0 });
            this.numericUpDownUnsharpMaskRadius.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericUpDownUnsharpMaskRadius.Name = "numericUpDownUnsharpMaskRadius";
            this.numericUpDownUnsharpMaskRadius.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownUnsharpMaskRadius.TabIndex = 12;
            this.numericUpDownUnsharpMaskRadius.Value = new decimal(new int[] { 15, 0, 0, 0 });
            this.numericUpDownUnsharpMaskRadius.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // numericUpDownPreMedianRadius
            // 
            this.numericUpDownPreMedianRadius.Enabled = false;
            this.numericUpDownPreMedianRadius.Location = new System.Drawing.Point(62, 171);
            this.numericUpDownPreMedianRadius.Maximum = new decimal(new int[] { 9, 0, 0, 0 });
            this.numericUpDownPreMedianRadius.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericUpDownPreMedianRadius.Name = "numericUpDownPreMedianRadius";
            this.numericUpDownPreMedianRadius.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownPreMedianRadius.TabIndex = 9;
            this.numericUpDownPreMedianRadius.Value = new decimal(new int[] { 3, 0, 0, 0 });
            this.numericUpDownPreMedianRadius.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // labelUnsharpMaskRadius
            // 
            this.labelUnsharpMaskRadius.AutoSize = true;
            this.labelUnsharpMaskRadius.Location = new System.Drawing.Point(6, 222);
            this.labelUnsharpMaskRadius.Name = "labelUnsharpMaskRadius";
            this.labelUnsharpMaskRadius.Size = new System.Drawing.Size(38, 13);
            this.labelUnsharpMaskRadius.TabIndex = 11;
            this.labelUnsharpMaskRadius.Text = "Effect:";
            // 
            // checkBoxApplyUnsharpMask
            // 
            this.checkBoxApplyUnsharpMask.AutoSize = true;
            this.checkBoxApplyUnsharpMask.Enabled = false;
            this.checkBoxApplyUnsharpMask.Location = new System.Drawing.Point(7, 197);
            this.checkBoxApplyUnsharpMask.Name = "checkBoxApplyUnsharpMask";
            this.checkBoxApplyUnsharpMask.Size = new System.Drawing.Size(151, 17);
            this.checkBoxApplyUnsharpMask.TabIndex = 10;
            this.checkBoxApplyUnsharpMask.Text = "Apply Sharpening (Classic)";
            this.checkBoxApplyUnsharpMask.UseVisualStyleBackColor = true;
            this.checkBoxApplyUnsharpMask.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // numericUpDownGamma
            // 
            this.numericUpDownGamma.Enabled = false;
            this.numericUpDownGamma.Location = new System.Drawing.Point(62, 122);
            this.numericUpDownGamma.Maximum = new decimal(new int[] { 500, 0, 0, 0 });
            this.numericUpDownGamma.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
            this.numericUpDownGamma.Name = "numericUpDownGamma";
            this.numericUpDownGamma.Size = new System.Drawing.Size(43, 20);
            this.numericUpDownGamma.TabIndex = 6;
            this.numericUpDownGamma.Value = new decimal(new int[] { 100, 0, 0, 0 });
            this.numericUpDownGamma.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
            // 
            // labelGamma
            // 
            this.labelGamma.AutoSize = true;
            this.labelGamma.Location = new System.Drawing.Point(6, 124);
            this.labelGamma.Name = "labelGamma";
            this.labelGamma.Size = new System.Drawing.Size(46, 13);
            this.labelGamma.TabIndex = 5;
            this.labelGamma.Text = "Gamma:";
            // 
            // checkBoxApplyGamma
            // 
            this.checkBoxApplyGamma.AutoSize = true;
            this.checkBoxApplyGamma.Enabled = false;
            this.checkBoxApplyGamma.Location = new System.Drawing.Point(7, 99);
            this.checkBoxApplyGamma.Name = "checkBoxApplyGamma";
            this.checkBoxApplyGamma.Size = new System.Drawing.Size(142, 17);
            this.checkBoxApplyGamma.TabIndex = 4;
            this.checkBoxApplyGamma.Text = "Apply Gamma Correction";
            this.checkBoxApplyGamma.UseVisualStyleBackColor = true;
            this.checkBoxApplyGamma.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // panelTools
            // 
            this.panelTools.Controls.Add(this.buttonDone);
            this.panelTools.Controls.Add(this.buttonSaveImage);
            this.panelTools.Controls.Add(this.buttonLoadImage);
            this.panelTools.Controls.Add(this.groupBoxAcquisitionFilters);
            this.panelTools.Dock = System.Windows.Forms.DockStyle.Left;
            this.panelTools.Location = new System.Drawing.Point(0, 0);
            this.panelTools.Name = "panelTools";
            this.panelTools.Size = new System.Drawing.Size(226, 729);
            this.panelTools.TabIndex = 13;
            // 
            // buttonDone
            // 
            this.buttonDone.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonDone.Location = new System.Drawing.Point(58, 694);
            this.buttonDone.Name = "buttonDone";
            this.buttonDone.Size = new System.Drawing.Size(75, 23);
            this.buttonDone.TabIndex = 0;
            this.buttonDone.Text = "Done";
            this.buttonDone.UseVisualStyleBackColor = true;
            this.buttonDone.Click += new System.EventHandler(this.buttonDone_Click);
            // 
            // buttonSaveImage
            // 
            this.buttonSaveImage.Location = new System.Drawing.Point(116, 451);
            this.buttonSaveImage.Name = "buttonSaveImage";
            this.buttonSaveImage.Size = new System.Drawing.Size(75, 23);
            this.buttonSaveImage.TabIndex = 3;
            this.buttonSaveImage.Text = "Save Image";
            this.buttonSaveImage.UseVisualStyleBackColor = true;
            this.buttonSaveImage.Click += new System.EventHandler(this.buttonSaveImage_Click);
            // 
            // buttonLoadImage
            // 
            this.buttonLoadImage.Location = new System.Drawing.Point(35, 451);
            this.buttonLoadImage.Name = "buttonLoadImage";
            this.buttonLoadImage.Size = new System.Drawing.Size(75, 23);
            this.buttonLoadImage.TabIndex = 2;
            this.buttonLoadImage.Text = "Load Image";
            this.buttonLoadImage.UseVisualStyleBackColor = true;
            this.buttonLoadImage.Click += new System.EventHandler(this.buttonLoadImage_Click);
            // 
            // panelImage
            // 
            this.panelImage.BackColor = System.Drawing.Color.Black;
            this.panelImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelImage.Location = new System.Drawing.Point(226, 0);
            this.panelImage.Name = "panelImage";
            this.panelImage.Size = new System.Drawing.Size(782, 729);
            this.panelImage.TabIndex = 14;
            this.panelImage.Paint += new System.Windows.Forms.PaintEventHandler(this.panelImage_Paint);
            // 
            // textBoxStatus
            // 
            this.textBoxStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.textBoxStatus.Location = new System.Drawing.Point(226, 709);
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.Size = new System.Drawing.Size(782, 20);
            this.textBoxStatus.TabIndex = 15;
            this.textBoxStatus.Text = "Ready";
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // FiltersPreviewDialog
            // 
            this.AcceptButton = this.buttonDone;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1008, 729);
            this.Controls.Add(this.textBoxStatus);
            this.Controls.Add(this.panelImage);
            this.Controls.Add(this.panelTools);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(640, 550);
            this.Name = "FiltersPreviewDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Acquisition Filters Preview";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FiltersPreviewDialog_FormClosing);
            this.Load += new System.EventHandler(this.FiltersPreviewDialog_Load);
            this.groupBoxAcquisitionFilters.ResumeLayout(false);
            this.groupBoxAcquisitionFilters.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGuidedMaskEpsilon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGuidedMaskAmount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGuidedMaskRadius)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPostMedianRadius)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownUnsharpMaskAmount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownUnsharpMaskRadius)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPreMedianRadius)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGamma)).EndInit();
            this.panelTools.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
