// Stand-in for the WebView2 browser (Microsoft.Web.WebView2), built where its runtime is missing: it
// exists only on Windows, where the real package is used. A plain control that loads the address over
// HTTP, shows the document's text and raises the navigation events that CosmosWindow handles. The
// events of what it can't do (page messages, pop-ups, external schemes, downloads, permissions,
// process failures) exist and are never raised.
#pragma warning disable CS0067 // the events of what the stand-in can't do are never raised
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {

    public class WebView2 : Control {
        double zoomFactor = 1.0;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler ZoomFactorChanged;

        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black; }
        }

        public double ZoomFactor {
            get { return zoomFactor; }
            set { zoomFactor = value; Invalidate(); ZoomFactorChanged?.Invoke(this, EventArgs.Empty); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            using (Font font = new Font(Font.FontFamily, Font.Size * (float)zoomFactor)) {
                TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core {

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language,
            string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount) { }
    }

    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options) {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsReputationCheckingRequired { get; set; }
    }

    public class CoreWebView2 {
        readonly Control view;
        string source;

        internal CoreWebView2(Control view) {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            source = uri;
            CoreWebView2NavigationCompletedEventArgs completed = new CoreWebView2NavigationCompletedEventArgs();
            try {
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) {
                    string html = await client.DownloadStringTaskAsync(uri);
                    // The document's text: tags dropped, entities decoded, white space folded.
                    view.Text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();
                }
                completed.IsSuccess = true;
            }
            catch (WebException ex) {
                view.Text = ex.Message;
                completed.WebErrorStatus = ErrorStatus(ex.Status);
            }
            NavigationCompleted?.Invoke(this, completed);
        }

        public void Reload() {
            if (source != null) Navigate(source);
        }

        static CoreWebView2WebErrorStatus ErrorStatus(WebExceptionStatus status) {
            switch (status) {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.RequestCanceled: return CoreWebView2WebErrorStatus.ConnectionAborted;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }

    public enum CoreWebView2WebErrorStatus {
        Unknown, Timeout, ServerUnreachable, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2DownloadOperation {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return null; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }
}
