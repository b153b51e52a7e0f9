/*
 * Shows a read-only grid with one row per source status, sorted by name, and a list of cameras
 * whose ids are in the caller's hidden set. Restore removes the selected id from that same set
 * object, so the caller sees the change without a copy coming back. HiddenChanged tells the caller
 * whether there is anything to save. The config button writes an example sources file into the
 * user data folder if none exists, then opens the folder in the shell. The dark title bar is
 * applied once the handle exists.
 */
using LorvoLio.Core;

namespace LorvoLio;

/// <summary>Per-source status table + restore of user-hidden cameras.</summary>
internal sealed class SourceStatusDialog : Form
{
    /// <summary>
    /// Becomes true only after a Restore actually removed an id. The dialog never writes the hidden
    /// set to disk itself.
    /// </summary>
    public bool HiddenChanged { get; private set; }

    /// <summary>
    /// The hidden set is edited in place. Hidden ids with no matching entry in cameras never appear
    /// in the list, so they cannot be restored here.
    /// </summary>
    public SourceStatusDialog(
        IReadOnlyList<SourceStatus> statuses,
        HashSet<string> hidden,
        IReadOnlyList<Camera> cameras)
    {
        Text = "Camera sources — CamFinder";
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // With Dpi scaling and a 96 base, the pixel sizes below are laid out for 100% and grow
        // with the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(760, 520);
        ShowInTaskbar = false;

        var intro = new Label
        {
            Text = "Each official source refreshes on its own. If one feed fails, times out, or is missing a key, "
                + "CamFinder keeps that source's last known good list and the rest of the country keeps working.",
            Location = new Point(16, 12),
            Size = new Size(728, 36),
        };
        Theme.StyleLabel(intro, pale: true);

        var grid = new DataGridView
        {
            Location = new Point(16, 52),
            Size = new Size(728, 280),
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        Theme.StyleGrid(grid);
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Source",
            HeaderText = "Source",
            FillWeight = 28,
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Status",
            HeaderText = "Status",
            FillWeight = 18,
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Cameras",
            HeaderText = "Cameras",
            FillWeight = 12,
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "LastOk",
            HeaderText = "Last success",
            FillWeight = 18,
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Notes",
            HeaderText = "Notes",
            FillWeight = 24,
        });

        foreach (SourceStatus s in statuses.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A missing success time shows as a dash. Otherwise the time is converted to local
            // time and shown on a 12-hour clock with AM/PM text from the current culture.
            string last = s.LastSuccessUtc is { } dt
                ? dt.ToLocalTime().ToString("yyyy-MM-dd h:mm tt", System.Globalization.CultureInfo.CurrentCulture)
                : "—";
            // Rows.Add returns the new row's index, which is used just below to colour it. Under
            // en-US, "N0" shows a count of 1234 as "1,234".
            int row = grid.Rows.Add(s.Name, s.HealthLabel, s.CameraCount.ToString("N0"), last, s.Message);
            // Failed rows use the danger colour and Stale rows bright copper. Any other health
            // keeps the grid's default text colour.
            if (s.Health == SourceHealth.Failed)
            {
                grid.Rows[row].DefaultCellStyle.ForeColor = Theme.Danger;
            }
            else if (s.Health == SourceHealth.Stale)
            {
                grid.Rows[row].DefaultCellStyle.ForeColor = Theme.CopperBright;
            }
        }

        var hiddenLabel = new Label
        {
            Text = "Cameras marked unavailable (hidden from search). Select one and click Restore to show it again.",
            Location = new Point(16, 340),
            Size = new Size(728, 18),
        };
        Theme.StyleLabel(hiddenLabel, pale: true);

        var hiddenList = new ListBox
        {
            Location = new Point(16, 360),
            Size = new Size(600, 100),
            BackColor = Theme.BgElevated,
            ForeColor = Theme.Steel1,
            BorderStyle = BorderStyle.FixedSingle,
        };
        // Membership uses the hidden set's own comparer. ToList fixes the sequence before items
        // are added to the list.
        foreach (Camera c in cameras
                     .Where(c => hidden.Contains(c.Id))
                     .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            hiddenList.Items.Add(new HiddenItem(c));
        }

        // The placeholder is a plain string, not a HiddenItem, so selecting it makes Restore do
        // nothing.
        if (hiddenList.Items.Count == 0)
        {
            hiddenList.Items.Add("(none)");
        }

        var restore = Theme.MakeButton("&Restore");
        restore.Location = new Point(628, 360);
        restore.Size = new Size(116, 26);
        restore.Click += (_, _) =>
        {
            // Returns without change when nothing is selected or the placeholder is selected.
            if (hiddenList.SelectedItem is not HiddenItem item)
            {
                return;
            }

            // Only when the id was really in the set are the flag raised and the item removed. The
            // placeholder is restored when the list empties.
            if (hidden.Remove(item.Camera.Id))
            {
                HiddenChanged = true;
                hiddenList.Items.Remove(item);
                if (hiddenList.Items.Count == 0)
                {
                    hiddenList.Items.Add("(none)");
                }
            }
        };

        var openConfig = Theme.MakeButton("Open &config folder");
        openConfig.Location = new Point(16, 476);
        openConfig.Size = new Size(160, 28);
        openConfig.Click += (_, _) =>
        {
            try
            {
                var root = UserData.Root;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(root);
                var example = Path.Combine(root, "sources.example.json");
                // The example is written only once and never overwrites an existing file. Its keys
                // are empty and disabled_sources is an empty array.
                if (!File.Exists(example))
                {
                    File.WriteAllText(example,
                        "{\n  \"keys\": {\n    \"WSDOT_ACCESS_CODE\": \"\",\n    \"OHGO_API_KEY\": \"\",\n    \"COTRIP_API_KEY\": \"\"\n  },\n"
                        + "  \"disabled_sources\": []\n}\n");
                }

                // UseShellExecute is needed so a folder path opens in the shell instead of being
                // started as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(root) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure in either the write or the launch is reported here, and the dialog
                // stays open.
                MessageBox.Show(this, "Could not open the config folder.\n" + ex.Message, "CamFinder",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        var ok = Theme.MakeButton("OK", primary: true);
        ok.Size = new Size(100, 28);
        ok.Location = new Point(644, 476);
        ok.Click += (_, _) => Close();
        // Enter clicks OK, which closes the dialog without setting a DialogResult.
        AcceptButton = ok;

        Controls.AddRange([intro, grid, hiddenLabel, hiddenList, restore, openConfig, ok]);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DwmSetWindowAttribute needs a real window handle, so this waits for handle creation. It
        // runs again if the handle is ever recreated.
        Program.TryApplyDarkTitleBar(Handle);
    }

    /// <summary>
    /// Lets the ListBox show name and source through ToString while keeping the Camera object for
    /// Restore.
    /// </summary>
    private sealed class HiddenItem
    {
        public HiddenItem(Camera camera) => Camera = camera;

        public Camera Camera { get; }

        /// <summary>
        /// Two spaces separate the name from the parenthesised source, e.g. "Main St  (X)" for a
        /// camera named "Main St" with source "X".
        /// </summary>
        public override string ToString() => Camera.Name + "  (" + Camera.Source + ")";
    }
}
