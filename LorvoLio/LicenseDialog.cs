/*
 * Shows the current license state and lets the user build a PC request code, install a license
 * from a file or pasted text, and force an online check against the store. Each new LicenseResult
 * from the LicenseStore goes through Render, which rewrites the status, detail and online labels.
 * Result starts as the result passed in and is replaced only by valid results. When required is
 * true, the dialog closes with OK as soon as a license is installed or an online check returns the
 * Ok tier. The Close/Exit button returns OK only if Result is valid. Store calls run on the thread
 * pool, and the code checks IsDisposed before touching controls after an await.
 */
namespace LorvoLio;

using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorvoLio.Core.Licensing;

/// <summary>
/// Shown at startup when no valid license is installed, and from Help ▸ License…
/// while working. The user pastes the contents of their license file.
/// </summary>
internal sealed class LicenseDialog : Form
{
    private readonly LicenseStore _store;
    /// <summary>
    /// When true, this changes the title, the taskbar visibility and the close caption, and it
    /// makes a successful install or a confirmed check close the dialog by itself.
    /// </summary>
    private readonly bool _required;
    private readonly Label _state = new();
    private readonly Label _detail = new();
    private readonly TextBox _paste = new();
    private readonly Label _message = new();
    private readonly TextBox _code = new();
    private Button _checkNow;
    private Button _copyCode;
    private readonly Label _vmNote = new();
    private readonly Label _online = new();
    private readonly Button _close;

    /// <summary>
    /// Invalid installs never reach this setter, so a bad paste cannot replace an earlier good
    /// result.
    /// </summary>
    public LicenseResult Result { get; private set; }

    public LicenseDialog(LicenseStore store, LicenseResult current, bool required)
    {
        _store = store;
        _required = required;
        Result = current;

        Text = required ? "Activate CamFinder" : "CamFinder license";
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(600, 696);
        ShowInTaskbar = required;

        var heading = new Label { Text = "CamFinder license", Font = Theme.TitleFont,
            Location = new Point(16, 12), Size = new Size(560, 30) };
        Theme.StyleLabel(heading, bold: true);
        heading.ForeColor = Theme.CopperPale;

        _state.Location = new Point(16, 50); _state.Size = new Size(568, 22);
        _state.Font = new Font("Segoe UI Semibold", 10f);
        Theme.StyleLabel(_state);
        _detail.Location = new Point(16, 74); _detail.Size = new Size(568, 70);
        Theme.StyleLabel(_detail);
        _online.Location = new Point(16, 150); _online.Size = new Size(430, 52);
        Theme.StyleLabel(_online, muted: true);
        _checkNow = Theme.MakeButton("Check online &now");
        _checkNow.Size = new Size(132, 28);
        _checkNow.Location = new Point(452, 152);
        // CheckNow ignores calls while the button is disabled, so clicking again during a running
        // check does nothing.
        _checkNow.Click += (_, _) => CheckNow();

        // ----- step 1: buy (optional), and create the request code -----
        var order = new Label
        {
            Text = "Step 1: get a license for this PC",
            Location = new Point(16, 210), Size = new Size(568, 22),
        };
        Theme.StyleLabel(order);
        order.Font = new Font("Segoe UI Semibold", 10f);
        order.ForeColor = Theme.CopperPale;
        var intro = new Label
        {
            Text = "A CamFinder license is locked to one PC. Buy a license on the website; on the page " +
                   "you reach after paying, paste this PC's request code and download your license file. " +
                   "Use Copy request code to get the code.",
            Location = new Point(16, 234), Size = new Size(568, 56),
        };
        Theme.StyleLabel(intro, muted: true);
        var buy = Theme.MakeButton("&Buy a license");
        buy.Size = new Size(140, 30);
        buy.Location = new Point(16, 294);
        buy.Click += (_, _) => OpenBuyPage();

        _copyCode = Theme.MakeButton("&Copy request code", accent: true);
        _copyCode.Size = new Size(170, 30);
        _copyCode.Location = new Point(164, 294);
        _copyCode.Click += (_, _) => CopyRequestCode();

        _code.Multiline = true;
        _code.ReadOnly = true;
        _code.ScrollBars = ScrollBars.Vertical;
        _code.Location = new Point(16, 332);
        _code.Size = new Size(568, 54);
        _code.Font = new Font("Consolas", 8f);
        _code.Text = "";
        Theme.StyleField(_code);

        _vmNote.Location = new Point(16, 390);
        _vmNote.Size = new Size(568, 36);
        Theme.StyleLabel(_vmNote);
        _vmNote.ForeColor = Theme.CopperBright;
        _vmNote.Text = "";

        // ----- step 2: load the license file -----
        var install = new Label
        {
            Text = "Step 2: load the license file you downloaded",
            Location = new Point(16, 432), Size = new Size(568, 22),
        };
        Theme.StyleLabel(install);
        install.Font = new Font("Segoe UI Semibold", 10f);
        install.ForeColor = Theme.CopperPale;
        var file = Theme.MakeButton("&Load license file…", accent: true);
        file.Size = new Size(170, 30);
        file.Location = new Point(16, 458);
        file.Click += (_, _) => LoadFromFile();

        var pasteLabel = new Label { Text = "Or paste the contents of your license file:",
            Location = new Point(16, 502), Size = new Size(568, 20) };
        Theme.StyleLabel(pasteLabel, muted: true);
        _paste.Multiline = true;
        _paste.ScrollBars = ScrollBars.Vertical;
        _paste.Location = new Point(16, 526); _paste.Size = new Size(568, 90);
        _paste.Font = new Font("Consolas", 9f);
        _paste.AcceptsReturn = true;
        Theme.StyleField(_paste);

        var use = Theme.MakeButton("&Use pasted license");
        use.Size = new Size(160, 28);
        use.Location = new Point(16, 622);
        use.Click += (_, _) => Apply(_paste.Text);

        _message.Location = new Point(16, 656);
        _message.Size = new Size(460, 34);
        Theme.StyleLabel(_message);

        // The caption starts as Exit in required mode; Render switches it to Close once a valid
        // license is shown.
        _close = Theme.MakeButton(required ? "E&xit" : "&Close", accent: false);
        _close.Size = new Size(100, 28);
        _close.Location = new Point(484, 660);
        _close.Click += (_, _) =>
        {
            // The caller can treat Cancel as "no valid license", whichever way the dialog was
            // opened.
            DialogResult = Result.IsValid ? DialogResult.OK : DialogResult.Cancel;
            Close();
        };
        // Escape presses this button, so it gives the same DialogResult as clicking it.
        CancelButton = _close;

        Controls.AddRange(new Control[]
        {
            heading, _state, _detail, _online, _checkNow,
            order, intro, buy, _copyCode, _code, _vmNote,
            install, file, pasteLabel, _paste, use,
            _message, _close,
        });
        // announce is false so that opening the dialog does not show "License accepted."
        Render(current, announce: false);
        // A start-up status of OnlineLimited triggers a check once the window is visible, so the
        // user sees the "Checking…" progress.
        Shown += (_, _) =>
        {
            if (Result.Status == LicenseStatus.OnlineLimited)
            {
                CheckNow();
            }
        };
    }

    /// <summary>
    /// async void, so every exception is caught inside. If it escaped, it would be raised on the UI
    /// thread.
    /// </summary>
    private async void CheckNow()
    {
        // Re-entry guard: the button stays disabled until the finally block.
        if (!_checkNow.Enabled) return;
        _checkNow.Enabled = false;
        var oldText = _checkNow.Text;
        _checkNow.Text = "Checking…";
        ShowMessage("Contacting harborlane.example…", error: false);
        try
        {
            // Task.Run moves the synchronous part of the store call off the UI thread. The await
            // resumes on the WinForms synchronization context, so the control updates below run on
            // the UI thread.
            var checkResult = await Task.Run(() => _store.CheckOnlineAsync(force: true));
            // The dialog may have been closed while waiting, and updating disposed controls would
            // throw.
            if (IsDisposed)
            {
                return;
            }
            // A valid result can still be unconfirmed. That case shows as an error, and a required
            // dialog closes only on Ok.
            if (checkResult.IsValid)
            {
                Result = checkResult;
                Render(checkResult, announce: false);
                ShowMessage(
                    checkResult.OnlineTier == OnlineCheckTier.Ok
                        ? "License confirmed."
                        : "Could not confirm the license online yet. Try again when the internet connection is working.",
                    error: checkResult.OnlineTier != OnlineCheckTier.Ok);
                if (_required && checkResult.OnlineTier == OnlineCheckTier.Ok)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            else
            {
                Render(checkResult, announce: false);
                // For an invalid result, the wording depends on whether OnlineCheckPolicy treats
                // the store's last online status as final ("no longer active") or as a connection
                // problem.
                var final = OnlineCheckPolicy.StatusIsFinal(_store.LastOnlineStatus());
                ShowMessage(
                    final
                        ? "The server reports that this license is no longer active."
                        : "Could not confirm the license online. Check this PC's internet connection and try again.",
                    error: true);
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                ShowMessage("The online check did not complete: " + ex.Message, error: true);
            }
        }
        finally
        {
            // If the dialog was disposed during the check, the button is left as it is.
            if (!IsDisposed)
            {
                _checkNow.Text = oldText;
                _checkNow.Enabled = true;
            }
        }
    }

    private async void CopyRequestCode()
    {
        // The button stays disabled until finally, so a second click cannot start another hardware
        // read.
        _copyCode.Enabled = false;
        var oldText = _copyCode.Text;
        _copyCode.Text = "Reading PC…";
        UseWaitCursor = true;
        try
        {
            // Collect hardware values off the UI thread; they can take a moment.
            var code = await Task.Run(() => _store.BuildRequestCode());
            // For example, isVm true with an empty vmReason drops the parenthetical and shows only
            // the general VM warning.
            var (isVm, vmReason) = _store.VmStatus();

            _code.Text = code;
            // Copying must not depend on the clipboard; this also lets the user
            // select and copy the visible text by hand.
            _vmNote.Text = isVm
                ? "This looks like a virtual machine" +
                  (string.IsNullOrEmpty(vmReason) ? "" : $" ({vmReason})") +
                  ". It works, but a license for a VM can stop matching if the VM is cloned or moved."
                : "";
            try
            {
                // The code is already visible in _code before this call, so if the clipboard
                // throws, the user can still copy it by hand.
                Clipboard.SetText(code);
                ShowMessage("Request code copied. Paste it on the website after you buy.", error: false);
            }
            catch (Exception)
            {
                _code.SelectAll();
                ShowMessage("Could not use the clipboard. Select the code above and copy it (Ctrl+C).", error: true);
            }
        }
        catch (Exception ex)
        {
            // This catches failures from BuildRequestCode or VmStatus. In that case _code and
            // _vmNote keep their previous text.
            ShowMessage("Could not read this PC's hardware IDs: " + ex.Message, error: true);
        }
        finally
        {
            UseWaitCursor = false;
            _copyCode.Text = oldText;
            _copyCode.Enabled = true;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Program.TryApplyDarkTitleBar(Handle);
    }

    private void LoadFromFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose your CamFinder license file",
            Filter = "CamFinder license (*.license)|*.license|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // Cancelling the file picker leaves Result and all labels unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A file install goes through the same Finish path as pasted text.
        Finish(_store.InstallFile(dlg.FileName));
    }

    private void Apply(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            ShowMessage("Paste the license text first.", error: true);
            return;
        }
        Finish(_store.Install(text));
    }

    /// <summary>
    /// A valid result is stored, rendered with an announcement, and closes the dialog if it is
    /// required. An invalid result only shows its message, so Result and the status labels stay as
    /// they were.
    /// </summary>
    private void Finish(LicenseResult r)
    {
        if (r.IsValid)
        {
            Result = r;
            _paste.Clear();
            // Refresh the online cache under the new license (best effort).
            if (r.License is { LicenseId: { Length: > 0 } })
            {
                // Not awaited: the dialog does not wait for this check, its outcome is not
                // rendered here, and any exception goes unobserved.
                _ = Task.Run(() => _store.CheckOnlineAsync(force: true));
            }
            Render(r, announce: true);
            if (_required)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        else
        {
            ShowMessage(r.Message, error: true);
        }
    }

    private void Render(LicenseResult r, bool announce)
    {
        if (r.IsValid && r.License is { } lic)
        {
            // A null from DaysLeft becomes 0 here. With 1 day left the line reads "(1 day left)",
            // with 12 it reads "(12 days left)", and with 45 no suffix is added because the limit
            // is 30.
            int daysLeft = r.DaysLeft(_store.UtcNow) ?? 0;
            _state.Text = "Licensed";
            _state.ForeColor = Theme.CopperPale;
            _detail.Text =
                $"Licensed to {DisplayName(lic)}\r\n" +
                $"Expires {lic.Expires:yyyy-MM-dd}" + (daysLeft <= 30 ? $" ({daysLeft} day{(daysLeft == 1 ? "" : "s")} left)" : "") +
                "\r\nLocked to this PC" + (lic.VmFlagged ? " (a virtual machine)" : "") +
                ". No camera-source limits.";
            _close.Text = "&Close";
            // The Warning tier still counts as licensed; only the heading text and colour change
            // to prompt an online check.
            if (r.OnlineTier == OnlineCheckTier.Warning)
            {
                _state.Text = "Licensed (please confirm online soon)";
                _state.ForeColor = Theme.CopperBright;
            }
            RenderOnline(r);
            if (announce)
            {
                ShowMessage("License accepted.", error: false);
            }
        }
        else
        {
            // OnlineLimited asks the store again for its last online status, so the same status
            // can read as revoked or as merely unconfirmed.
            _state.Text = r.Status switch
            {
                LicenseStatus.Missing => "A license is required to use CamFinder",
                LicenseStatus.Expired => "License expired",
                LicenseStatus.ClockBehind => "Check this PC's date and time",
                LicenseStatus.NotLocked => "This license is not locked to a PC",
                LicenseStatus.WrongPc => "This license is for a different PC",
                LicenseStatus.WrongProduct => "This license is for a different product",
                LicenseStatus.OnlineLimited => OnlineCheckPolicy.StatusIsFinal(_store.LastOnlineStatus())
                    ? "This license is no longer active"
                    : "CamFinder needs to confirm your license online",
                _ => "License problem",
            };
            _state.ForeColor = Theme.Danger;
            // Missing gets fixed buying instructions. Every other status shows the store's own
            // message, and Expired adds a renewal hint.
            _detail.Text = r.Status == LicenseStatus.Missing
                ? "Buy a one-year license on the website, then load the license file you download after paying. The file is locked to this PC."
                : r.Message + (r.Status == LicenseStatus.Expired ? "\r\nLoad a newer license file, or buy a new license." : "");
            RenderOnline(r);
        }
    }

    private void RenderOnline(LicenseResult r)
    {
        // No online check applies when the License is null or has an empty LicenseId. The Check
        // button is hidden, and only a valid result gets an explanatory line.
        var canCheck = r.License is { LicenseId.Length: > 0 };
        _checkNow.Visible = canCheck;
        if (!canCheck)
        {
            _online.Text = r.IsValid ? "This license works without an online check." : "";
            return;
        }
        // For the Ok tier, the server message is shown only if it is 1 to 40 characters; a
        // 50-character or empty message falls back to the generic text. Tiers other than Ok and
        // Warning add no "Online check:" line.
        var msg = r.OnlineTier switch
        {
            OnlineCheckTier.Ok => r.OnlineMessage.Length > 0 && r.OnlineMessage.Length <= 40
                ? r.OnlineMessage
                : "not confirmed yet (it will be when this PC is online).",
            OnlineCheckTier.Warning => "not confirmed for over 14 days. Please connect to the internet soon.",
            _ => "",
        };
        // The fixed schedule sentence is always shown when a check applies, even when msg is
        // empty.
        _online.Text = (msg.Length > 0 ? "Online check: " + msg + "\r\n" : "") +
            "Confirmed with harborlane.example about once a day. Works 14 days without a connection.";
        _online.ForeColor = r.OnlineTier == OnlineCheckTier.Warning
            ? Theme.CopperBright
            : Theme.CopperPale;
    }

    private void ShowMessage(string text, bool error)
    {
        _message.Text = text;
        _message.ForeColor = error ? Theme.Danger : Theme.CopperPale;
    }

    private static string DisplayName(CamFinderLicense lic)
    {
        // A blank Email leaves just the customer name, with no empty parentheses.
        return string.IsNullOrWhiteSpace(lic.Email) ? lic.Customer : lic.Customer + " (" + lic.Email + ")";
    }

    private void OpenBuyPage()
    {
        try
        {
            // UseShellExecute true hands the URL to the default browser; launch failures become a
            // warning box.
            Process.Start(new ProcessStartInfo("https://harborlane.example/camfinder/buy/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the website.\n" + ex.Message, "CamFinder",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
