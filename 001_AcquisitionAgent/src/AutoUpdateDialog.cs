using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Acquisition_Agent.Properties;

namespace Acquisition_Agent
{
    /// <summary>
    /// Offers the update found at BaseUrl. Accepting downloads the installer from there and
    /// starts it.
    /// </summary>
    public class AutoUpdateDialog : Form
    {
        private const string InstallerFileName = "AcquisitionAgentSetup.exe";

        private Label labelBody;
        private Button buttonAccept;
        private Button buttonLater;

        public string BaseUrl { get; set; }

        public AutoUpdateDialog()
        {
            InitializeComponent();
        }

        private async void buttonAccept_Click(object sender, EventArgs e)
        {
            buttonAccept.Enabled = buttonLater.Enabled = false;
            UseWaitCursor = true;
            var installerPath = Path.Combine(Path.GetTempPath(), InstallerFileName);
            try
            {
                using (var webClient = new WebClient())
                {
                    await webClient.DownloadFileTaskAsync(BaseUrl + "/" + InstallerFileName, installerPath);
                }

                Program.Logger.LogInfo($"Starting update installer: {installerPath}");
                Process.Start(installerPath);
                Close();
            }
            catch (Exception ex)
            {
                Program.Logger.LogError("The update could not be downloaded or started.");
                Program.Logger.LogError(ex);
                MessageBox.Show(this, ex.Message, Resources.StringError);
                buttonAccept.Enabled = buttonLater.Enabled = true;
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private void buttonLater_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.labelBody = new System.Windows.Forms.Label();
            this.buttonAccept = new System.Windows.Forms.Button();
            this.buttonLater = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelBody
            // 
            this.labelBody.Location = new System.Drawing.Point(12, 12);
            this.labelBody.Name = "labelBody";
            this.labelBody.Size = new System.Drawing.Size(400, 130);
            // An INI value is one line, so the body writes its line breaks as \n.
            this.labelBody.Text = AgentSettings.AutoUpdateBody.Replace("\\n", "\n");
            // 
            // buttonAccept
            // 
            this.buttonAccept.AutoSize = true;
            this.buttonAccept.Location = new System.Drawing.Point(132, 150);
            this.buttonAccept.Name = "buttonAccept";
            this.buttonAccept.Size = new System.Drawing.Size(140, 25);
            this.buttonAccept.Text = AgentSettings.AutoUpdateButtonAccept;
            this.buttonAccept.Click += new System.EventHandler(this.buttonAccept_Click);
            // 
            // buttonLater
            // 
            this.buttonLater.AutoSize = true;
            this.buttonLater.Location = new System.Drawing.Point(282, 150);
            this.buttonLater.Name = "buttonLater";
            this.buttonLater.Size = new System.Drawing.Size(130, 25);
            this.buttonLater.Text = AgentSettings.AutoUpdateButtonLater;
            this.buttonLater.Click += new System.EventHandler(this.buttonLater_Click);
            // 
            // AutoUpdateDialog
            // 
            this.AcceptButton = this.buttonAccept;
            this.CancelButton = this.buttonLater;
            this.ClientSize = new System.Drawing.Size(424, 187);
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.buttonAccept);
            this.Controls.Add(this.buttonLater);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoUpdateDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = AgentSettings.AutoUpdateTitle;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
