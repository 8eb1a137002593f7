/*
 * OAuth settings dialog for Medit that gives the base class a provider name, an authorize URL,
 * code exchange, an authorization check and token clearing; the last three delegate to
 * MeditWrapper. The load event and the Log In and Log Out clicks are forwarded unchanged to the
 * base handlers, which work through the status label and buttons handed over in the constructor.
 * Done closes the dialog with DialogResult.OK and is also the Enter-key button.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Acquisition_Agent.Wrappers.OAuth;

namespace Acquisition_Agent.Wrappers.Medit
{
    public class MeditSettingsDialog : OAuthSettingsDialogBase
    {
        /// <summary>
        /// Sent both in the authorize URL and to MeditWrapper.AuthorizeCode, so the two requests
        /// use the same scope.
        /// </summary>
        private const string Scope = "USER CASE FILE";

        private string? _appState;

        private System.ComponentModel.IContainer components;
        private Button buttonDone;
        private Label labelStatus;
        private Button buttonLogIn;
        private Button buttonLogOut;

        public MeditSettingsDialog()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the designer fields are null until it runs.
            LabelStatus = labelStatus;
            ButtonLogIn = buttonLogIn;
            ButtonLogOut = buttonLogOut;
        }

        protected override string GetProviderName()
            => "Medit";

        protected override string BuildAuthorizeUrl(out string appState)
        {
            // Each call makes a fresh GUID that replaces any earlier value. It is returned through
            // appState and also embedded as the state parameter.
            _appState = Guid.NewGuid().ToString();
            appState = _appState;
            return $"{AgentSettings.MeditOAuthBaseUrl}/oauth/authorize" +
                $"?client_id={AgentSettings.MeditClientId}" +
                $"&response_type=code" +
                $"&redirect_uri={AgentSettings.MeditOAuthRedirectUri}" +
                $"&scope={Scope}" +
                $"&state={_appState}";
        }

        protected override async Task AuthorizeCodeAsync(
            string authorizationCode,
            string appState,
            CancellationToken cancellationToken)
            => await MeditWrapper.AuthorizeCode(authorizationCode, appState, Scope, cancellationToken);

        protected override async Task<bool> IsAuthorizedAsync(CancellationToken cancellationToken)
            => await MeditWrapper.IsAuthorized(cancellationToken);

        protected override void ClearTokens()
            => MeditWrapper.ClearTokens();

        private void MeditSettingsDialog_Load(object sender, EventArgs e)
        {
            OnFormLoaded();
        }

        private void buttonLogIn_Click(object sender, EventArgs e)
        {
            OnLoginButtonClick(sender, e);
        }

        private void buttonLogOut_Click(object sender, EventArgs e)
        {
            OnLogoutButtonClick(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            buttonDone = new Button();
            labelStatus = new Label();
            buttonLogIn = new Button();
            buttonLogOut = new Button();
            SuspendLayout();
            // 
            // buttonDone
            // 
            buttonDone.DialogResult = DialogResult.OK;
            buttonDone.Location = new System.Drawing.Point(52, 104);
            buttonDone.Name = "buttonDone";
            buttonDone.Size = new System.Drawing.Size(75, 23);
            buttonDone.TabIndex = 7;
            buttonDone.Text = "Done";
            buttonDone.UseVisualStyleBackColor = true;
            // 
            // labelStatus
            // 
            labelStatus.Location = new System.Drawing.Point(12, 9);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new System.Drawing.Size(156, 52);
            labelStatus.TabIndex = 8;
            labelStatus.Text = "Status:";
            // 
            // buttonLogIn
            // 
            buttonLogIn.Enabled = false;
            buttonLogIn.Location = new System.Drawing.Point(12, 64);
            buttonLogIn.Name = "buttonLogIn";
            buttonLogIn.Size = new System.Drawing.Size(75, 23);
            buttonLogIn.TabIndex = 9;
            buttonLogIn.Text = "Log In";
            buttonLogIn.UseVisualStyleBackColor = true;
            buttonLogIn.Click += buttonLogIn_Click;
            // 
            // buttonLogOut
            // 
            buttonLogOut.Enabled = false;
            buttonLogOut.Location = new System.Drawing.Point(93, 64);
            buttonLogOut.Name = "buttonLogOut";
            buttonLogOut.Size = new System.Drawing.Size(75, 23);
            buttonLogOut.TabIndex = 10;
            buttonLogOut.Text = "Log Out";
            buttonLogOut.UseVisualStyleBackColor = true;
            buttonLogOut.Click += buttonLogOut_Click;
            // 
            // MeditSettingsDialog
            // 
            AcceptButton = buttonDone;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(181, 135);
            Controls.Add(buttonLogOut);
            Controls.Add(buttonLogIn);
            Controls.Add(labelStatus);
            Controls.Add(buttonDone);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MeditSettingsDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Medit Settings";
            TopMost = true;
            Load += MeditSettingsDialog_Load;
            ResumeLayout(false);
        }
    }
}
