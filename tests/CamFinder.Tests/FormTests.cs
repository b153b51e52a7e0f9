/*
 * Drives the main window and its dialogs end to end, the way a user would. Ui.Run queues each test
 * body onto one shared STA thread and blocks until it finishes. Each run gets a fresh temporary
 * home and a licence signed by a key made at run time. Main then opens the window and pumps
 * messages until the grid has rows. Private fields are read by reflection. A modal dialog is
 * handled by registering OnDialog before the click that opens it. LocalServer answers HTTP
 * requests on loopback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using LorvoLio;
using LorvoLio.Core;
using LorvoLio.Core.Licensing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CamFinder.Tests;

/// <summary>
/// The main window's jobs, through the forms as the program joins them, behind the licence gate:
/// a licence signed by a key made at run time, in a store that trusts that key, under a temporary home.
/// </summary>
public sealed class FormTests
{
    /// <summary>
    /// Starts with seven rows from the bundled list, then narrows the list by search text, by ZIP
    /// plus state, and finally checks the coordinate error message.
    /// </summary>
    [Fact]
    public void FindsCamerasFromSearchStateAndCoordinateBoxes() => Ui.Run(ui =>
    {
        var form = ui.Main();
        Assert.Equal(7, Rows(form).Count);
        Assert.All(Rows(form), m => Assert.Equal("NYC DOT", m.Camera.Source));

        Ui.Get<TextBox>(form, "_search").Text = "herald";
        Assert.Equal("34 St @ 6 Ave (Herald Square)", Assert.Single(Rows(form)).Camera.Name);
        // The search box is cleared so it does not also filter the ZIP and state steps below.
        Ui.Get<TextBox>(form, "_search").Text = "";

        Ui.Get<TextBox>(form, "_zip").Text = "98101";
        Ui.Button(form, "&Apply").PerformClick();
        Assert.Contains("Seattle", Ui.Get<Label>(form, "_originStatus").Text);
        Ui.Get<ComboBox>(form, "_state").SelectedItem = "WA";
        Assert.NotEmpty(Rows(form));
        Assert.All(Rows(form), m => Assert.Equal("WA", m.Camera.State));

        // Only the longitude box is filled here, so Apply is expected to refuse the pair and say
        // so in the origin status label.
        Ui.Get<TextBox>(form, "_lon").Text = "-122.3";
        Ui.Button(form, "&Apply").PerformClick();
        Assert.Equal("Enter a valid latitude and longitude, or clear those boxes and use a ZIP.",
            Ui.Get<Label>(form, "_originStatus").Text);
    });

    [Fact]
    public void FavoriteTogglesAndIsSaved() => Ui.Run(ui =>
    {
        var form = ui.Main();
        var id = Rows(form)[0].Camera.Id;
        // The test expects the button to toggle the camera of the first row, and the favourites
        // file to record its id.
        Ui.Get<Button>(form, "_favBtn").PerformClick();
        Assert.Contains(id, File.ReadAllText(UserData.FavoritesPath));
        Ui.Get<CheckBox>(form, "_favoritesOnly").Checked = true;
        Assert.True(Assert.Single(Rows(form)).IsFavorite);

        // The second click removes the favourite. Because "favourites only" is still checked, the
        // grid is then empty.
        Ui.Get<Button>(form, "_favBtn").PerformClick();
        Assert.Empty(Rows(form));
        Assert.DoesNotContain(id, File.ReadAllText(UserData.FavoritesPath));
    });

    [Fact]
    public void CameraMarkedUnavailableIsRestoredFromSources() => Ui.Run(ui =>
    {
        var form = ui.Main();
        var id = Rows(form)[0].Camera.Id;
        var menu = Ui.Get<DataGridView>(form, "_grid").ContextMenuStrip!;
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Mark as unavailable").PerformClick();
        Assert.DoesNotContain(Rows(form), m => m.Camera.Id == id);
        Assert.Contains(id, File.ReadAllText(UserData.HiddenPath));

        // Must be registered before the click. Sources… shows a modal dialog, so PerformClick
        // returns only after the dialog closes, and the timer fires inside that modal loop.
        Ui.OnDialog<SourceStatusDialog>(dlg =>
        {
            var list = dlg.Controls.OfType<ListBox>().Single();
            list.SelectedIndex = 0;
            Ui.Button(dlg, "&Restore").PerformClick();
            dlg.Close();
        });
        Ui.Button(form, "&Sources…").PerformClick();
        Assert.Contains(Rows(form), m => m.Camera.Id == id);
        Assert.DoesNotContain(id, File.ReadAllText(UserData.HiddenPath));
    });

    [Fact]
    public void SettingsAreSavedOnCloseAndReadBack() => Ui.Run(ui =>
    {
        var form = ui.Main();
        Ui.Get<TextBox>(form, "_zip").Text = "32202";
        Ui.Get<ComboBox>(form, "_category").SelectedItem = "Skyline";
        Ui.Get<ComboBox>(form, "_limit").SelectedItem = "10";
        // Closing the window saves the settings. The next Main in the same Ui reads them from the
        // same temporary home and finds the licence already installed.
        form.Close();

        var again = ui.Main();
        Assert.Equal("32202", Ui.Get<TextBox>(again, "_zip").Text);
        Assert.Equal("Skyline", Ui.Get<ComboBox>(again, "_category").SelectedItem);
        Assert.Equal("10", Ui.Get<ComboBox>(again, "_limit").SelectedItem);
        Assert.NotEmpty(Rows(again));
        Assert.All(Rows(again), m => Assert.Equal("Skyline", m.Camera.Category));
    });

    [Fact]
    public void AboutShowsTheListCountsAndVersion() => Ui.Run(ui =>
    {
        var form = ui.Main();
        // The handler runs inside the modal loop started by the About click, so the text is
        // captured in this local and asserted after the click returns.
        var text = "";
        Ui.OnDialog<AboutDialog>(dlg =>
        {
            text = dlg.Controls.OfType<TextBox>().Single().Text;
            dlg.Close();
        });
        Ui.Button(form, "&About…").PerformClick();
        Assert.Contains("Version 2.6.0", text);
        Assert.Contains("Cameras in this copy: 31", text);
        Assert.Contains("US ZIP centroids: 24", text);
        Assert.Contains("Database built: 2026-12-01", text);
    });

    [Fact]
    public void ViewerShowsALocalStillAndRefreshesIt_AndAPageOnlyCameraInThePageView() => Ui.Run(ui =>
    {
        // Every request, whatever its path, gets a freshly drawn 64×48 PNG, so each refresh counts
        // as a new request.
        using var server = new LocalServer(_ =>
        {
            using var bmp = new Bitmap(64, 48);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Teal);
            using var png = new MemoryStream();
            bmp.Save(png, ImageFormat.Png);
            return ("image/png", png.ToArray());
        });
        // Both the still and viewer URLs point at the local server, so the form can load an image
        // without going outside the machine.
        var still = new ViewerForm(new Camera { Id = "wsdot-1", Name = "I-5", SnapshotUrl = server.Url + "cam.png", ViewerUrl = server.Url + "cam.png" });
        still.Show();
        Ui.PumpUntil(() => Ui.Get<PictureBox>(still, "_picture").Image is not null);
        Assert.StartsWith("Live official still", Ui.Get<Label>(still, "_status").Text);
        Ui.Get<Button>(still, "_refresh").PerformClick();
        // The first load is request 1, so reaching 2 shows that the refresh fetched the still
        // again.
        Ui.PumpUntil(() => server.Requests >= 2);
        still.Close();

        // This camera has no snapshot URL, only a viewer page, so the form is expected to switch
        // to page mode.
        var page = new ViewerForm(new Camera { Id = "curated-1", Name = "Beach", ViewerUrl = "https://www.example.org/beach" });
        page.Show();
        Ui.PumpUntil(() => Ui.Get<bool>(page, "_pageMode"));
        Assert.StartsWith("Official viewer page", Ui.Get<Label>(page, "_status").Text);
        var web = Ui.Get<Control>(page, "_web");
        // The page view is expected to hold a single child control whose text shows the viewer
        // URL.
        Assert.Contains("https://www.example.org/beach", web.Controls.Cast<Control>().Single().Text);
        page.Close();
    });

    [Fact]
    public void ListUpdateFromTheDialogRefusesAListSignedByAnUnknownKey() => Ui.Run(ui =>
    {
        // This key is not the one Ui trusts, so the manifest it signs must be refused.
        var publisher = new TestLicense();
        using var server = new LocalServer(_ => ("application/json",
            System.Text.Encoding.UTF8.GetBytes(ListUpdateTests.Manifest(publisher, sequence: 9))));
        // Environment variables are process-wide, so the finally block clears this one even if the
        // test fails.
        Environment.SetEnvironmentVariable("CAMFINDER_LIST_CHECK_URL", server.Url + "camera-catalog.manifest.json");
        try
        {
            var form = ui.Main();
            var status = "";
            Ui.OnDialog<ListUpdateDialog>(dlg =>
            {
                Ui.Button(dlg, "&Check for list update").PerformClick();
                var box = Ui.Get<TextBox>(dlg, "_status");
                Ui.PumpUntil(() => box.Text.StartsWith("Could not update", StringComparison.Ordinal));
                status = box.Text;
                dlg.Close();
            });
            Ui.Button(form, "List &update…").PerformClick();
            Assert.Contains("signature check failed", status);
            // A refused list leaves the catalog at its 31 cameras and writes no cache database.
            Assert.Equal(31, Ui.Get<CameraCatalog>(form, "_catalog").Cameras.Count);
            Assert.False(File.Exists(UserData.CacheSqlitePath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CAMFINDER_LIST_CHECK_URL", null);
        }
    });

    /// <summary>
    /// Each grid row carries its CameraMatch in Tag, so the list follows the grid's display order.
    /// </summary>
    static List<CameraMatch> Rows(MainForm form) =>
        Ui.Get<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>().Select(r => (CameraMatch)r.Tag!).ToList();
}

/// <summary>Window code on an STA thread with a message pump, under a temporary home.</summary>
internal sealed class Ui : IDisposable
{
    /// <summary>
    /// One temporary home per Ui. Dispose deletes it after the windows are closed.
    /// </summary>
    private readonly TempDir _home = new();
    /// <summary>
    /// The key pair that Main's store trusts and signs the test licence with.
    /// </summary>
    private readonly TestLicense _keys = new();
    private readonly List<Form> _forms = new();

    private Ui()
    {
        // Points user data at the temporary home, so the UserData paths used by Main and the tests
        // resolve there.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home.Dir);
        // The online licence check goes to a closed local port instead of the licence server.
        Environment.SetEnvironmentVariable("CAMFINDER_LICENSE_CHECK_URL", "http://127.0.0.1:9/check");
    }

    /// <summary>
    /// Mono's Windows Forms marshals awaited continuations to the first thread that made a
    /// window, so every window test runs on this one long-lived STA thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = StartUiThread();

    /// <summary>
    /// Runs queued actions one at a time, in order. As a background thread it does not keep the
    /// test process alive.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Creating and disposing the Ui inside the queued action keeps window creation, pumping and
    /// cleanup on the UI thread. The exception is then rethrown on the test thread with its
    /// original stack trace.
    /// </summary>
    public static void Run(Action<Ui> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var ui = new Ui();
                body(ui);
            }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>The main window behind the gate, shown and loaded.</summary>
    public MainForm Main()
    {
        // The fixed fingerprint makes the stored licence match this "PC" whatever machine runs the
        // tests.
        var store = new LicenseStore(UserData.Root, trustedKeys: _keys.Keys, fingerprint: () => TestLicense.ThisPc);
        var gate = store.Check();
        // The first Main in a Ui installs a licence valid from today. A later Main finds it
        // through Check.
        if (!gate.IsValid) gate = store.Install(_keys.Valid(TestLicense.ThisPc, DateTime.UtcNow));
        Assert.True(gate.IsValid, gate.Message);
        var form = new MainForm(store, gate);
        _forms.Add(form);
        form.Show();
        // Loading is asynchronous, so the window is returned only once the grid has at least one
        // row.
        PumpUntil(() => Get<DataGridView>(form, "_grid").Rows.Count > 0);
        return form;
    }

    /// <summary>
    /// Polls every 10 ms. Application.DoEvents lets queued messages and awaited continuations run
    /// in between. Throws TimeoutException after timeoutMs, which is 15 seconds by default.
    /// </summary>
    public static void PumpUntil(Func<bool> done, int timeoutMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("The window did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Looks up a private instance field on the owner's runtime type. If the name does not match,
    /// GetField returns null and the call fails with a null reference.
    /// </summary>
    public static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Matches the exact caption, including the &amp; mnemonic and any ellipsis. Single throws if
    /// no button, or more than one, has that caption.
    /// </summary>
    public static Button Button(Control root, string text) =>
        All(root).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// Depth-first walk, each control before its children, so nested buttons are found.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Runs <paramref name="act"/> on the next modal dialog of type T once it is shown.</summary>
    public static void OnDialog<T>(Action<T> act) where T : Form
    {
        // A Windows Forms timer ticks on the UI thread's message loop, including a modal dialog's
        // loop, which is what lets it reach the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Until a visible form of type T is open, the tick does nothing and the timer keeps
            // polling.
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is not { } dialog) return;
            // Stopped and disposed before the action runs, so the action runs at most once even
            // though it closes the dialog.
            timer.Stop();
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Windows are closed first so they can save. SQLite pools are cleared so no pooled connection
    /// still holds a file open when the temporary home is deleted.
    /// </summary>
    public void Dispose()
    {
        foreach (var form in _forms.Where(f => !f.IsDisposed)) form.Close();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("CAMFINDER_LICENSE_CHECK_URL", null);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _home.Dispose();
    }
}

/// <summary>An HTTP listener on 127.0.0.1 that answers every GET through <c>answer</c>.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public LocalServer(Func<string, (string Type, byte[] Body)> answer)
    {
        // Binding to port 0 makes the system pick a free port. The probe is stopped so the
        // listener can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // GetContextAsync throws once Dispose closes the listener, which ends this loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Counted before answering, so Requests includes a request whose reply is still
                // being written.
                Interlocked.Increment(ref _requests);
                var (type, body) = answer(ctx.Request.Url!.AbsolutePath);
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }

    public string Url { get; }

    public int Requests => Volatile.Read(ref _requests);

    public void Dispose() => _listener.Close();
}
