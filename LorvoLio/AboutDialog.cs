/*
 * Builds the About window's body as one read-only text block from fixed text, the camera and ZIP
 * counts passed in, and optional database metadata. The constructor does all of the layout. A link
 * label opens the website in the default browser, and the OK button closes the form. After the
 * window handle exists, the title bar gets the dark styling.
 */
namespace LorvoLio;

using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using LorvoLio.Core;

/// <summary>Version / source / legal / contact — opened from Help ▸ About.</summary>
internal sealed class AboutDialog : Form
{
    /// <summary>
    /// meta may be null. Every use goes through ?., so a null meta only drops the build-date,
    /// catalog-version and coverage-note lines instead of throwing.
    /// </summary>
    public AboutDialog(DatabaseMeta meta, int cameraCount, int zipCount)
    {
        Text = "About CamFinder";
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(560, 470);
        ShowInTaskbar = false;

        // Line breaks are \r\n because a multiline WinForms TextBox needs CR LF to break lines.
        // zipCount uses N0, so 41000 shows as "41,000" in an en-US culture. An optional line
        // becomes "" when its metadata value is null or empty, so no empty label is left behind.
        string info =
            "CamFinder Public Camera Finder\r\n" +
            "Version 2.6.0\r\n" +
            "Harbor Lane Software\r\n\r\n" +
            "Lists official public cameras from state 511 / DOT listings in the United States, " +
            "plus Jacksonville-area beach, skyline, and weather webcams. Private or unsecured home " +
            "and business cameras are not included. Searches are capped at 100 miles from the ZIP " +
            "or coordinates you enter. Cameras open in the app whenever possible; the official page " +
            "is opened in a browser only as a fallback.\r\n\r\n" +
            "If a camera, a source, or a whole state's feed fails or goes offline, the rest of " +
            "the list keeps working. Each source refreshes on its own; a failed or empty update " +
            "never replaces the last known good list. Washington (WSDOT) and Ohio (OHGO) are " +
            "bundled as offline snapshots. Optional API keys (WSDOT, OHGO, COtrip) live only in " +
            "your local config folder — never in the app package. Right-click a camera to mark it " +
            "unavailable if its link is dead.\r\n\r\n" +
            $"Cameras in this copy: {cameraCount}\r\n" +
            $"US ZIP centroids: {zipCount:N0}\r\n" +
            (string.IsNullOrEmpty(meta?.BuiltUtc) ? "" : "Database built: " + meta.BuiltUtc + "\r\n") +
            (string.IsNullOrEmpty(meta?["catalog_version"]) ? "" : "Camera list version: " + meta["catalog_version"] + " (use List update… to check for a newer one)\r\n") +
            "\r\nTraffic cameras come from official state 511 / DOT public listings. This app shows " +
            "official public camera images in the app (the agency page opens in a browser only as a " +
            "fallback) and does not store or rebroadcast video.\r\n\r\nZIP centroids © GeoNames (www.geonames.org), CC BY 4.0.\r\n\r\n" +
            (meta?.CoverageNote ?? "") + "\r\n\r\n© 2026 Harbor Lane Software";

        // TabStop false keeps Tab from stopping in the read-only text.
        var body = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Text = info, Location = new Point(16, 16), Size = new Size(528, 360), TabStop = false,
        };
        Theme.StyleField(body);                 // readable dark field
        // This runs after StyleField, so it overrides whatever background StyleField set; swapping
        // the two lines would lose the card colour.
        body.BackColor = Theme.BgCard;

        var link = new LinkLabel
        {
            Text = "https://harborlane.example",
            LinkColor = Theme.CopperLink, ActiveLinkColor = Theme.CopperPale, VisitedLinkColor = Theme.CopperLink,
            Location = new Point(16, 386), AutoSize = true,
        };
        // UseShellExecute must be true for a URL to open in the default browser on modern .NET,
        // where it defaults to false. Any launch failure is shown as a warning instead of crashing
        // the dialog.
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://harborlane.example") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Could not open the website.\n" + ex.Message, "CamFinder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };

        var ok = Theme.MakeButton("OK", accent: true);
        ok.Size = new Size(100, 28);
        ok.Location = new Point(444, 426);
        ok.Click += (_, _) => Close();
        // AcceptButton lets Enter close the dialog through the same handler as clicking OK.
        AcceptButton = ok;
        Controls.AddRange(new Control[] { body, link, ok });
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Handle only exists once base.OnHandleCreated has run, so the title-bar call has to come
        // after it.
        Program.TryApplyDarkTitleBar(Handle);
    }
}
