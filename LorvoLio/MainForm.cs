/*
 * Main window of a desktop app for finding public cameras near a reference point given as a ZIP
 * code or a latitude/longitude pair. On load it reads the camera catalog, restores saved filters
 * and fills a grid through ApplyQuery, which every filter control, favorite toggle and list change
 * funnels back into. The current catalog, favorites and hidden ids are shared by the grid, the
 * dialogs and three list-changing paths: refreshing from sources, updating through CatalogUpdater
 * and loading a list file. A license result is rechecked on a timer and after each online check,
 * and EnforceLicense blocks with a required dialog or closes the form when it is no longer valid.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using LorvoLio.Core;
using LorvoLio.Core.ListUpdate;
using LorvoLio.Core.Licensing;

namespace LorvoLio;

internal sealed class MainForm : Form
{
    readonly TextBox _search = new();
    readonly ComboBox _category = new();
    readonly ComboBox _state = new();
    readonly CheckBox _favoritesOnly = new();
    readonly TextBox _zip = new();
    readonly TextBox _lat = new();
    readonly TextBox _lon = new();
    readonly ComboBox _radius = new();
    readonly ComboBox _limit = new();
    readonly Label _originStatus = new();
    readonly Label _status = new();
    readonly Label _licenseLabel = new();
    readonly DataGridView _grid = new();
    readonly Button _openLive;
    readonly Button _openMap;
    readonly Button _favBtn;
    readonly Button _refresh;
    /// <summary>
    /// Starts as an empty catalog so the header and status code can read Cameras, Meta and
    /// SourcePath before LoadCatalog runs in the Load handler.
    /// </summary>
    CameraCatalog _catalog = new() { Cameras = Array.Empty<Camera>(), Meta = new DatabaseMeta(), SourcePath = "" };
    ZipLookup? _zips;
    /// <summary>
    /// Favorite and hidden sets hold camera Id values; both are handed to each query, so changing
    /// them and calling ApplyQuery is enough to update the grid.
    /// </summary>
    readonly HashSet<string> _favorites;
    readonly HashSet<string> _hidden;
    UserSettings _settings;
    /// <summary>
    /// Non-null exactly while RefreshFromSources is running; it doubles as the busy flag that the
    /// list update and file load paths check.
    /// </summary>
    CancellationTokenSource? _refreshCts;
    /// <summary>
    /// True only inside ApplySettingsToUi, so control change events fired while settings are
    /// restored do not run ApplyQuery.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Set while UpdateListAsync awaits the updater, so a refresh from sources cannot start at the
    /// same time.
    /// </summary>
    bool _listBusy;
    readonly LicenseStore _licenses;
    LicenseResult _license;
    /// <summary>
    /// 300,000 ms, so the license is rechecked locally every five minutes.
    /// </summary>
    readonly System.Windows.Forms.Timer _licenseTimer = new() { Interval = 300_000 };
    /// <summary>
    /// Keeps RunOnlineCheckAsync from overlapping itself when the timer fires during a slow online
    /// check.
    /// </summary>
    bool _onlineBusy;
    /// <summary>
    /// Set while either license dialog is open, so EnforceLicense does not open a second modal
    /// dialog on top of the first.
    /// </summary>
    bool _licenseDialogOpen;

    public MainForm(LicenseStore licenses, LicenseResult license)
    {
        _licenses = licenses;
        _license = license;
        Text = "CamFinder Public Camera Finder";
        Theme.StyleForm(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(980, 600);
        ClientSize = new Size(1180, 720);
        // With KeyPreview on, OnKeyDown sees F5, Ctrl+F and Ctrl+D before the focused control, so
        // the shortcuts work from the grid or any text box.
        KeyPreview = true;

        try
        {
            // Reuses the executable's own icon; an empty path or a failed extraction leaves the
            // default icon.
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application;
        }
        catch
        {
            // Keep the default icon if the file is missing.
        }

        _favorites = UserData.LoadFavorites();
        _hidden = UserData.LoadHidden();
        _settings = UserData.LoadSettings();

        var header = BuildHeader();
        var filters = BuildFilters();
        // The buttons come back through out parameters because readonly fields can only be
        // assigned in the constructor.
        var actions = BuildActions(out _openLive, out _openMap, out _favBtn, out _refresh);

        Theme.StyleGrid(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.ColumnHeadersHeight = 32;
        BuildColumns();

        // Double-click and Enter on the grid both open the selected camera, and selection changes
        // keep the action buttons in step with the current row.
        _grid.CellDoubleClick += (_, _) => OpenLivestream();
        _grid.SelectionChanged += (_, _) => UpdateActionState();
        _grid.KeyDown += GridKeyDown;
        _grid.ContextMenuStrip = BuildCameraMenu();

        var status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Theme.BgCard };
        Theme.StyleLabel(_status);
        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.Padding = new Padding(12, 0, 12, 0);
        _status.Text = "Loading…";
        _licenseLabel.Dock = DockStyle.Right;
        _licenseLabel.AutoSize = false;
        _licenseLabel.Width = 420;
        _licenseLabel.TextAlign = ContentAlignment.MiddleRight;
        _licenseLabel.Padding = new Padding(0, 0, 12, 0);
        _licenseLabel.Cursor = Cursors.Hand;
        _licenseLabel.BackColor = Color.Transparent;
        _licenseLabel.Click += (_, _) => ShowLicenseDialog();
        status.Controls.Add(_status);
        status.Controls.Add(_licenseLabel);
        UpdateLicenseLabel();
        // Each tick rechecks the license locally and then starts an online check.
        _licenseTimer.Tick += (_, _) => RecheckLicense();
        _licenseTimer.Start();

        var top = new Panel { Dock = DockStyle.Top, Height = 158, BackColor = Theme.Bg };
        header.Dock = DockStyle.Top;
        filters.Dock = DockStyle.Top;
        actions.Dock = DockStyle.Fill;
        // Docked controls lay out from the last added, so the header lands at the very top, the
        // filters below it, and the actions panel fills what remains.
        top.Controls.Add(actions);
        top.Controls.Add(filters);
        top.Controls.Add(header);

        // The grid is added first so the Fill control takes only the space left after the bottom
        // status bar and the top panel have docked.
        Controls.Add(_grid);
        Controls.Add(status);
        Controls.Add(top);

        // Order matters: states come from the loaded catalog, ApplySettingsToUi needs those states
        // in the combo to restore the saved one, and ApplyQuery runs last because _loading
        // suppresses it while settings are applied.
        Load += (_, _) =>
        {
            LoadCatalog();
            PopulateStates();
            ApplySettingsToUi();
            ApplyQuery();
            if (_settings.CheckListUpdatesAtStartup)
                _ = StartupListCheckAsync();
        };

        // The first online license check waits until the window is visible and is not forced.
        Shown += (_, _) => _ = RunOnlineCheckAsync(false);

        // Filters, favorites and hidden ids are written on close so the next session restores
        // them.
        FormClosing += (_, _) =>
        {
            PersistSettings();
            UserData.SaveFavorites(_favorites);
            UserData.SaveHidden(_hidden);
        };
    }

    /// <summary>
    /// Builds the status bar license text. For a valid license it shows the expiry date, adds a
    /// countdown only within 30 days and highlights it then or when the online check is at the
    /// warning tier; otherwise it shows a red failure text.
    /// </summary>
    void UpdateLicenseLabel()
    {
        Theme.StyleLabel(_licenseLabel);
        if (_license.IsValid && _license.License is { } lic)
        {
            // A missing day count is treated as 0, which falls in the 30-day window and so is
            // shown as "(0 days left)".
            var days = _license.DaysLeft(_licenses.UtcNow) ?? 0;
            var who = string.IsNullOrWhiteSpace(lic.Customer) ? "" : $"Licensed to {lic.Customer}  ·  ";
            var unconfirmed = _license.OnlineTier == OnlineCheckTier.Warning;
            // Example: days = 1 gives "(1 day left)", days = 12 gives "(12 days left)", and days =
            // 45 adds no countdown at all.
            _licenseLabel.Text = $"{who}expires {lic.Expires:yyyy-MM-dd}"
                + (days <= 30 ? $" ({days} day{(days == 1 ? "" : "s")} left)" : "")
                + (unconfirmed ? "  ·  connect to the internet to confirm" : "");
            _licenseLabel.ForeColor = (days <= 30 || unconfirmed) ? Theme.CopperBright : Theme.Steel3;
        }
        else
        {
            _licenseLabel.Text = _license.Status == LicenseStatus.OnlineLimited
                ? "License needs an online check"
                : "Not licensed";
            _licenseLabel.ForeColor = Theme.Danger;
        }
    }

    /// <summary>
    /// Optional license dialog opened from the header button or the status label; afterwards the
    /// license is reread from the store, so any change made in the dialog takes effect, and
    /// EnforceLicense runs in case it is now invalid.
    /// </summary>
    void ShowLicenseDialog()
    {
        _licenseDialogOpen = true;
        try
        {
            using var dlg = new LicenseDialog(_licenses, _license, required: false);
            dlg.ShowDialog(this);
        }
        finally
        {
            _licenseDialogOpen = false;
        }

        // The check runs after the finally block has cleared _licenseDialogOpen; otherwise
        // EnforceLicense would return early and never block.
        _license = _licenses.Check();
        UpdateLicenseLabel();
        EnforceLicense();
    }

    /// <summary>
    /// Timer handler: a fast local check first, then an unforced online check that may replace the
    /// result again when it finishes.
    /// </summary>
    void RecheckLicense()
    {
        _license = _licenses.Check();
        UpdateLicenseLabel();
        EnforceLicense();
        _ = RunOnlineCheckAsync(false);
    }

    /// <summary>
    /// Runs the store's online check on a worker thread and applies its result on the UI thread; a
    /// failure only writes a debug line and leaves the current license result in place.
    /// </summary>
    async Task RunOnlineCheckAsync(bool force)
    {
        if (_onlineBusy || IsDisposed)
            return;
        _onlineBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the label and dialog code below
            // need.
            var result = await Task.Run(() => _licenses.CheckOnlineAsync(force)).ConfigureAwait(true);
            // The form may have been closed while the check was running, so nothing is touched
            // after disposal.
            if (IsDisposed)
                return;
            _license = result;
            UpdateLicenseLabel();
            EnforceLicense();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"CamFinder: online license check failed: {ex.Message}");
        }
        finally
        {
            _onlineBusy = false;
        }
    }

    /// <summary>
    /// Blocks the app while the license is invalid: a required dialog is shown, and anything other
    /// than OK closes the main form.
    /// </summary>
    void EnforceLicense()
    {
        if (_license.IsValid)
            return;
        if (_licenseDialogOpen)
            return;

        // The timer stays stopped while the modal dialog is up so its ticks cannot start more
        // checks; it is restarted only after an OK result, and a Close leaves it stopped.
        _licenseTimer.Stop();
        _licenseDialogOpen = true;
        try
        {
            using var dlg = new LicenseDialog(_licenses, _license, required: true);
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                Close();
                return;
            }
            // The dialog's result is taken as it is rather than rereading the store.
            _license = dlg.Result;
            UpdateLicenseLabel();
            _licenseTimer.Start();
        }
        finally
        {
            _licenseDialogOpen = false;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs on every handle creation, because a recreated window handle would lose the title
        // bar styling.
        Program.TryApplyDarkTitleBar(Handle);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F5)
        {
            e.Handled = true;
            RefreshFromSources();
        }
        else if (e.Control && e.KeyCode == Keys.F)
        {
            e.Handled = true;
            _search.Focus();
            _search.SelectAll();
        }
        else if (e.Control && e.KeyCode == Keys.D)
        {
            e.Handled = true;
            ToggleFavorite();
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Header panel with the title, the subtitle and four right-anchored dialog buttons; its fixed
    /// width is the starting client width, and the anchors keep the buttons at the right edge as
    /// the form resizes.
    /// </summary>
    Control BuildHeader()
    {
        var panel = new Panel { Width = 1180, Height = 58, BackColor = Theme.Bg, Padding = new Padding(0) };

        var bar = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Theme.Copper };
        var title = new Label
        {
            Text = "CamFinder",
            Font = Theme.TitleFont,
            Location = new Point(16, 6),
            Size = new Size(220, 28)
        };
        Theme.StyleLabel(title, bold: true);
        title.ForeColor = Theme.CopperPale;

        var subtitle = new Label
        {
            Text = "Public cameras  ·  United States  ·  Harbor Lantern Software",
            Location = new Point(16, 32),
            Size = new Size(500, 18)
        };
        Theme.StyleLabel(subtitle, muted: true);

        var licenseBtn = Theme.MakeButton("&License…");
        licenseBtn.Size = new Size(90, 26);
        licenseBtn.Location = new Point(860, 16);
        licenseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        licenseBtn.Click += (_, _) => ShowLicenseDialog();

        var sourcesBtn = Theme.MakeButton("&Sources…");
        sourcesBtn.Size = new Size(100, 26);
        sourcesBtn.Location = new Point(960, 16);
        sourcesBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        sourcesBtn.Click += (_, _) => ShowSourceStatus();

        var listBtn = Theme.MakeButton("List &update…");
        listBtn.Size = new Size(110, 26);
        listBtn.Location = new Point(740, 16);
        listBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        listBtn.Click += (_, _) => ShowListUpdateDialog();

        var aboutBtn = Theme.MakeButton("&About…");
        aboutBtn.Size = new Size(90, 26);
        aboutBtn.Location = new Point(1070, 16);
        aboutBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        aboutBtn.Click += (_, _) =>
        {
            // The about dialog gets the current catalog metadata and counts, with 0 ZIPs when no
            // ZIP lookup could be opened.
            using var dlg = new AboutDialog(_catalog.Meta, _catalog.Cameras.Count, _zips?.Count ?? 0);
            dlg.ShowDialog(this);
        };

        panel.Controls.Add(aboutBtn);
        panel.Controls.Add(listBtn);
        panel.Controls.Add(licenseBtn);
        panel.Controls.Add(sourcesBtn);
        panel.Controls.Add(subtitle);
        panel.Controls.Add(title);
        panel.Controls.Add(bar);
        return panel;
    }

    /// <summary>
    /// Filter row; the search, category, state and favorites controls requery at once, while the
    /// ZIP and coordinate boxes apply only on Enter or the Apply button, which also saves settings.
    /// </summary>
    Control BuildFilters()
    {
        // Local helper that places a small muted caption above a field.
        Label L(string t, int x, int y)
        {
            var lab = new Label { Text = t, Location = new Point(x, y), Size = new Size(70, 16) };
            Theme.StyleLabel(lab, muted: true);
            return lab;
        }

        var panel = new Panel { Height = 68, BackColor = Theme.Bg, Padding = new Padding(12, 6, 12, 0) };

        Theme.StyleField(_search);
        _search.PlaceholderText = "Search name, road, county…";
        _search.Location = new Point(16, 22);
        _search.Size = new Size(220, 24);
        _search.TextChanged += (_, _) => ApplyQuery();

        _category.DropDownStyle = ComboBoxStyle.DropDownList;
        Theme.StyleCombo(_category);
        // The category names shown here are compared against camera categories inside the query,
        // and "All" is the value for no category filter.
        _category.Items.AddRange(new object[] { "All", "Traffic", "Beach", "Skyline", "Weather" });
        _category.SelectedIndex = 0;
        _category.Location = new Point(248, 22);
        _category.Width = 110;
        _category.SelectedIndexChanged += (_, _) => ApplyQuery();

        _state.DropDownStyle = ComboBoxStyle.DropDownList;
        Theme.StyleCombo(_state);
        // Only "All" exists until PopulateStates adds the states found in the loaded catalog.
        _state.Items.Add("All");
        _state.SelectedIndex = 0;
        _state.Location = new Point(366, 22);
        _state.Width = 80;
        _state.SelectedIndexChanged += (_, _) => ApplyQuery();

        _favoritesOnly.Text = "Favorites only";
        _favoritesOnly.ForeColor = Theme.CopperPale;
        _favoritesOnly.AutoSize = true;
        _favoritesOnly.Location = new Point(538, 24);
        _favoritesOnly.FlatStyle = FlatStyle.Flat;
        _favoritesOnly.CheckedChanged += (_, _) => ApplyQuery();

        Theme.StyleField(_zip);
        _zip.PlaceholderText = "ZIP";
        _zip.Location = new Point(680, 22);
        _zip.Size = new Size(70, 24);
        // Starts on the default ZIP; ApplySettingsToUi later replaces it with the saved ZIP when
        // there is one.
        _zip.Text = AppInfo.DefaultZip;

        Theme.StyleField(_lat);
        _lat.PlaceholderText = "Lat";
        _lat.Location = new Point(756, 22);
        _lat.Size = new Size(80, 24);

        Theme.StyleField(_lon);
        _lon.PlaceholderText = "Lon";
        _lon.Location = new Point(842, 22);
        _lon.Size = new Size(80, 24);

        var apply = Theme.MakeButton("&Apply", primary: true);
        apply.Location = new Point(928, 20);
        apply.Size = new Size(80, 26);
        apply.Click += (_, _) => ApplyQuery(persist: true);

        _zip.KeyDown += EnterApplies;
        _lat.KeyDown += EnterApplies;
        _lon.KeyDown += EnterApplies;

        panel.Controls.AddRange(new Control[]
        {
            L("Search", 16, 4), L("Category", 248, 4), L("State", 366, 4),
            L("ZIP", 680, 4), L("Latitude", 756, 4), L("Longitude", 842, 4),
            _search, _category, _state, _favoritesOnly, _zip, _lat, _lon, apply
        });

        return panel;
    }

    /// <summary>
    /// Action row with the camera buttons, the radius and limit drop-downs and the origin status
    /// label that ApplyQuery fills with the reference point or an input error.
    /// </summary>
    Control BuildActions(out Button openLive, out Button openMap, out Button fav, out Button refresh)
    {
        var panel = new Panel { Width = 1180, Height = 32, BackColor = Theme.Bg, Padding = new Padding(12, 0, 12, 0) };

        openLive = Theme.MakeButton("&View camera", primary: true);
        openLive.Location = new Point(16, 2);
        openLive.Size = new Size(140, 26);
        openLive.Click += (_, _) => OpenLivestream();

        openMap = Theme.MakeButton("Open on &map");
        openMap.Location = new Point(164, 2);
        openMap.Size = new Size(120, 26);
        openMap.Click += (_, _) => OpenMap();

        fav = Theme.MakeButton("☆  &Favorite");
        fav.Location = new Point(292, 2);
        fav.Size = new Size(120, 26);
        fav.Click += (_, _) => ToggleFavorite();

        refresh = Theme.MakeButton("&Refresh list");
        refresh.Location = new Point(420, 2);
        refresh.Size = new Size(110, 26);
        refresh.Click += (_, _) => RefreshFromSources();

        _radius.DropDownStyle = ComboBoxStyle.DropDownList;
        Theme.StyleCombo(_radius);
        _radius.Items.AddRange(new object[] { "5", "10", "25", "50", "75", "100" });
        _radius.SelectedItem = "25";
        _radius.Location = new Point(680, 2);
        _radius.Size = new Size(60, 24);
        // The _loading check skips the requery while ApplySettingsToUi is restoring the saved
        // selection.
        _radius.SelectedIndexChanged += (_, _) => { if (!_loading) ApplyQuery(); };

        _limit.DropDownStyle = ComboBoxStyle.DropDownList;
        Theme.StyleCombo(_limit);
        // "All" means no row limit; ApplyQuery turns it into a null Limit.
        _limit.Items.AddRange(new object[] { "10", "25", "50", "100", "250", "All" });
        _limit.SelectedItem = "50";
        _limit.Location = new Point(800, 2);
        _limit.Width = 70;
        _limit.SelectedIndexChanged += (_, _) => { if (!_loading) ApplyQuery(); };

        var radiusLab = new Label { Text = "Radius (mi)", Location = new Point(636, 6), Size = new Size(44, 18), TextAlign = ContentAlignment.MiddleRight };
        var limitLab = new Label { Text = "Limit", Location = new Point(762, 6), Size = new Size(36, 18), TextAlign = ContentAlignment.MiddleRight };
        Theme.StyleLabel(radiusLab, muted: true);
        Theme.StyleLabel(limitLab, muted: true);
        radiusLab.Location = new Point(636, 6);
        limitLab.Location = new Point(762, 6);

        Theme.StyleLabel(_originStatus, muted: true);
        _originStatus.Location = new Point(880, 6);
        _originStatus.Size = new Size(280, 18);
        _originStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        panel.Controls.AddRange(new Control[] { openLive, openMap, fav, refresh, radiusLab, _radius, limitLab, _limit, _originStatus });
        return panel;
    }

    /// <summary>
    /// Shared KeyDown handler for the ZIP and coordinate boxes; Enter applies and saves the query,
    /// and SuppressKeyPress keeps the key from also reaching the text box.
    /// </summary>
    void EnterApplies(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        ApplyQuery(persist: true);
    }

    /// <summary>
    /// Column order must match the positional values passed to Rows.Add in ApplyQuery; sorting is
    /// off so the grid keeps the order the query returns.
    /// </summary>
    void BuildColumns()
    {
        _grid.AutoGenerateColumns = false;
        _grid.Columns.Clear();

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Fav",
            HeaderText = "★",
            Width = 36,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Miles",
            HeaderText = "Miles",
            Width = 70,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N1" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Name",
            HeaderText = "Name",
            Width = 280,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Roadway",
            HeaderText = "Road / location",
            Width = 180,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Category",
            HeaderText = "Category",
            Width = 80,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Direction",
            HeaderText = "Direction",
            Width = 100,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "County",
            HeaderText = "County",
            Width = 100,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Region",
            HeaderText = "Region",
            Width = 100,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Source",
            HeaderText = "Source",
            Width = 110,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Lat",
            HeaderText = "Lat",
            Width = 80,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Format = "N4" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Lon",
            HeaderText = "Lon",
            Width = 80,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Format = "N4" }
        });
    }

    /// <summary>
    /// Rebuilds the state drop-down from the distinct non-blank states in the catalog, compared
    /// without regard to case and sorted, then reselects the previous choice, falling back to "All"
    /// when that state is gone.
    /// </summary>
    void PopulateStates()
    {
        var current = _state.SelectedItem?.ToString() ?? "All";
        var states = _catalog.Cameras
            .Select(c => c.State)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _state.Items.Clear();
        _state.Items.Add("All");
        foreach (var s in states)
            _state.Items.Add(s);

        SelectCombo(_state, current, "All");
    }

    /// <summary>
    /// Prefers the user cache database, then the legacy cache path, and hands the bundled database
    /// and JSON to LoadResilient as fallbacks. Any exception leaves an empty catalog and a warning,
    /// so the form still opens.
    /// </summary>
    void LoadCatalog()
    {
        try
        {
            var sqlite = File.Exists(UserData.CacheSqlitePath) ? UserData.CacheSqlitePath
                : File.Exists(UserData.LegacyCacheSqlitePath) ? UserData.LegacyCacheSqlitePath
                : null;
            _catalog = CameraCatalogStore.LoadResilient(sqlite, UserData.BundledSqlite(), UserData.BundledJson());
            // ZIP lookup tries the same cache first and then the bundled database; if both fail
            // _zips stays null and only the default ZIP resolves.
            _zips = TryZipLookup(sqlite) ?? TryZipLookup(UserData.BundledSqlite());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not load the camera database. The app will still start, but the list may be empty.\n{ex.Message}",
                "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _catalog = new CameraCatalog { Cameras = Array.Empty<Camera>(), Meta = new DatabaseMeta(), SourcePath = "" };
        }
    }

    /// <summary>
    /// Returns null for an empty path, a missing file or any error while opening, so callers can
    /// chain alternatives with ??.
    /// </summary>
    static ZipLookup? TryZipLookup(string? sqlite)
    {
        try
        {
            return !string.IsNullOrEmpty(sqlite) && File.Exists(sqlite) ? new ZipLookup(sqlite) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The hidden set itself is passed to the dialog; when the dialog reports a change, the set is
    /// saved and the grid is rebuilt without the hidden cameras.
    /// </summary>
    void ShowSourceStatus()
    {
        using var dlg = new SourceStatusDialog(_catalog.SourceStatuses, _hidden, _catalog.Cameras);
        dlg.ShowDialog(this);
        if (dlg.HiddenChanged)
        {
            UserData.SaveHidden(_hidden);
            ApplyQuery();
        }
    }

    ContextMenuStrip BuildCameraMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("View in app", null, (_, _) => OpenLivestream());
        menu.Items.Add("Open in browser", null, (_, _) => OpenSelectedInBrowser());
        menu.Items.Add("Open on map", null, (_, _) => OpenMap());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Favorite / unfavorite", null, (_, _) => ToggleFavorite());
        menu.Items.Add("Mark as unavailable", null, (_, _) => ToggleUnavailable());
        return menu;
    }

    /// <summary>
    /// Toggles the selected camera in the hidden set: Add returns false when the Id is already
    /// present, and the Id is removed instead. The set is saved and the query rerun each time.
    /// </summary>
    void ToggleUnavailable()
    {
        var match = SelectedMatch();
        if (match is null)
            return;
        if (!_hidden.Add(match.Camera.Id))
            _hidden.Remove(match.Camera.Id);
        UserData.SaveHidden(_hidden);
        ApplyQuery();
    }

    /// <summary>
    /// Restores saved filters into the controls with _loading set, so none of the change events
    /// requery. Blank settings fall back to the default ZIP, radius 25, "All" and limit 50, and a
    /// saved radius missing from the list also falls back to 25.
    /// </summary>
    void ApplySettingsToUi()
    {
        _loading = true;

        _zip.Text = string.IsNullOrWhiteSpace(_settings.Zip) ? AppInfo.DefaultZip : _settings.Zip;
        _lat.Text = _settings.Lat;
        _lon.Text = _settings.Lon;

        var radiusValue = string.IsNullOrWhiteSpace(_settings.Radius) ? "25" : _settings.Radius.Trim();
        if (_radius.Items.Contains(radiusValue))
            _radius.SelectedItem = radiusValue;
        else
            _radius.SelectedItem = "25";
        _search.Text = _settings.Search;
        _favoritesOnly.Checked = _settings.FavoritesOnly;
        SelectCombo(_category, _settings.Category, "All");
        // The saved state is restored into the combo PopulateStates has just filled, which is why
        // the Load handler calls that first.
        SelectCombo(_state, _settings.Region, "All");
        SelectCombo(_limit, string.IsNullOrEmpty(_settings.Limit) ? "50" : _settings.Limit, "50");

        _loading = false;
    }

    /// <summary>
    /// Selects the item whose text equals value ignoring case, or the fallback item, or index 0
    /// when even the fallback is missing. Example: value "ca" with items "All", "CA" selects "CA";
    /// value "ZZ" selects "All". If several items match, the last one wins.
    /// </summary>
    static void SelectCombo(ComboBox box, string? value, string fallback)
    {
        var wanted = string.IsNullOrWhiteSpace(value) ? fallback : value;
        var idx = -1;
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (string.Equals(box.Items[i]?.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
                idx = i;
        }

        box.SelectedIndex = idx >= 0 ? idx : Math.Max(0, box.Items.IndexOf(fallback));
    }

    /// <summary>
    /// Copies the current control values into the settings object and writes it; null selections
    /// are stored as "50" for the limit and "All" for category and state.
    /// </summary>
    void PersistSettings()
    {
        _settings.Zip = _zip.Text.Trim();
        _settings.Lat = _lat.Text.Trim();
        _settings.Lon = _lon.Text.Trim();
        _settings.Radius = _radius.Text.Trim();
        _settings.Limit = _limit.SelectedItem?.ToString() ?? "50";
        _settings.Category = _category.SelectedItem?.ToString() ?? "All";
        _settings.Region = _state.SelectedItem?.ToString() ?? "All";
        _settings.Search = _search.Text;
        _settings.FavoritesOnly = _favoritesOnly.Checked;
        UserData.SaveSettings(_settings);
    }

    /// <summary>
    /// Resolves the reference point. Text in either coordinate box means coordinates are used, and
    /// both must parse and be in range, or an error is returned. Otherwise the ZIP is looked up,
    /// with a blank box meaning the default ZIP.
    /// </summary>
    bool TryGetOrigin(out double lat, out double lon, out string label, out string? error)
    {
        // These fallback values are what the out parameters hold if the method returns false.
        lat = AppInfo.FallbackZipLat;
        lon = AppInfo.FallbackZipLon;
        label = "fallback 10001";
        error = null;

        var latText = _lat.Text.Trim();
        var lonText = _lon.Text.Trim();

        if (latText.Length > 0 || lonText.Length > 0)
        {
            if (Geo.TryParseNumber(latText, out lat) && Geo.TryParseNumber(lonText, out lon) && Geo.IsValidLatLon(lat, lon))
            {
                label = $"coordinates {lat.ToString("F4", CultureInfo.InvariantCulture)}, {lon.ToString("F4", CultureInfo.InvariantCulture)}";
                return true;
            }

            error = "Enter a valid latitude and longitude, or clear those boxes and use a ZIP.";
            return false;
        }

        var zip = string.IsNullOrWhiteSpace(_zip.Text) ? AppInfo.DefaultZip : _zip.Text;
        var centroid = _zips?.Find(zip);
        if (centroid is null)
        {
            // When no lookup is available or the ZIP is not in it, the default ZIP still resolves
            // to built-in coordinates, so the first run works without ZIP data.
            if (Geo.NormalizeZip(zip) == AppInfo.DefaultZip)
            {
                lat = AppInfo.FallbackZipLat;
                lon = AppInfo.FallbackZipLon;
                label = "ZIP 10001 (built-in centroid)";
                return true;
            }

            error = $"ZIP {Geo.NormalizeZip(zip)} was not found in the bundled US ZIP list.";
            return false;
        }

        lat = centroid.Latitude;
        lon = centroid.Longitude;
        var place = string.IsNullOrEmpty(centroid.Place) ? "" : $"{centroid.Place}, ";
        label = $"ZIP {centroid.Zip} — {place}{centroid.State}";
        return true;
    }

    /// <summary>
    /// Central refresh of the grid: resolves the origin, validates the radius and limit, builds a
    /// CameraQuery, refills the grid, selects the first row and writes the summary line. An invalid
    /// origin or radius only shows an error in the origin label and leaves the previous rows on
    /// screen.
    /// </summary>
    void ApplyQuery(bool persist = false)
    {
        if (_loading)
            return;

        if (persist)
            PersistSettings();

        if (!TryGetOrigin(out var originLat, out var originLon, out var label, out var error))
        {
            _originStatus.Text = error ?? "Invalid reference point";
            _originStatus.ForeColor = Theme.Danger;
            return;
        }

        _originStatus.ForeColor = Theme.CopperPale;
        _originStatus.Text = "From " + label;

        // An empty radius box keeps the default radius; a value that does not parse or is zero or
        // negative is rejected.
        double radius = AppInfo.DefaultRadiusMiles;
        if (_radius.Text.Trim().Length > 0)
        {
            if (!Geo.TryParseNumber(_radius.Text, out radius) || radius <= 0d)
            {
                _originStatus.ForeColor = Theme.Danger;
                _originStatus.Text = "Radius must be a number of miles, up to 100.";
                return;
            }
        }

        // A radius above the maximum is clamped, and the box is set to show the clamped value.
        if (radius > AppInfo.MaxRadiusMiles)
        {
            radius = AppInfo.MaxRadiusMiles;
            _radius.Text = AppInfo.MaxRadiusMiles.ToString(CultureInfo.InvariantCulture);
        }

        // Example: "100" gives Limit 100, "All" gives null, meaning no limit; text that does not
        // parse or is 0 or less also gives null.
        int? limit = null;
        var limitText = _limit.SelectedItem?.ToString() ?? "50";
        if (!limitText.Equals("All", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(limitText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLimit) && parsedLimit > 0)
            limit = parsedLimit;

        var query = new CameraQuery
        {
            OriginLat = originLat,
            OriginLon = originLon,
            OriginLabel = label,
            Search = _search.Text,
            Category = _category.SelectedItem?.ToString(),
            RadiusMiles = radius,
            State = _state.SelectedItem?.ToString(),
            Limit = limit,
            FavoriteIds = _favorites,
            FavoritesOnly = _favoritesOnly.Checked,
            HiddenIds = _hidden
        };

        var matches = CameraCatalogStore.Query(_catalog.Cameras, query).ToList();

        _grid.Rows.Clear();
        foreach (var m in matches)
        {
            var c = m.Camera;
            var idx = _grid.Rows.Add(
                m.IsFavorite ? "★" : "",
                m.Miles,
                c.Name,
                string.IsNullOrEmpty(c.Roadway) ? c.Location : c.Roadway,
                c.Category,
                c.Direction,
                c.County,
                c.Region,
                c.Source,
                c.Latitude,
                c.Longitude);
            // The CameraMatch is kept on the row so SelectedMatch and the actions can read the
            // camera without looking it up again.
            _grid.Rows[idx].Tag = m;
        }

        if (_grid.Rows.Count > 0)
            _grid.Rows[0].Selected = true;

        UpdateActionState();

        // Per-category counts for the status line, ordered by category name. Example: 3 beach and
        // 12 traffic matches give "Beach 3 · Traffic 12".
        var groups = matches.GroupBy(x => x.Camera.Category)
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Key} {g.Count()}");

        var radiusText = $"within {radius:0.#} mi (max 100)";
        var limitStatus = limit is null ? "all matches" : $"top {limit}";
        _status.Text = $"{matches.Count:N0} shown ({string.Join(" · ", groups)})  ·  {limitStatus}, {radiusText}  ·  "
            + $"{_catalog.Cameras.Count:N0} cameras in database  ·  {(_zips?.Count ?? 0):N0} US ZIPs";
    }

    /// <summary>
    /// Returns the match of the first selected row, or null when no row is selected or its Tag is
    /// not a CameraMatch.
    /// </summary>
    CameraMatch? SelectedMatch()
    {
        if (_grid.SelectedRows.Count == 0)
            return null;
        return _grid.SelectedRows[0].Tag as CameraMatch;
    }

    /// <summary>
    /// Enables View only when the camera can be shown in the app or has a viewer or snapshot URL,
    /// the same test OpenLivestream uses; map and favorite need only a selection, and the favorite
    /// caption follows the match's favorite flag.
    /// </summary>
    void UpdateActionState()
    {
        var match = SelectedMatch();
        var has = match is not null;
        _openLive.Enabled = has
            && (CameraViewer.CanViewInApp(match!.Camera)
                || !string.IsNullOrWhiteSpace(match.Camera.ViewerUrl)
                || !string.IsNullOrWhiteSpace(match.Camera.SnapshotUrl));
        _openMap.Enabled = has;
        _favBtn.Enabled = has;
        if (has)
            _favBtn.Text = match!.IsFavorite ? "★  Unfavorite" : "☆  &Favorite";
        else
            _favBtn.Text = "☆  &Favorite";
    }

    void GridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            OpenLivestream();
        }
    }

    /// <summary>
    /// Opens a non-modal viewer owned by this form. If creating or showing it throws, the camera's
    /// browser fallback URL is opened instead, and a warning appears only when no such URL exists.
    /// </summary>
    void OpenLivestream()
    {
        var match = SelectedMatch();
        if (match is null)
            return;

        var c = match.Camera;
        if (CameraViewer.CanViewInApp(c) || !string.IsNullOrWhiteSpace(c.SnapshotUrl) || !string.IsNullOrWhiteSpace(c.ViewerUrl))
        {
            try
            {
                var viewer = new ViewerForm(c);
                viewer.Show(this);
            }
            catch (Exception ex)
            {
                var fallback = CameraViewer.BrowserFallbackUrl(c);
                if (!string.IsNullOrEmpty(fallback))
                {
                    _status.Text = "In-app viewer could not start; opened the official page in the browser.";
                    OpenUrl(fallback, "official camera page");
                }
                else
                {
                    MessageBox.Show(this, $"Could not open the in-app viewer.\n{ex.Message}",
                        "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }

    void OpenSelectedInBrowser()
    {
        var match = SelectedMatch();
        if (match is null)
            return;
        var url = CameraViewer.BrowserFallbackUrl(match.Camera);
        if (string.IsNullOrEmpty(url))
            return;
        OpenUrl(url, "official camera page");
    }

    void OpenMap()
    {
        var match = SelectedMatch();
        if (match is null)
            return;
        OpenUrl(Geo.GoogleMapsUrl(match.Camera.Latitude, match.Camera.Longitude), "map");
    }

    /// <summary>
    /// UseShellExecute is set so the URL goes to the system's default handler rather than being
    /// started as a program; a failure shows the URL in a warning.
    /// </summary>
    void OpenUrl(string url, string what)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open the {what}.\n{url}\n\n{ex.Message}",
                "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Toggles the camera Id in favorites, saves the set and requeries, then reselects the same
    /// camera because ApplyQuery rebuilt every row and moved the selection to the first one.
    /// </summary>
    void ToggleFavorite()
    {
        var match = SelectedMatch();
        if (match is null)
            return;

        if (!_favorites.Add(match.Camera.Id))
            _favorites.Remove(match.Camera.Id);
        UserData.SaveFavorites(_favorites);
        ApplyQuery();

        // With "Favorites only" checked, an unfavorited camera leaves the results, no row matches
        // and the first row stays selected.
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is CameraMatch m && m.Camera.Id == match.Camera.Id)
            {
                row.Selected = true;
                // Setting CurrentCell to the Name column also moves focus there and scrolls the
                // row into view.
                _grid.CurrentCell = row.Cells[2];
                break;
            }
        }
    }

    /// <summary>
    /// Refresh button handler that also acts as its Cancel button: a second press while a refresh
    /// runs only cancels the token. Each source is fetched, a new cache database is written, and
    /// the catalog is reloaded from that file.
    /// </summary>
    async void RefreshFromSources()
    {
        if (_refreshCts is not null)
        {
            _refreshCts.Cancel();
            return;
        }

        // A list update from the dialog holds _listBusy, and both paths write the same cache
        // database, so they do not run together.
        if (_listBusy)
        {
            _status.Text = "A camera list update is running. Try Refresh list again when it finishes.";
            return;
        }

        _refreshCts = new CancellationTokenSource();
        var token = _refreshCts.Token;
        _refresh.Text = "Cancel";
        _status.Text = "Refreshing official camera lists…";

        try
        {
            var config = SourceConfig.Load(UserData.Root, null);
            var svc = new RefreshService(config: config);
            // Progress created on the UI thread posts its callbacks back to it, so the status
            // label can be set from the refresh work.
            var progress = new Progress<string>(msg =>
            {
                _status.Text = msg;
            });

            var result = await svc.RefreshAsync(_catalog.Cameras, _catalog.SourceStatuses, progress, token).ConfigureAwait(true);

            // A canceled result is routed to the cancel handler below so the cancel message and
            // cleanup are shared.
            if (result.Canceled)
                throw new OperationCanceledException(token);

            // An empty result leaves the existing catalog and cache untouched; the finally block
            // still restores the button.
            if (result.Cameras.Count == 0)
            {
                _status.Text = "Refresh finished, but no cameras were available. The previous list is unchanged.";
                return;
            }

            // Existing metadata is copied first so keys this refresh does not set are kept; the
            // build time, camera count and note are then overwritten.
            var meta = new DatabaseMeta();
            foreach (var kv in _catalog.Meta.Values)
                meta.Values[kv.Key] = kv.Value;
            meta.Values["built_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            meta.Values["camera_count"] = result.Cameras.Count.ToString(CultureInfo.InvariantCulture);
            meta.Values["refresh_note"] = "Refreshed per source from official 511/DOT lists. A failed source keeps its last known good list; curated webcams stay bundled.";

            var outSqlite = UserData.CacheSqlitePath;
            Directory.CreateDirectory(Path.GetDirectoryName(outSqlite)!);

            // ZIP rows are taken from the database in use (cache, then legacy cache, then
            // bundled), with the bundled one as a second try when none are found, so the rewritten
            // cache keeps its ZIP data.
            var sourceSqlite = UserData.BundledSqlite();
            if (File.Exists(UserData.CacheSqlitePath))
                sourceSqlite = UserData.CacheSqlitePath;
            else if (File.Exists(UserData.LegacyCacheSqlitePath))
                sourceSqlite = UserData.LegacyCacheSqlitePath;

            var zips = File.Exists(sourceSqlite) ? CameraCatalogStore.LoadAllZips(sourceSqlite) : new List<ZipCentroid>();
            if (zips.Count == 0 && File.Exists(UserData.BundledSqlite()))
                zips = CameraCatalogStore.LoadAllZips(UserData.BundledSqlite());

            CameraCatalogStore.WriteSqlite(outSqlite, result.Cameras, meta, zips, result.Statuses);
            // Reloading from the file just written makes the grid show exactly what was saved.
            _catalog = CameraCatalogStore.LoadSqlite(outSqlite);
            _zips = TryZipLookup(outSqlite) ?? TryZipLookup(UserData.BundledSqlite());
            PopulateStates();
            ApplyQuery();

            var ok = result.Statuses.Count(s => s.Health == SourceHealth.Ok);
            // Stale and Empty sources are counted as kept last known good; Failed and SkippedNoKey
            // as skipped.
            var stale = result.Statuses.Count(s => s.Health is SourceHealth.Stale or SourceHealth.Empty);
            var skipped = result.Statuses.Count(s => s.Health is SourceHealth.Failed or SourceHealth.SkippedNoKey);
            _status.Text = $"Refresh finished  ·  {ok} source(s) OK, {stale} kept last known good, {skipped} skipped  ·  {_catalog.Cameras.Count:N0} cameras.";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Refresh cancelled. Showing the previous list.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not refresh the camera lists. The bundled or last-saved list is still available.\n\n{ex.Message}",
                "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _status.Text = "Refresh failed — still using the local list.";
        }
        finally
        {
            // Disposing and clearing the source here ends the busy state on every path, including
            // the early return and the error paths.
            _refreshCts.Dispose();
            _refreshCts = null;
            _refresh.Text = "&Refresh list";
        }
    }

    string DescribeList() => LocalListState.From(_catalog).Describe();

    /// <summary>
    /// Needs a valid license; otherwise EnforceLicense runs instead. The dialog gets delegates for
    /// describing, checking, loading a file and the startup option, and calls back into this form
    /// through them.
    /// </summary>
    void ShowListUpdateDialog()
    {
        if (!_license.IsValid)
        {
            EnforceLicense();
            return;
        }
        using var dlg = new ListUpdateDialog(
            describeCurrent: DescribeList,
            check: (progress, token) => UpdateListAsync(progress, token),
            loadFile: LoadListFile,
            checkAtStartup: _settings.CheckListUpdatesAtStartup,
            setCheckAtStartup: on =>
            {
                _settings.CheckListUpdatesAtStartup = on;
                UserData.SaveSettings(_settings);
            });
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Runs one update through CatalogUpdater against the cache database. It refuses while
    /// unlicensed or while another refresh or update is running, and adopts the resulting catalog
    /// only when the list was actually updated.
    /// </summary>
    async Task<UpdateResult> UpdateListAsync(IProgress<string>? progress, CancellationToken token)
    {
        if (!_license.IsValid)
            return new UpdateResult(UpdateOutcome.Failed, "A valid license is needed to update the list.", null, null);
        if (_refreshCts is not null || _listBusy)
            return new UpdateResult(UpdateOutcome.Failed, "A list refresh or update is already running. Try again when it finishes.", null, null);

        _listBusy = true;
        try
        {
            // CAMFINDER_LIST_CHECK_URL overrides the manifest address (development and tests);
            // unset or blank, the updater keeps its own address and host pinning.
            var listUrl = Environment.GetEnvironmentVariable("CAMFINDER_LIST_CHECK_URL");
            var updater = new CatalogUpdater(manifestUrl: string.IsNullOrWhiteSpace(listUrl) ? null : listUrl.Trim());
            var result = await updater
                .CheckAndUpdateAsync(_catalog, UserData.CacheSqlitePath, UserData.ZipSources(), progress, token)
                .ConfigureAwait(true);
            AdoptListResult(result);
            return result;
        }
        finally
        {
            _listBusy = false;
        }
    }

    /// <summary>
    /// Synchronous version for a list file chosen in the dialog, with the same license and busy
    /// checks and the same adoption of an updated catalog.
    /// </summary>
    UpdateResult LoadListFile(string path)
    {
        if (!_license.IsValid)
            return new UpdateResult(UpdateOutcome.Failed, "A valid license is needed to load a list.", null, null);
        if (_refreshCts is not null || _listBusy)
            return new UpdateResult(UpdateOutcome.Failed, "A list refresh or update is already running. Try again when it finishes.", null, null);

        var updater = new CatalogUpdater();
        var result = updater.LoadFile(path, _catalog, UserData.CacheSqlitePath, UserData.ZipSources());
        AdoptListResult(result);
        return result;
    }

    /// <summary>
    /// Any outcome other than Updated with a catalog changes nothing. On an update, the ZIP lookup
    /// is reopened from the cache, then states and grid are rebuilt.
    /// </summary>
    void AdoptListResult(UpdateResult result)
    {
        if (result.Outcome != UpdateOutcome.Updated || result.Catalog is null)
            return;
        _catalog = result.Catalog;
        _zips = TryZipLookup(UserData.CacheSqlitePath) ?? TryZipLookup(UserData.BundledSqlite());
        PopulateStates();
        ApplyQuery();
    }

    /// <summary>
    /// Fire-and-forget check started from the Load handler when enabled in settings; it reports
    /// only an actual update and ignores every failure.
    /// </summary>
    async Task StartupListCheckAsync()
    {
        try
        {
            var result = await UpdateListAsync(null, CancellationToken.None).ConfigureAwait(true);
            if (result.Outcome == UpdateOutcome.Updated)
                _status.Text = result.Message;
        }
        catch
        {
            // Startup list refresh is best effort; the local list already works.
        }
    }
}
