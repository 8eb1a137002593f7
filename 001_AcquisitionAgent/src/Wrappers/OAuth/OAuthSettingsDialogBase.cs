/*
 * Supplies shared login, logout and status handling for provider-specific OAuth settings forms. A
 * derived form overrides the five virtual hooks, whose defaults throw NotImplementedException, and
 * assigns the label and both buttons. Nothing here calls OnFormLoaded or attaches the click
 * handlers, so the derived form wires them. Load and logout end in UpdateAuthStatus. Login shows a
 * LoginForm, exchanges the returned code through AuthorizeCodeAsync, then refreshes status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Acquisition_Agent.Wrappers.OAuth
{
    public class OAuthSettingsDialogBase : Form
    {
        /// <summary>
        /// Each background call gets its own token with this timeout. A hook that never observes
        /// its token can run past five seconds without a time-out being reported.
        /// </summary>
        private readonly TimeSpan _authTimeout = TimeSpan.FromSeconds(5);

        protected Label LabelStatus { get; set; }

        protected Button ButtonLogIn { get; set; }

        protected Button ButtonLogOut { get; set; }

        protected virtual string GetProviderName() => throw new NotImplementedException("GetProviderName must be overridden in derived class.");

        protected virtual string BuildAuthorizeUrl(out string appState) => throw new NotImplementedException("BuildAuthorizeUrl must be overridden in derived class.");

        protected virtual Task AuthorizeCodeAsync(string authorizationCode, string appState, CancellationToken cancellationToken) => throw new NotImplementedException("AuthorizeCodeAsync must be overridden in derived class.");

        protected virtual Task<bool> IsAuthorizedAsync(CancellationToken cancellationToken) => throw new NotImplementedException("IsAuthorizedAsync must be overridden in derived class.");

        protected virtual void ClearTokens() => throw new NotImplementedException("ClearTokens must be overridden in derived class.");

        protected void OnFormLoaded()
        {
            Program.Logger.LogDebug(GetProviderName() + "SettingsDialog loaded.");

            UpdateAuthStatus();
        }

        protected void OnLoginButtonClick(object sender, EventArgs e)
        {
            Program.Logger.LogDebug("Log in button click.");
            LabelStatus.Text = "Status: Authorizing...";
            ButtonLogIn.Enabled = false;
            ButtonLogOut.Enabled = false;

            string code, appState;
            // Object initializers run in order, so BuildAuthorizeUrl sets appState before AppState
            // reads it. The same appState is later passed to AuthorizeCodeAsync.
            using (var dialog = new LoginForm { AuthorizeUrl = BuildAuthorizeUrl(out appState), AppState = appState })
            {
                dialog.ShowDialog(this);
                code = dialog.AuthorizationCode;
            }

            Program.Logger.LogDebug("Authorizing OAuth code.");
            var cts = new CancellationTokenSource(_authTimeout);
            // On success, the continuation reruns the status check. On time-out or error, it
            // re-enables only ButtonLogIn and leaves ButtonLogOut disabled.
            Task.Run(async () => await AuthorizeCodeAsync(code, appState, cts.Token), cts.Token)
                .ContinueWith(
                    task =>
                    {
                        // The token source is disposed here, after the task has finished, because
                        // the running hook may still use its token until then.
                        cts.Dispose();
                        if (task.IsCanceled)
                        {
                            Program.Logger.LogDebug("Authorize code task time out.");
                            LabelStatus.Text = "Status: Authorization time out!";
                            ButtonLogIn.Enabled = true;
                            return;
                        }

                        if (task.IsFaulted)
                        {
                            Program.Logger.LogError($"Authorize code task error: {task.Exception?.GetBaseException()}");
                            LabelStatus.Text = "Status: Authorization error: " + task.Exception?.Message;
                            ButtonLogIn.Enabled = true;
                            return;
                        }

                        UpdateAuthStatus();
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected void OnLogoutButtonClick(object sender, EventArgs e)
        {
            Program.Logger.LogDebug("Log out button click.");

            ClearTokens();
            UpdateAuthStatus();
        }

        /// <summary>
        /// Disables both buttons while checking, then enables exactly one based on the result. Log
        /// out is enabled when authorized; Log in is enabled otherwise, including after a time-out
        /// or error.
        /// </summary>
        private void UpdateAuthStatus()
        {
            Program.Logger.LogDebug("Updating authorization status.");
            LabelStatus.Text = "Status: Checking authorization...";
            ButtonLogIn.Enabled = false;
            ButtonLogOut.Enabled = false;

            var cts = new CancellationTokenSource(_authTimeout);
            Task.Run(() => IsAuthorizedAsync(cts.Token), cts.Token)
                .ContinueWith(
                    task =>
                    {
                        cts.Dispose();
                        if (task.IsCanceled)
                        {
                            Program.Logger.LogDebug("Authorize status task time out.");
                            LabelStatus.Text = "Status: Authorization check time out!";
                            ButtonLogIn.Enabled = true;
                            ButtonLogOut.Enabled = false;
                            return;
                        }

                        if (task.IsFaulted)
                        {
                            Program.Logger.LogError("Authorize status task error: " + task.Exception?.Message);
                            LabelStatus.Text = "Status: Authorization check error: " + task.Exception?.Message;
                            ButtonLogIn.Enabled = true;
                            ButtonLogOut.Enabled = false;
                            return;
                        }

                        var isAuthorized = task.Result;
                        Program.Logger.LogError($"Authorize status task complete. IsAuthorized: {isAuthorized}");
                        LabelStatus.Text = isAuthorized ? "Status: Authorized" : "Status: Unauthorized";
                        ButtonLogIn.Enabled = !isAuthorized;
                        ButtonLogOut.Enabled = isAuthorized;
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
