/*
 * Supplies the provider-specific parts of an OAuth login dialog to OAuthSettingsDialogBase.
 * BuildAuthorizeUrl creates a PKCE verifier and challenge and returns the authorize URL, and
 * AuthorizeCodeAsync passes the returned code with that stored verifier to ThreeShapeWrapper.
 * Authorization checks and token clearing also go to ThreeShapeWrapper. The constructor hands the
 * designer's label and buttons to the base class, and the Load and Click handlers forward to the
 * base handlers. BuildAuthorizeUrl has to run before AuthorizeCodeAsync, since only it sets
 * _codeVerifier.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Acquisition_Agent.Wrappers.OAuth;

namespace Acquisition_Agent.Wrappers.ThreeShape
{
    public class ThreeShapeSettingsDialog : OAuthSettingsDialogBase
    {
        /// <summary>
        /// Scopes are joined with '+', which reads as a space in a URL query string; the value goes
        /// into the authorize URL as is.
        /// </summary>
        private const string Scope = "api" +
                                     "+openid" +
                                     "+profile" +
                                     "+offline_access" +
                                     "+api.cases.read" +
                                     "+api.media.download" +
                                     "+api.media.read" +
                                     "+api.workflow.init" +
                                     "+license.read";

        /// <summary>
        /// Verifier from the latest BuildAuthorizeUrl call; it is never put in the URL and goes
        /// only to the code exchange.
        /// </summary>
        private string _codeVerifier;

        private System.ComponentModel.IContainer components;
        private Button buttonDone;
        private Label labelStatus;
        private Button buttonLogIn;
        private Button buttonLogOut;

        /// <summary>
        /// InitializeComponent must run first, because the controls handed to the base class are
        /// created there.
        /// </summary>
        public ThreeShapeSettingsDialog()
        {
            InitializeComponent();

            LabelStatus = labelStatus;
            ButtonLogIn = buttonLogIn;
            ButtonLogOut = buttonLogOut;
        }

        protected override string GetProviderName() => "ThreeShape";

        /// <summary>
        /// Each call makes a new verifier and replaces any earlier one. The S256 challenge is also
        /// sent as the state value and is returned through appState.
        /// </summary>
        protected override string BuildAuthorizeUrl(out string appState)
        {
            _codeVerifier = OAuthPkceHelper.GenerateCodeVerifier();
            var code = OAuthPkceHelper.GenerateChallengeCode(_codeVerifier);

            appState = code;

            return
                $"{AgentSettings.ThreeShapeOAuthBaseUrl}/connect/authorize" +
                $"?client_id={AgentSettings.ThreeShapeClientId}" +
                "&response_type=code" +
                $"&scope={Scope}" +
                $"&redirect_uri={AgentSettings.ThreeShapeOAuthRedirectUri}" +
                $"&code_challenge={code}" +
                "&code_challenge_method=S256" +
                $"&state={code}" +
                "&response_mode=query";
        }

        /// <summary>
        /// appState is not used here; the exchange relies on the verifier kept from the latest
        /// BuildAuthorizeUrl.
        /// </summary>
        protected override async Task AuthorizeCodeAsync(
            string authorizationCode,
            string appState,
            CancellationToken cancellationToken)
        {
            await ThreeShapeWrapper.AuthorizeCode(
                authorizationCode,
                _codeVerifier,
                cancellationToken);
        }

        protected override async Task<bool> IsAuthorizedAsync(
            CancellationToken cancellationToken)
        {
            return await ThreeShapeWrapper.IsAuthorized(cancellationToken);
        }

        protected override void ClearTokens()
        {
            ThreeShapeWrapper.ClearTokens();
        }

        private void ThreeShapeSettingsDialog_Load(object sender, System.EventArgs e)
        {
            OnFormLoaded();
        }

        private void buttonLogIn_Click(object sender, System.EventArgs e)
        {
            OnLoginButtonClick(sender, e);
        }

        private void buttonLogOut_Click(object sender, System.EventArgs e)
        {
            OnLogoutButtonClick(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Log In and Log Out start disabled. Done closes the dialog with DialogResult.OK and is
        /// the accept button, so Enter also closes it.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonDone = new Button();
            this.labelStatus = new Label();
            this.buttonLogIn = new Button();
            this.buttonLogOut = new Button();
            this.SuspendLayout();
            //
            // buttonDone
            //
            this.buttonDone.DialogResult = DialogResult.OK;
            this.buttonDone.Location = new System.Drawing.Point(52, 104);
            this.buttonDone.Name = "buttonDone";
            this.buttonDone.Size = new System.Drawing.Size(75, 23);
            this.buttonDone.TabIndex = 7;
            this.buttonDone.Text = "Done";
            this.buttonDone.UseVisualStyleBackColor = true;
            //
            // labelStatus
            //
            this.labelStatus.Location = new System.Drawing.Point(12, 9);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(156, 52);
            this.labelStatus.TabIndex = 8;
            this.labelStatus.Text = "Status:";
            //
            // buttonLogIn
            //
            this.buttonLogIn.Enabled = false;
            this.buttonLogIn.Location = new System.Drawing.Point(12, 64);
            this.buttonLogIn.Name = "buttonLogIn";
            this.buttonLogIn.Size = new System.Drawing.Size(75, 23);
            this.buttonLogIn.TabIndex = 9;
            this.buttonLogIn.Text = "Log In";
            this.buttonLogIn.UseVisualStyleBackColor = true;
            this.buttonLogIn.Click += new System.EventHandler(this.buttonLogIn_Click);
            //
            // buttonLogOut
            //
            this.buttonLogOut.Enabled = false;
            this.buttonLogOut.Location = new System.Drawing.Point(93, 64);
            this.buttonLogOut.Name = "buttonLogOut";
            this.buttonLogOut.Size = new System.Drawing.Size(75, 23);
            this.buttonLogOut.TabIndex = 10;
            this.buttonLogOut.Text = "Log Out";
            this.buttonLogOut.UseVisualStyleBackColor = true;
            this.buttonLogOut.Click += new System.EventHandler(this.buttonLogOut_Click);
            //
            // ThreeShapeSettingsDialog
            //
            this.AcceptButton = this.buttonDone;
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(181, 135);
            this.Controls.Add(this.buttonLogOut);
            this.Controls.Add(this.buttonLogIn);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.buttonDone);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ThreeShapeSettingsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "3Shape Settings";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ThreeShapeSettingsDialog_Load);
            this.ResumeLayout(false);
        }
    }
}
