using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class WindowTests {

    // Mono's WinForms keeps to the thread that first ran a window, so every window runs on this one.
    static readonly BlockingCollection<Action> UI = new BlockingCollection<Action>();

    static WindowTests() {
        Thread ui = new Thread(() => { foreach (Action run in UI.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    // Opens the window as the program's start does, and closes it once done() holds or 20 s have passed.
    static CosmosWindow Run(string url, string dataRoot, Func<CosmosWindow, bool> done) {
        CosmosWindow window = null;
        using (ManualResetEventSlim closed = new ManualResetEventSlim()) {
            UI.Add(() => {
                window = new CosmosWindow(url, dataRoot, dataRoot, Path.Combine(dataRoot, "WebView2"));
                DateTime end = DateTime.Now.AddSeconds(20);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { if (done(window) || DateTime.Now > end) { timer.Stop(); window.Close(); } };
                window.Shown += delegate { timer.Start(); };
                Application.Run(window);
                closed.Set();
            });
            closed.Wait();
        }
        return window;
    }

    static string TempFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "cosmos-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void RestoresTheSavedStateAndWritesItBackOnClose() {
        string dataRoot = TempFolder();
        string state = Path.Combine(dataRoot, "desktop-window.json");
        string saved = "{\"x\":120,\"y\":90,\"width\":900,\"height\":700,\"maximized\":false,\"zoom\":1.5,\"dark\":true,\"lang\":\"ko\"}";
        File.WriteAllText(state, saved);

        CosmosWindow window = Run("http://127.0.0.1:9", dataRoot, w => true);

        Assert.Equal(Color.FromArgb(15, 16, 14).ToArgb(), window.BackColor.ToArgb());
        Assert.False(AtlasLauncher.English);
        Assert.Equal(saved, File.ReadAllText(state));
    }

    [Fact]
    public void ShowsTheAppPageOnceItsServerComesUp() {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url + "/");
        // The page comes up after the window's first try has failed, so it is shown by a retry.
        Task.Delay(2000).ContinueWith(t => {
            server.Start();
            HttpListenerContext context = server.GetContext();
            byte[] page = Encoding.UTF8.GetBytes("<html><body><p>Hello &amp; welcome</p></body></html>");
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
        });

        string shown = null;
        CosmosWindow window = Run(url, TempFolder(), w => (shown = w.Controls[0].Text) == "Hello & welcome");
        server.Close();

        Assert.Null(window.Failure);
        Assert.Equal("Cosmos", window.Text);
        Assert.Equal("Hello & welcome", shown);
    }

    [Fact]
    public void OnlyTheAppsOriginIsInside() {
        string url = "http://127.0.0.1:8765";
        Assert.True(AtlasLauncher.IsAppAddress("http://127.0.0.1:8765/chat?id=1", url));
        Assert.False(AtlasLauncher.IsAppAddress("http://127.0.0.1:87650/", url));
        Assert.False(AtlasLauncher.IsAppAddress("http://127.0.0.1:8765.example.com/", url));
        Assert.False(AtlasLauncher.IsAppAddress("https://127.0.0.1:8765/", url));
        Assert.False(AtlasLauncher.IsAppAddress(null, url));
        Assert.False(AtlasLauncher.IsAppAddress("not an address", url));
        Assert.True(AtlasLauncher.IsOutsideDownload("https://example.com/file.zip", url));
        Assert.False(AtlasLauncher.IsOutsideDownload("http://127.0.0.1:8765/export.csv", url));
        Assert.False(AtlasLauncher.IsOutsideDownload("blob:http://127.0.0.1:8765/0b1d", url));
    }

    [Fact]
    public void PageMessagesCarryThemeLanguageAndNote() {
        string full = "{\"theme\":\"dark\",\"lang\":\"en\",\"note\":\"Reply ready\"}";
        Assert.Equal(1, AtlasLauncher.ThemeMessage(full));
        Assert.Equal(1, AtlasLauncher.LanguageMessage(full));
        Assert.Equal("Reply ready", AtlasLauncher.AttentionNote(full));
        Assert.Equal(0, AtlasLauncher.ThemeMessage("{\"theme\":\"light\"}"));
        Assert.Equal(0, AtlasLauncher.LanguageMessage("{\"lang\":\"ko\"}"));
        foreach (string nothing in new[] { "{\"theme\":\"blue\",\"lang\":\"fr\",\"note\":3}", "{}", "{broken", "[\"dark\"]", "dark", null }) {
            Assert.Equal(-1, AtlasLauncher.ThemeMessage(nothing));
            Assert.Equal(-1, AtlasLauncher.LanguageMessage(nothing));
            Assert.Null(AtlasLauncher.AttentionNote(nothing));
        }
    }

    [Fact]
    public void SavedBoundsAreKeptOnlyWhereTheTitleBarCanBeGrabbed() {
        Rectangle[] areas = { new Rectangle(0, 0, 1920, 1040), new Rectangle(1920, 0, 1280, 1024) };
        Assert.True(AtlasLauncher.Reachable(new Rectangle(100, 100, 800, 600), areas));
        Assert.True(AtlasLauncher.Reachable(new Rectangle(2000, 100, 800, 600), areas));
        Assert.False(AtlasLauncher.Reachable(new Rectangle(3500, 100, 800, 600), areas));
        Assert.False(AtlasLauncher.Reachable(new Rectangle(-760, 100, 800, 600), areas));
        Assert.False(AtlasLauncher.Reachable(new Rectangle(100, 1030, 800, 600), areas));
    }
}
