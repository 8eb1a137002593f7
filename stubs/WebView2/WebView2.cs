// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms/Core): it renders nothing; Navigate fetches the
// page with HttpClient, follows redirects itself and raises SourceChanged for each address, so a sign-in form sees
// the redirect that carries its code.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
    }

    public class CoreWebView2CreationProperties
    {
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
        public Exception InitializationException => null;
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private const int MaxRedirects = 20;
        private readonly Control _host;

        internal CoreWebView2(Control host)
        {
            _host = host;
        }

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;

        public async void Navigate(string uri)
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    for (var hop = 0; hop <= MaxRedirects && uri != null && !_host.IsDisposed; hop++)
                    {
                        Source = uri;
                        SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                        if (_host.IsDisposed)
                            return;

                        using (var response = await client.GetAsync(uri))
                        {
                            var location = response.Headers.Location;
                            uri = (int)response.StatusCode / 100 == 3 && location != null ? new Uri(new Uri(uri), location).ToString() : null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A page that cannot be fetched ends the navigation, as a browser's error page would.
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        public bool AllowExternalDrop { get; set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public double ZoomFactor { get; set; } = 1;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null)
                return;

            // Like the real control, initialization completes after the call returns.
            await Task.Yield();
            CoreWebView2 = new CoreWebView2(this);
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
