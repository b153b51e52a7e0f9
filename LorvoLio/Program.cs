/*
 * Starts the WinForms app and gates it on a license check. It sets DPI and text-rendering
 * defaults, then asks LicenseStore for a result. If that result is not valid, it shows a required
 * LicenseDialog: cancelling exits with code 0, and OK replaces the result with the dialog's.
 * MainForm then runs with the store and that result. Other forms call TryApplyDarkTitleBar once
 * their window handle exists.
 */
using System.Runtime.InteropServices;
using LorvoLio.Core;
using LorvoLio.Core.Licensing;

namespace LorvoLio;

internal static class Program
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE — makes the native title bar dark.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [STAThread]
    private static int Main()
    {
        // These three calls must run before any window is created, so they come before the license
        // dialog.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (OperatingSystem.IsWindows())
        {
            TrySetDarkTitleBarHint();
        }

        var licenseStore = new LicenseStore(UserData.Root);
        LicenseResult gate = licenseStore.Check();
        if (!gate.IsValid)
        {
            using var dialog = new LicenseDialog(licenseStore, gate, required: true);
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return 0;
            }

            // MainForm receives the license state the user just entered, not the failed check.
            gate = dialog.Result;
        }

        Application.Run(new MainForm(licenseStore, gate));
        return 0;
    }

    // Dwmapi.DwmSetWindowAttribute returns 0 on success; tolerate older builds without immersive mode.
    internal static void TryApplyDarkTitleBar(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        try
        {
            var dark = 1;
            // A nonzero return for attribute 20 causes one retry with attribute 19 and the same
            // value. The retry's result is ignored.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            }
        }
        catch
        {
            // Non-fatal: window still shows default light chrome on unsupported Windows builds.
        }
    }

    private static void TrySetDarkTitleBarHint()
    {
    }
}
