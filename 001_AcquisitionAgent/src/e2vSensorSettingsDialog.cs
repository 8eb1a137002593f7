using System;
using System.Windows.Forms;

namespace Acquisition_Agent
{
    /// <summary>
    /// Edits the e2v sensor settings for both sensor sizes. OK stores them in AgentSettings; the
    /// INI file is written when the preferences are saved.
    /// </summary>
    public class e2vSensorSettingsDialog : Form
    {
        private TableLayoutPanel tableLayoutPanel;
        private CheckBox checkBoxSizeOneBinning;
        private CheckBox checkBoxSizeTwoBinning;
        private NumericUpDown numericUpDownSizeOneGain;
        private NumericUpDown numericUpDownSizeTwoGain;
        private NumericUpDown numericUpDownSizeOneIntegrationTime;
        private NumericUpDown numericUpDownSizeTwoIntegrationTime;
        private NumericUpDown numericUpDownSizeOneTriggeringLevel;
        private NumericUpDown numericUpDownSizeTwoTriggeringLevel;
        private NumericUpDown numericUpDownSizeOneGamma;
        private NumericUpDown numericUpDownSizeTwoGamma;
        private CheckBox checkBoxSizeTwoRotate180;
        private CheckBox checkBoxDoNotUseCalibration;

        public e2vSensorSettingsDialog()
        {
            InitializeComponent();

            checkBoxSizeOneBinning.Checked = AgentSettings.e2vSizeOneSensorBinning;
            checkBoxSizeTwoBinning.Checked = AgentSettings.e2vSizeTwoSensorBinning;
            numericUpDownSizeOneGain.Value = AgentSettings.e2vSizeOneSensorGain;
            numericUpDownSizeTwoGain.Value = AgentSettings.e2vSizeTwoSensorGain;
            numericUpDownSizeOneIntegrationTime.Value = AgentSettings.e2vSizeOneSensorIntegrationTime;
            numericUpDownSizeTwoIntegrationTime.Value = AgentSettings.e2vSizeTwoSensorIntegrationTime;
            numericUpDownSizeOneTriggeringLevel.Value = AgentSettings.e2vSizeOneTriggeringLevel;
            numericUpDownSizeTwoTriggeringLevel.Value = AgentSettings.e2vSizeTwoTriggeringLevel;
            numericUpDownSizeOneGamma.Value = AgentSettings.e2vSizeOneSensorGamma;
            numericUpDownSizeTwoGamma.Value = AgentSettings.e2vSizeTwoSensorGamma;
            checkBoxSizeTwoRotate180.Checked = AgentSettings.e2vSizeTwoRotate180;
            checkBoxDoNotUseCalibration.Checked = AgentSettings.e2vDoNotUseCalibration;
        }

        private void InitializeComponent()
        {
            tableLayoutPanel = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Top, Padding = new Padding(8) };
            checkBoxSizeOneBinning = new CheckBox();
            checkBoxSizeTwoBinning = new CheckBox();
            numericUpDownSizeOneGain = new NumericUpDown();
            numericUpDownSizeTwoGain = new NumericUpDown();
            numericUpDownSizeOneIntegrationTime = new NumericUpDown();
            numericUpDownSizeTwoIntegrationTime = new NumericUpDown();
            numericUpDownSizeOneTriggeringLevel = new NumericUpDown();
            numericUpDownSizeTwoTriggeringLevel = new NumericUpDown();
            numericUpDownSizeOneGamma = new NumericUpDown();
            numericUpDownSizeTwoGamma = new NumericUpDown();
            checkBoxSizeTwoRotate180 = new CheckBox { AutoSize = true, Text = "Rotate Size 2 images 180°" };
            checkBoxDoNotUseCalibration = new CheckBox { AutoSize = true, Text = "Do not use calibration" };

            AddRow(new Label(), new Label { Text = "Size 1" }, new Label { Text = "Size 2" });
            AddRow(new Label { Text = "Binning" }, checkBoxSizeOneBinning, checkBoxSizeTwoBinning);
            AddRow(new Label { Text = "Gain" }, numericUpDownSizeOneGain, numericUpDownSizeTwoGain);
            AddRow(new Label { Text = "Integration Time" }, numericUpDownSizeOneIntegrationTime, numericUpDownSizeTwoIntegrationTime);
            AddRow(new Label { Text = "Triggering Level" }, numericUpDownSizeOneTriggeringLevel, numericUpDownSizeTwoTriggeringLevel);
            AddRow(new Label { Text = "Gamma" }, numericUpDownSizeOneGamma, numericUpDownSizeTwoGamma);
            tableLayoutPanel.Controls.Add(checkBoxSizeTwoRotate180);
            tableLayoutPanel.SetColumnSpan(checkBoxSizeTwoRotate180, 3);
            tableLayoutPanel.Controls.Add(checkBoxDoNotUseCalibration);
            tableLayoutPanel.SetColumnSpan(checkBoxDoNotUseCalibration, 3);

            var buttonOk = new Button { DialogResult = DialogResult.OK, Text = "OK" };
            var buttonCancel = new Button { DialogResult = DialogResult.Cancel, Text = "Cancel" };
            buttonOk.Click += buttonOk_Click;
            var panelButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            panelButtons.Controls.Add(buttonCancel);
            panelButtons.Controls.Add(buttonOk);

            Controls.Add(tableLayoutPanel);
            Controls.Add(panelButtons);
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(370, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "e2v Sensor Settings";
        }

        private void AddRow(Control label, Control sizeOne, Control sizeTwo)
        {
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            // The values are integers; the range is left wide so any stored value can be shown.
            if (sizeOne is NumericUpDown one && sizeTwo is NumericUpDown two)
                one.Maximum = two.Maximum = 100000;

            tableLayoutPanel.Controls.AddRange(new[] { label, sizeOne, sizeTwo });
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            AgentSettings.e2vSizeOneSensorBinning = checkBoxSizeOneBinning.Checked;
            AgentSettings.e2vSizeTwoSensorBinning = checkBoxSizeTwoBinning.Checked;
            AgentSettings.e2vSizeOneSensorGain = (int)numericUpDownSizeOneGain.Value;
            AgentSettings.e2vSizeTwoSensorGain = (int)numericUpDownSizeTwoGain.Value;
            AgentSettings.e2vSizeOneSensorIntegrationTime = (int)numericUpDownSizeOneIntegrationTime.Value;
            AgentSettings.e2vSizeTwoSensorIntegrationTime = (int)numericUpDownSizeTwoIntegrationTime.Value;
            AgentSettings.e2vSizeOneTriggeringLevel = (int)numericUpDownSizeOneTriggeringLevel.Value;
            AgentSettings.e2vSizeTwoTriggeringLevel = (int)numericUpDownSizeTwoTriggeringLevel.Value;
            AgentSettings.e2vSizeOneSensorGamma = (int)numericUpDownSizeOneGamma.Value;
            AgentSettings.e2vSizeTwoSensorGamma = (int)numericUpDownSizeTwoGamma.Value;
            AgentSettings.e2vSizeTwoRotate180 = checkBoxSizeTwoRotate180.Checked;
            AgentSettings.e2vDoNotUseCalibration = checkBoxDoNotUseCalibration.Checked;
        }
    }
}
