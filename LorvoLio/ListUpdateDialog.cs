/*
 * Lets the user update the camera list, while the update work itself is done by delegates passed
 * into the constructor. The constructor lays out fixed-position controls and wires them: the check
 * button runs the async check delegate and the file button runs the file-loading delegate. Both
 * routes end in Show, which writes the outcome to the status box and re-reads the current-list
 * description. A single CancellationTokenSource field marks a check in progress; while it exists
 * the check button acts as Cancel and file loading is disabled. Closing the form cancels any
 * running check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorvoLio.Core.ListUpdate;

namespace LorvoLio;

/// <summary>
/// Manual camera-list update: check the website for a newer signed list, or load a list file downloaded
/// earlier. A failure here never disturbs the list already in use.
/// </summary>
internal sealed class ListUpdateDialog : Form
{
    /// <summary>
    /// Receives a progress reporter and a cancellation token; its result goes to Show.
    /// </summary>
    private readonly Func<IProgress<string>, CancellationToken, Task<UpdateResult>> _check;
    /// <summary>
    /// Called synchronously on the UI thread with the path the user picked.
    /// </summary>
    private readonly Func<string, UpdateResult> _loadFile;
    /// <summary>
    /// Read at construction and again after every outcome, so the label follows whatever list is
    /// now in use.
    /// </summary>
    private readonly Func<string> _describe;
    private readonly Label _current = new();
    private readonly TextBox _status = new();
    private readonly Button _checkBtn;
    private readonly Button _fileBtn;
    /// <summary>
    /// Non-null exactly while a check runs; RunCheckAsync uses it both as the cancel handle and as
    /// the busy flag.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ListUpdateDialog(
        Func<string> describeCurrent,
        Func<IProgress<string>, CancellationToken, Task<UpdateResult>> check,
        Func<string, UpdateResult> loadFile,
        bool checkAtStartup,
        Action<bool> setCheckAtStartup)
    {
        _describe = describeCurrent;
        _check = check;
        _loadFile = loadFile;

        Text = "Camera list update";
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(580, 372);
        ShowInTaskbar = false;

        var heading = new Label
        {
            Text = "Camera list",
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            Location = new Point(16, 14),
            Size = new Size(540, 24)
        };
        Theme.StyleLabel(heading, bold: true);
        heading.ForeColor = Theme.CopperPale;

        Theme.StyleLabel(_current);
        _current.Location = new Point(16, 42);
        _current.Size = new Size(548, 20);

        var explain = new Label
        {
            Text = "CamFinder keeps its camera list on this PC and works without internet. You can pull a newer, signed list from "
                 + "camlists.example, or load a list file you downloaded. Only camlists.example is contacted, and nothing about you or your license "
                 + "is sent. If anything fails, your current list stays in use.",
            Location = new Point(16, 66),
            Size = new Size(548, 62)
        };
        Theme.StyleLabel(explain);

        _checkBtn = Theme.MakeButton("&Check for list update", accent: true);
        _checkBtn.Size = new Size(170, 30);
        _checkBtn.Location = new Point(16, 134);
        // The lambda becomes an async void handler, so RunCheckAsync catches failures of the check
        // itself rather than letting them escape the event.
        _checkBtn.Click += async (_, _) => await RunCheckAsync();

        _fileBtn = Theme.MakeButton("Load list &file…");
        _fileBtn.Size = new Size(140, 30);
        _fileBtn.Location = new Point(196, 134);
        _fileBtn.Click += (_, _) => LoadFromDisk();

        var link = new LinkLabel
        {
            Text = "Download the list file from the website",
            LinkColor = Theme.CopperLink,
            ActiveLinkColor = Theme.CopperPale,
            VisitedLinkColor = Theme.CopperLink,
            Location = new Point(350, 141),
            AutoSize = true,
            BackColor = Color.Transparent
        };
        // The catch swallows any failure to launch the browser, leaving the dialog as it was.
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://camlists.example/camfinder/#camera-list") { UseShellExecute = true }); }
            catch { /* no browser host available */ }
        };

        _status.Multiline = true;
        _status.ReadOnly = true;
        _status.ScrollBars = ScrollBars.Vertical;
        _status.Location = new Point(16, 176);
        _status.Size = new Size(548, 118);
        _status.TabStop = false;
        Theme.StyleField(_status);
        _status.BackColor = Theme.BgCard;
        _status.Text = "Nothing checked yet.";

        var auto = new CheckBox
        {
            Text = "Check for a newer list when CamFinder starts",
            AutoSize = true,
            Checked = checkAtStartup,
            ForeColor = Theme.CopperPale
        };
        auto.FlatStyle = FlatStyle.Flat;
        auto.BackColor = Color.Transparent;
        auto.Location = new Point(16, 306);
        // The setting is passed on at each toggle, not when the dialog closes.
        auto.CheckedChanged += (_, _) => setCheckAtStartup(auto.Checked);

        var close = Theme.MakeButton("Close");
        close.Size = new Size(100, 28);
        close.Location = new Point(464, 330);
        close.Click += (_, _) => Close();
        // Setting CancelButton makes Escape close the dialog too.
        CancelButton = close;

        Controls.AddRange(new Control[] { heading, _current, explain, _checkBtn, _fileBtn, link, _status, auto, close });

        // Only requests cancellation; the awaiting RunCheckAsync still runs its finally block.
        FormClosing += (_, _) => _cts?.Cancel();
        RefreshCurrent();
    }

    private void RefreshCurrent()
    {
        _current.Text = "Current list:  " + _describe();
    }

    private async Task RunCheckAsync()
    {
        // A second click during a check cancels it instead of starting another; the first call's
        // finally resets the state.
        if (_cts is not null)
        {
            _cts.Cancel();
            return;
        }

        _cts = new CancellationTokenSource();
        _checkBtn.Text = "Cancel";
        _fileBtn.Enabled = false;
        // Progress<string> captures the UI synchronization context here, so messages reported from
        // the check are posted back to the UI thread.
        var progress = new Progress<string>(m => _status.Text = m);
        try
        {
            Show(await _check(progress, _cts.Token));
        }
        catch (Exception)
        {
            // Cancellation also lands here, since OperationCanceledException derives from
            // Exception, so Cancel shows this same message.
            _status.Text = "The list update did not complete. Your current list is unchanged.";
        }
        finally
        {
            // Restores the idle state on success, failure and cancel alike, so the next click
            // starts a fresh check.
            _cts.Dispose();
            _cts = null;
            _checkBtn.Text = "&Check for list update";
            _fileBtn.Enabled = true;
        }
    }

    private void LoadFromDisk()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Load a CamFinder camera list file",
            Filter = "CamFinder camera list (*.json.gz;*.gz)|*.json.gz;*.gz|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _status.Text = "Verifying the list file…";
        // Lets the status text paint before the synchronous load blocks the UI thread.
        Application.DoEvents();
        Show(_loadFile(dialog.FileName));
    }

    private void Show(UpdateResult result)
    {
        // Any outcome other than Updated or AlreadyCurrent is shown as a failure.
        string lead = result.Outcome switch
        {
            UpdateOutcome.Updated => "Updated.  ",
            UpdateOutcome.AlreadyCurrent => "Up to date.  ",
            _ => "Could not update.  "
        };

        _status.Text = lead + result.Message;
        // Refreshed after failures too, so the label always reflects the list actually kept.
        RefreshCurrent();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call so the window handle already exists.
        Program.TryApplyDarkTitleBar(Handle);
    }
}
