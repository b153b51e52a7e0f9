/*
 * Shows one camera as a periodically refetched still image, an embedded web page, or a text hint
 * that points to the external browser. On load, CameraViewer.PreferredMode picks the route. Image
 * mode fetches through a shared HttpClient and swaps the picture. It falls back to the page view
 * when there is no image URL, when the reply is HTML, or when a fetch fails before any picture is
 * shown. The flags _pageMode and _fetching steer every refresh, whether it comes from the timer,
 * F5 or the Refresh button. Closing the window stops the timer and disposes the image and the web
 * control.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LorvoLio.Core;

namespace LorvoLio;

// Thin in-app viewer. It fetches the camera's current image
// only while this window is open.
internal sealed class ViewerForm : Form
{
    private readonly Camera _camera;
    private readonly Button _browser;
    private readonly Button _refresh;
    /// <summary>
    /// Created on the first switch to page mode and reused afterwards, so it stays null while only
    /// images are shown.
    /// </summary>
    private WebView2? _web;
    /// <summary>
    /// Stops overlapping fetches when the timer, F5 or the button fire while a request is still
    /// pending; the finally block always clears it.
    /// </summary>
    private bool _fetching;
    /// <summary>
    /// Counts failed fetches since the last successful image, which resets it to zero.
    /// </summary>
    private int _failures;
    /// <summary>
    /// True while the web view is the active display; ShowFallback clears it, so a later forced
    /// refresh tries fetching an image again.
    /// </summary>
    private bool _pageMode;
    private readonly PictureBox _picture = new();
    private readonly Panel _stage = new();
    private readonly Label _status = new();
    private readonly Label _hint = new();
    private readonly System.Windows.Forms.Timer _timer = new();

    public ViewerForm(Camera camera)
    {
        _camera = camera;
        Text = camera.Name + " — CamFinder";
        Theme.StyleForm(this);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        MinimumSize = new Size(640, 480);
        ClientSize = new Size(900, 640);
        KeyPreview = true;

        var header = new Panel { Dock = DockStyle.Top, Width = 900, Height = 58, BackColor = Theme.Bg };
        var accent = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = Theme.Copper };
        var title = new Label { Text = camera.Name, Font = Theme.TitleFont,
            Location = new Point(16, 6), Size = new Size(860, 26), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Theme.StyleLabel(title, bold: true); title.ForeColor = Theme.CopperPale;
        var subtitle = new Label
        {
            Text = string.Join("  ·  ", new[] { camera.Source, camera.Roadway, camera.State }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            Location = new Point(16, 32),
            Size = new Size(860, 18),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Theme.StyleLabel(subtitle, muted: true);
        header.Controls.Add(subtitle);
        header.Controls.Add(title);
        header.Controls.Add(accent);

        var statusBar = new Panel { Dock = DockStyle.Bottom, Width = 900, Height = 44, BackColor = Theme.BgCard };
        Theme.StyleLabel(_status, muted: true);
        _status.Location = new Point(16, 12);
        _status.Size = new Size(520, 20);
        _status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _status.Text = "Loading official camera…";
        _refresh = Theme.MakeButton("&Refresh now");
        _refresh.Size = new Size(110, 26);
        _refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _refresh.Location = new Point(548, 8);
        _refresh.Click += (_, _) => _ = RefreshViewAsync(force: true);
        _browser = Theme.MakeButton("Open in &browser");
        _browser.Size = new Size(140, 26);
        _browser.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _browser.Location = new Point(666, 8);
        _browser.Click += (_, _) => OpenBrowser();
        var close = Theme.MakeButton("&Close");
        close.Size = new Size(80, 26);
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        close.Location = new Point(812, 8);
        close.Click += (_, _) => Close();
        statusBar.Controls.AddRange(new Control[] { _status, _refresh, _browser, close });

        _stage.Dock = DockStyle.Fill;
        _stage.BackColor = Theme.BgElevated;
        _picture.Dock = DockStyle.Fill;
        _picture.SizeMode = PictureBoxSizeMode.Zoom;
        _picture.BackColor = Theme.BgElevated;
        _hint.Dock = DockStyle.Fill;
        _hint.TextAlign = ContentAlignment.MiddleCenter;
        Theme.StyleLabel(_hint, muted: true);
        _hint.Visible = false;
        _stage.Controls.Add(_picture);
        _stage.Controls.Add(_hint);
        // The hint sits behind the picture; the Visible flags set elsewhere decide which of the
        // two shows.
        _hint.SendToBack();
        // Docking runs from the last-added control, so the header and status bar claim their edges
        // first and the stage fills whatever remains.
        Controls.Add(_stage);
        Controls.Add(statusBar);
        Controls.Add(header);

        // The setting is in seconds and the timer takes milliseconds, so a 30-second setting would
        // give 30000.
        _timer.Interval = CameraViewer.DefaultRefreshSeconds * 1000;
        _timer.Tick += (_, _) => _ = RefreshViewAsync(false);
        // Only image mode starts the timer, and only after the first fetch has finished while the
        // window is still open.
        Load += async (_, _) =>
        {
            var mode = CameraViewer.PreferredMode(_camera);
            if (mode == CameraViewer.Mode.Image)
            {
                await RefreshViewAsync(force: true);
                // The first fetch may still be running when the window closes and FormClosed
                // disposes the timer, so the timer is only started if the form still exists.
                if (!IsDisposed) _timer.Start();
            }
            else if (mode == CameraViewer.Mode.Page)
            {
                await ShowOfficialPageAsync();
            }
            else
            {
                ShowFallback("This camera has no in-app view. Use Open in browser for the official page.");
            }
        };
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _timer.Dispose();
            // The image is detached before it is disposed so the PictureBox never holds a disposed
            // image.
            var old = _picture.Image;
            _picture.Image = null;
            old?.Dispose();
            _web?.Dispose();
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The title-bar styling needs a real window handle, so it runs only after the base class
        // has created one.
        Program.TryApplyDarkTitleBar(Handle);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // With KeyPreview set, Escape and F5 reach the form even while a button or the web view
        // has focus.
        if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
        else if (e.KeyCode == Keys.F5) { e.Handled = true; _ = RefreshViewAsync(force: true); }
        base.OnKeyDown(e);
    }

    private async Task RefreshViewAsync(bool force)
    {
        if (_pageMode)
        {
            // In page mode only a forced refresh reloads the page, while timer ticks do nothing.
            if (force) _web?.CoreWebView2?.Reload();
            return;
        }
        if (_fetching) return;
        var url = CameraViewer.ImageUrl(_camera);
        if (string.IsNullOrEmpty(url))
        {
            if (!_pageMode) await ShowOfficialPageAsync();
            return;
        }
        _fetching = true;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, CameraViewer.CacheBust(url));
            // ResponseHeadersRead returns as soon as headers arrive, so the status and content
            // type can be checked before the body is read. ConfigureAwait(true) keeps the
            // continuations on the UI thread, which touches the controls.
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true);
            var type = res.Content.Headers.ContentType?.MediaType ?? "";
            // Turning a bad status into an exception sends it down the same catch path as network
            // errors and timeouts.
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)res.StatusCode}");
            // An HTML reply means the address served a page rather than an image, so the page view
            // takes over.
            if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                await ShowOfficialPageAsync(); return;
            }
            using var source = await res.Content.ReadAsStreamAsync().ConfigureAwait(true);
            // The image reads from this stream for its whole life, so the stream is not disposed here.
            var bytes = new MemoryStream();
            await source.CopyToAsync(bytes).ConfigureAwait(true);
            // Bodies under 32 bytes are treated as having no image.
            if (bytes.Length < 32) throw new InvalidOperationException("The official image was empty.");
            bytes.Position = 0;
            var next = Image.FromStream(bytes);
            var previous = _picture.Image;
            // The new image is assigned before the old one is disposed, so the box never paints a
            // freed bitmap.
            _picture.Image = next;
            previous?.Dispose();
            _picture.Visible = true; _hint.Visible = false; _failures = 0;
            _status.ForeColor = Theme.CopperPale;
            _status.Text = "Live official still  ·  updated " + DateTime.Now.ToString("h:mm:ss tt")
                           + "  ·  refreshes every " + CameraViewer.DefaultRefreshSeconds + "s";
        }
        catch (Exception ex)
        {
            _failures++; _status.ForeColor = Theme.Danger;
            _status.Text = "Could not load the official image. " + Short(ex.Message);
            // Only when no image has ever been shown does a failure switch to the page view; once
            // a still exists, it stays on screen and only the status reports the error.
            if (_picture.Image is null && _failures >= 1 && !_pageMode) await ShowOfficialPageAsync();
        }
        finally { _fetching = false; }
    }

    private async Task ShowOfficialPageAsync()
    {
        // The camera's page URL is preferred, and the browser fallback address is used when that
        // is null.
        var page = CameraViewer.PageUrl(_camera) ?? CameraViewer.BrowserFallbackUrl(_camera);
        if (string.IsNullOrEmpty(page))
        {
            ShowFallback("This camera has no in-app view. Use Open in browser if an official page is available.");
            return;
        }
        try
        {
            if (_web is null)
            {
                // The browser profile lives in a "webview" folder under UserData.Root instead of
                // the default location.
                var environment = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(UserData.Root, "webview"), null).ConfigureAwait(true);
                _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.BgElevated };
                _stage.Controls.Add(_web);
                // Bringing the web view to the front puts it over both the picture and the hint.
                _web.BringToFront();
                await _web.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // Pop-up requests are cancelled and loaded in this same view, so no separate
                // browser windows appear.
                _web.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    if (!string.IsNullOrWhiteSpace(e.Uri)) _web.CoreWebView2.Navigate(e.Uri);
                };
            }
            _pageMode = true;
            // Page mode needs no polling, so the image timer is stopped here.
            _timer.Stop();
            _picture.Visible = false;
            _hint.Visible = false;
            _refresh.Enabled = true;
            _web.Visible = true;
            _web.CoreWebView2.Navigate(page);
            _status.ForeColor = Theme.CopperPale;
            _status.Text = "Official viewer page  ·  in-app  ·  use Open in browser if this page does not play";
        }
        catch (Exception ex)
        {
            // Any failure while creating or navigating the web view hides it and shows the text
            // hint instead.
            _web?.Hide();
            ShowFallback("The in-app page viewer isn’t available on this PC (" + Short(ex.Message) + "). Use Open in browser.");
        }
    }

    private void ShowFallback(string message)
    {
        // Leaving page mode lets the next forced refresh go back to fetching images.
        _pageMode = false;
        _timer.Stop();
        _picture.Visible = false; _hint.Visible = true; _hint.Text = message;
        _status.ForeColor = Theme.CopperPale;
        _status.Text = "Browser fallback ready";
    }

    private void OpenBrowser()
    {
        // This always uses the browser fallback address, even when a page URL was shown in-app.
        var url = CameraViewer.BrowserFallbackUrl(_camera);
        if (string.IsNullOrEmpty(url))
        {
            MessageBox.Show(this, "No official page is on file for this camera.", "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
        }
        // UseShellExecute hands the address to the shell, which opens it in the default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Could not open the official page.\n" + url + "\n\n" + ex.Message, "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private static string Short(string message)
    {
        // Messages pass through UrlPrivacy.Scrub and are then capped, so a 200-character message
        // becomes its first 140 characters plus an ellipsis.
        message = UrlPrivacy.Scrub(message);
        return message.Length <= 140 ? message : message[..140] + "…";
    }

    /// <summary>
    /// One static client serves every viewer window. Its 15-second timeout surfaces as an exception
    /// that RefreshViewAsync catches and reports.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CamFinder/2.2 (public camera viewer; Sample Softworks)");
        // The Accept header ranks image types first but still allows anything, so HTML replies can
        // arrive and be detected above.
        client.DefaultRequestHeaders.Accept.ParseAdd("image/jpeg,image/png,image/*,*/*");
        return client;
    }
}
