/*
 * Hosts an embedded browser that runs an OAuth authorization step and captures the returned code.
 * The caller sets AuthorizeUrl and AppState and shows the form. Once shown, it starts the WebView2
 * runtime and, on success, navigates to AuthorizeUrl. It then inspects every address change until
 * one carries a code parameter whose state equals AppState. That code lands in AuthorizationCode
 * and the form closes; if initialization fails or the window is closed earlier, AuthorizationCode
 * stays null.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web;

using Microsoft.Web.WebView2.Core;

namespace Acquisition_Agent.Wrappers.OAuth
{
	public class LoginForm : Form
	{
		private IContainer components;
		private Microsoft.Web.WebView2.WinForms.WebView2 webView2;

		public string AuthorizeUrl { get; set; }
		public string AppState { get; set; }
		public string AuthorizationCode { get; private set; }

		public LoginForm()
		{
			InitializeComponent();
		}

		private void LoginForm_Shown(object sender, EventArgs e)
		{
			Program.Logger.LogDebug("LoginForm shown. AuthorizeUrl: " + this.AuthorizeUrl + " AppState: " + this.AppState);
			webView2.EnsureCoreWebView2Async(null);
		}

		private void webView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
		{
			if (!e.IsSuccess)
			{
				Program.Logger.LogDebug("LoginForm WebView2 initialization failed: " + e.InitializationException);
				// Closing here leaves AuthorizationCode null.
				this.Close();
				return;
			}
			Program.Logger.LogDebug("LoginForm WebView2 initialized.");
			webView2.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
			webView2.CoreWebView2.Navigate(this.AuthorizeUrl);
		}

		private void CoreWebView2_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
		{
			Program.Logger.LogDebug("WebView2 Source Changed: " + webView2.CoreWebView2.Source);

			// For example "cb?code=abc&state=s1" splits into the path and "code=abc&state=s1";
			// only the text between the first '?' and any second '?' is parsed.
			string[] result = webView2.CoreWebView2.Source.Split('?');

			// First half of result should be website path, second half should be URL parameters
			if (result.Length < 2)
			{
				return;
			}

			// Parse URL parameters
			NameValueCollection parameters = HttpUtility.ParseQueryString(result[1]);

			// Should have some sort of code if the login was successful
			if (parameters["code"] == null)
			{
				return;
			}

			if (parameters["state"] == null || parameters["state"] != this.AppState)
			{
				return;
			}

			this.AuthorizationCode = parameters["code"];
			Program.Logger.LogDebug("LoginForm closing. AuthorizationCode received.");
			this.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.webView2 = new Microsoft.Web.WebView2.WinForms.WebView2();
			((System.ComponentModel.ISupportInitialize)(this.webView2)).BeginInit();
			this.SuspendLayout();
			// 
			// webView2
			// 
			this.webView2.AllowExternalDrop = true;
			this.webView2.CreationProperties = null;
			this.webView2.DefaultBackgroundColor = System.Drawing.Color.White;
			this.webView2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webView2.Location = new System.Drawing.Point(0, 0);
			this.webView2.Name = "webView2";
			this.webView2.Size = new System.Drawing.Size(984, 711);
			this.webView2.TabIndex = 0;
			this.webView2.ZoomFactor = 1D;
			this.webView2.CoreWebView2InitializationCompleted += new System.EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs>(this.webView2_CoreWebView2InitializationCompleted);
			// 
			// LoginForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(984, 711);
			this.Controls.Add(this.webView2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LoginForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Authorization";
			this.TopMost = true;
			this.Shown += new System.EventHandler(this.LoginForm_Shown);
			((System.ComponentModel.ISupportInitialize)(this.webView2)).EndInit();
			this.ResumeLayout(false);

		}
	}
}
