/*
 * Shows a web app inside a WinForms window built on WebView2, and keeps that window's size, zoom,
 * theme and language between runs in desktop-window.json. The constructor sizes and colors the
 * form from defaults and saved state. Loading the form starts WebView2 with its own data folder,
 * and its event handlers keep in-app navigation inside the window and send other web addresses to
 * the default browser. Messages from the page switch the theme or language or ask for attention.
 * Closing the window writes the state back. A startup failure is stored in Failure and closes the
 * window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Management;

/// <summary>
/// Carries no message or data of its own, so only its type tells it apart from other exceptions.
/// </summary>
internal sealed class Declined : Exception {
}

internal sealed class CosmosWindow : Form {

    const int WM_DPICHANGED = 0x02E0;
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO info);
    /// <summary>
    /// Base address of the app: navigation checks compare against it, and "/" is appended when
    /// loading.
    /// </summary>
    readonly string url;
    readonly string stateFile;
    readonly string dataFolder;
    bool dark;
    readonly WebView2 view;
    /// <summary>
    /// Restored from state clamped to 0.25–5.0, then kept in step with the view's zoom.
    /// </summary>
    double zoom = 1.0;
    /// <summary>
    /// Stays null until a saved or page-sent language arrives, and a null value leaves "lang" out
    /// of the saved JSON.
    /// </summary>
    string language;
    /// <summary>
    /// Counts back-to-back transient navigation failures; a success resets it, and retrying stops
    /// after 8.
    /// </summary>
    int retries;
    /// <summary>
    /// Set before state is saved on close, so a retry waiting on its delay does not navigate a
    /// closing form.
    /// </summary>
    bool closing;
    /// <summary>
    /// Holds the exception that stopped WebView2 startup, set just before the window closes.
    /// </summary>
    internal Exception Failure;

    /// <summary>
    /// The order matters: dark starts from the system setting, Place may override it from saved
    /// state, and ApplyColors then paints with the result.
    /// </summary>
    internal CosmosWindow(string url, string root, string dataRoot, string dataFolder) {
        this.url = url;
        stateFile = Path.Combine(dataRoot, "desktop-window.json");
        this.dataFolder = dataFolder;
        dark = AtlasLauncher.SystemUsesDarkApps();
        Text = "Cosmos";
        try { Icon = new Icon(Path.Combine(root, "desktop", "Cosmos-Constellation-v1.ico")); }
        catch { try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {} }
        view = new WebView2();
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        StartPosition = FormStartPosition.Manual;
        Place();
        ApplyColors();
        // WebView2 starts on Load rather than in the constructor.
        Load += delegate { StartView(); };
        // Setting closing first stops any pending retry from navigating after the save.
        FormClosing += delegate { closing = true; SaveState(); };
    }

    // Scale of the display against the standard 96 DPI.
    static float ScreenScale() {
        // For example, 144 DPI gives 1.5.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { return g.DpiX / 96f; }
    }

    void Place() {
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        float scale = ScreenScale();
        // Example at scale 1.5 on a 1920-wide work area: 2160 vs 1766, so width is 1766; the
        // window is then centred.
        int width = Math.Min((int)(1440 * scale), work.Width * 92 / 100);
        int height = Math.Min((int)(1000 * scale), work.Height * 92 / 100);
        MinimumSize = new Size((int)(480 * scale), (int)(360 * scale));
        Bounds = new Rectangle(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
        try {
            // A missing file or a missing x, y, width or height key throws here, and the catch
            // leaves the centred defaults for everything.
            var data = AtlasLauncher.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(stateFile, Encoding.UTF8));
            Rectangle saved = new Rectangle(
                Convert.ToInt32(data["x"]), Convert.ToInt32(data["y"]),
                Convert.ToInt32(data["width"]), Convert.ToInt32(data["height"]));
            var visible = new List<Rectangle>();
            foreach (Screen s in Screen.AllScreens) visible.Add(s.WorkingArea);
            // Saved bounds are used only when AtlasLauncher.Reachable accepts them against the
            // current screens' working areas, so a window saved on a detached monitor falls back
            // to the centred default.
            if (AtlasLauncher.Reachable(saved, visible.ToArray())) Bounds = saved;
            if (data.ContainsKey("maximized") && Convert.ToBoolean(data["maximized"])) WindowState = FormWindowState.Maximized;
            // A saved 7 becomes 5.0 and 0.1 becomes 0.25.
            if (data.ContainsKey("zoom")) zoom = Math.Max(0.25, Math.Min(5.0, Convert.ToDouble(data["zoom"], CultureInfo.InvariantCulture)));
            if (data.ContainsKey("dark")) dark = Convert.ToBoolean(data["dark"]);
            string lang = AtlasLauncher.Field(data, "lang");
            // Only "en" or "ko" is accepted, and it also sets the shared English flag that Say
            // reads.
            if (lang == "en" || lang == "ko") { language = lang; AtlasLauncher.English = lang == "en"; }
        }
        catch {}
    }

    void SaveState() {
        try {
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so the
            // next run restores a usable size.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            string json = "{\"x\":" + r.X + ",\"y\":" + r.Y + ",\"width\":" + r.Width + ",\"height\":" + r.Height
                + ",\"maximized\":" + (WindowState == FormWindowState.Maximized ? "true" : "false")
                + ",\"zoom\":" + zoom.ToString("0.###", CultureInfo.InvariantCulture)
                + ",\"dark\":" + (dark ? "true" : "false")
                + (language == null ? "" : ",\"lang\":\"" + language + "\"") + "}";
            // Any failure is swallowed; the next start then falls back to defaults.
            AtlasLauncher.WriteFileAtomic(stateFile, json);
        }
        catch {}
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyTitleBar(); }

    void ApplyColors() {
        BackColor = dark ? Color.FromArgb(15, 16, 14) : Color.FromArgb(245, 244, 240);
        view.DefaultBackgroundColor = BackColor;
    }

    // On recent Windows 11 the frame above always follows the system color mode, not
    // the in-app theme, so a light window keeps a dark title bar until the caption
    // color is set explicitly. Both calls are advisory and fail on older builds.
    void ApplyTitleBar() {
        // SetTheme can run before the handle exists; OnHandleCreated applies the colors later.
        if (!IsHandleCreated) return;
        int immersive = dark ? 1 : 0;
        try { DwmSetWindowAttribute(Handle, 20, ref immersive, 4); } catch {}
        int caption = AtlasLauncher.CaptionColor(dark);
        int text = AtlasLauncher.CaptionTextColor(dark);
        try {
            DwmSetWindowAttribute(Handle, 35, ref caption, 4);
            DwmSetWindowAttribute(Handle, 36, ref text, 4);
        } catch {}
    }

    // Show a note in the title and flash the window while it is not in front.
    void Attention(string note) {
        // Does nothing while the window is active and not minimized; OnActivated restores the
        // plain title afterwards.
        if (!IsHandleCreated || (ActiveForm == this && WindowState != FormWindowState.Minimized)) return;
        Text = "Cosmos · " + note;
        FLASHWINFO info = new FLASHWINFO {
            cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
            hwnd = Handle,
            dwFlags = 0x0002 | 0x0004 | 0x000C,
            uCount = 0, dwTimeout = 0 };
        try { FlashWindowEx(ref info); } catch {}
    }

    protected override void OnActivated(EventArgs e) {
        base.OnActivated(e);
        if (Text != "Cosmos") Text = "Cosmos";
    }

    /// <summary>
    /// Changes the colors only; the new theme is written when the window closes.
    /// </summary>
    void SetTheme(bool next) {
        if (next == dark) return;
        dark = next;
        ApplyColors();
        ApplyTitleBar();
    }

    protected override void WndProc(ref Message m) {
        // Single-instance request: reload the page in this window.
        if (AtlasLauncher.ReloadMessage != 0 && (uint)m.Msg == AtlasLauncher.ReloadMessage) {
            // A request that arrives before WebView2 is ready is dropped.
            if (view.CoreWebView2 != null) view.CoreWebView2.Reload();
            return;
        }
        base.WndProc(ref m);
        // After default handling, the window is moved to the rectangle Windows suggests in LParam
        // for the new DPI.
        if (m.Msg == WM_DPICHANGED) {
            RECT suggested = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
            SetWindowPos(Handle, IntPtr.Zero, suggested.Left, suggested.Top,
                suggested.Right - suggested.Left, suggested.Bottom - suggested.Top, 0x0010 | 0x0004);
        }
    }

    /// <summary>
    /// Because this is async void, every failure must be caught here. All handlers are attached
    /// before the first Navigate so that it is filtered too.
    /// </summary>
    async void StartView() {
        try {
            Directory.CreateDirectory(dataFolder);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                null, dataFolder,
                new CoreWebView2EnvironmentOptions(null, null, null, false));
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            CoreWebView2Settings settings = core.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = true;
            settings.IsStatusBarEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsReputationCheckingRequired = false;
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                // A top-level move away from the app is cancelled, and OpenOutside opens it in the
                // browser only if it is a web address.
                if (!AtlasLauncher.IsAppAddress(e.Uri, url)) { e.Cancel = true; OpenOutside(e.Uri); }
            };
            core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                // Frames may show only app pages or about:blank/about:srcdoc; anything else is
                // cancelled without opening a browser.
                if (!AtlasLauncher.IsAppAddress(e.Uri, url) && e.Uri != "about:blank"
                        && e.Uri != "about:srcdoc") e.Cancel = true;
            };
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                // No WebView2 popup is ever created.
                e.Handled = true;
                OpenOutside(e.Uri);
            };
            core.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) {
                // Every external scheme launch is blocked.
                e.Cancel = true;
            };
            // A download from outside the app is cancelled and its address opens in the
            // default browser instead.
            core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) {
                try {
                    string from = e.DownloadOperation.Uri;
                    if (!AtlasLauncher.IsOutsideDownload(from, url)) return;
                    e.Cancel = true;
                    e.Handled = true;
                    OpenOutside(from);
                } catch {}
            };
            core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
                // Messages from pages outside the app are ignored, and a non-string message is
                // dropped.
                if (!AtlasLauncher.IsAppAddress(e.Source, url)) return;
                string message;
                try { message = e.TryGetWebMessageAsString(); }
                catch { return; }
                // One message may carry a theme, a language and a note; a negative or null result
                // leaves that part unchanged.
                int theme = AtlasLauncher.ThemeMessage(message);
                if (theme >= 0) SetTheme(theme == 1);
                int language = AtlasLauncher.LanguageMessage(message);
                if (language >= 0) {
                    AtlasLauncher.English = language == 1;
                    // Updating the field is what lets SaveState keep the choice.
                    this.language = language == 1 ? "en" : "ko";
                }
                string note = AtlasLauncher.AttentionNote(message);
                if (note != null) Attention(note);
            };
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
                // Every permission except clipboard read is denied; clipboard read keeps the
                // default handling.
                if (e.PermissionKind != CoreWebView2PermissionKind.ClipboardRead) e.State = CoreWebView2PermissionState.Deny;
            };
            core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
                // A crashed renderer is simply reloaded. If the browser process is lost, the
                // window warns the user on the UI thread and closes.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) core.Reload();
                else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) {
                    BeginInvoke((MethodInvoker)delegate {
                        MessageBox.Show(this, AtlasLauncher.Say(
                            "Cosmos 화면이 예기치 않게 닫혔어요. Cosmos를 다시 열어 주세요. 대화와 진행 중인 답변은 그대로 남아 있어요.",
                            "The Cosmos screen closed unexpectedly. Open Cosmos again. Your conversations and any reply in progress are still there."),
                            "Cosmos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Close();
                    });
                }
            };
            core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                if (e.IsSuccess) { retries = 0; return; }
                // Non-transient errors are left on screen; transient ones get up to 8 retries 1.5
                // seconds apart, about 12 seconds in all.
                if (!IsTransientFailure(e.WebErrorStatus) || retries >= 8) return;
                retries++;
                await Task.Delay(1500);
                // The window may have closed during the delay.
                if (!closing && !IsDisposed) core.Navigate(url + "/");
            };
            // The restored zoom is applied, and later user changes flow back into the field for
            // saving.
            view.ZoomFactor = zoom;
            view.ZoomFactorChanged += delegate { zoom = view.ZoomFactor; };
            core.Navigate(url + "/");
        }
        catch (Exception ex) {
            // Errors raised while the window is already closing are not reported.
            if (closing || IsDisposed) return;
            Failure = ex;
            Close();
        }
    }

    internal static bool IsTransientFailure(CoreWebView2WebErrorStatus status) {
        // Connection failures that are worth retrying.
        return status == CoreWebView2WebErrorStatus.CannotConnect
            || status == CoreWebView2WebErrorStatus.ConnectionReset
            || status == CoreWebView2WebErrorStatus.Disconnected
            || status == CoreWebView2WebErrorStatus.ConnectionAborted
            || status == CoreWebView2WebErrorStatus.ServerUnreachable
            || status == CoreWebView2WebErrorStatus.Timeout;
    }

    void OpenOutside(string address) {
        // App addresses never leave the window, and non-web addresses are ignored.
        if (AtlasLauncher.IsAppAddress(address, url)) return;
        if (!AtlasLauncher.IsWebAddress(address)) return;
        try {
            // The address is normalized through Uri before it is handed to the shell. The returned
            // Process is disposed at once, and any launch failure is swallowed.
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(new Uri(address).AbsoluteUri);
            start.UseShellExecute = true;
            using (System.Diagnostics.Process.Start(start)) { }
        }
        catch {}
    }

    /// <summary>
    /// The sequential layout is what lets the WM_DPICHANGED rectangle be read straight from LParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }
}
