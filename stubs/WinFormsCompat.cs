// Stand-in for two Windows Forms members that Mono's Windows Forms (the net48 build off Windows)
// lacks: Application.SetHighDpiMode with HighDpiMode, and TextBox.PlaceholderText.
// Compiled into the net48 build only.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

internal static class WinFormsCompat
{
    extension(Application)
    {
        /// <summary>Mono scales by the form's AutoScaleMode alone, so there is no mode to set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>Mono draws no cue text, so the hint is kept as the box's accessible description.</summary>
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? "";
            set => box.AccessibleDescription = value;
        }
    }
}
