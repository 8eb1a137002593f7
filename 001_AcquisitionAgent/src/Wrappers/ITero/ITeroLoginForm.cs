/*
 * Modal WebView2 window that runs the iTero OAuth authorization-code login and hands the returned
 * code to the ITeroWrapper in iTeroWrapper, which must be set before the form is shown. Showing
 * the form starts WebView2 initialization. Its completion handler subscribes to SourceChanged and
 * navigates to the authorize URL, and each source change is checked for the redirect that carries
 * the code.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Acquisition_Agent.Wrappers.ITero;

public class ITeroLoginForm : Form
{
	private IContainer components;
	private Microsoft.Web.WebView2.WinForms.WebView2 webView2;

	public ITeroWrapper iTeroWrapper { get; set; }

	public ITeroLoginForm()
	{
		InitializeComponent();
	}

	private void ITeroLoginForm_Shown(object sender, EventArgs e)
	{
		webView2.EnsureCoreWebView2Async(null);
	}

	private void webView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
	{
		webView2.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
		// state=SmartImage is the marker the SourceChanged handler looks for to recognize the
		// redirect.
		string url = AgentSettings.iTeroOAuthBaseUrl +
			"/oauth2/authorize?client_id=" + AgentSettings.iTeroClientId +
			"&response_type=code&state=SmartImage&redirect_uri=" +
			AgentSettings.iTeroRedirectUri +
			"&loginPage=" + AgentSettings.iTeroLoginPage +
			"&scope=openid&prompt=login";
		webView2.CoreWebView2.Navigate(url);
	}

	private void CoreWebView2_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
	{
		try
		{
			string source = webView2.CoreWebView2.Source;
			if (!source.Contains("code=") || !source.Contains("state=SmartImage"))
			{
				// Not success URL, carry on!
				return;
			}
			// Takes exactly 36 characters after "code=", the length of a hyphenated GUID.
			string codeGuid = source.Substring(source.IndexOf("code=", StringComparison.Ordinal) + 5, 36);

			const int redirectTimeout = 30;
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(redirectTimeout));
			// Blocks for up to 30 seconds; on success the form closes, and on any failure a
			// message box appears and the form stays open.
			iTeroWrapper.AuthorizeCode(codeGuid, cts.Token).Wait(cts.Token);
			Close();
		}
		catch (Exception exc)
		{
			MessageBox.Show("Unable to authorize iTero user. Message: " + exc.Message);
		}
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
		webView2 = new Microsoft.Web.WebView2.WinForms.WebView2();
		((ISupportInitialize)webView2).BeginInit();
		SuspendLayout();
		// 
		// webView2
		// 
		webView2.AllowExternalDrop = true;
		webView2.CreationProperties = null;
		webView2.DefaultBackgroundColor = System.Drawing.Color.White;
		webView2.Dock = DockStyle.Fill;
		webView2.Location = new System.Drawing.Point(0, 0);
		webView2.Name = "webView2";
		webView2.Size = new System.Drawing.Size(984, 711);
		webView2.TabIndex = 0;
		webView2.ZoomFactor = 1D;
		webView2.CoreWebView2InitializationCompleted += webView2_CoreWebView2InitializationCompleted;
		// 
		// ITeroLoginForm
		// 
		AutoScaleMode = AutoScaleMode.None;
		ClientSize = new System.Drawing.Size(984, 711);
		Controls.Add(webView2);
		FormBorderStyle = FormBorderStyle.FixedToolWindow;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "ITeroLoginForm";
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "iTero Authorization";
		Shown += ITeroLoginForm_Shown;
		((ISupportInitialize)webView2).EndInit();
		ResumeLayout(false);
	}
}
