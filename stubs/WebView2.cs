// Stand-in for the WebView2 browser control (package Microsoft.Web.WebView2), whose runtime exists
// on Windows only. Builds off Windows compile this file in place of the package. It holds just the
// members ViewerForm calls and, instead of rendering the page, shows the address it was sent to.
namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores the folders and options and completes at once, whereas the real CreateAsync sets
        /// up a browser environment that uses them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Action<string> _show;
        private string _source = "";

        internal CoreWebView2(Action<string> show) => _show = show;

        public CoreWebView2Settings Settings { get; } = new();

#pragma warning disable CS0067 // a page shown as its address opens no new windows
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            _source = uri;
            _show(uri);
        }

        public void Reload() => _show(_source);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Label _address = new()
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.Gainsboro,
        };

        public WebView2() => Controls.Add(_address);

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // The environment argument is ignored here, unlike the real control, which builds its
            // CoreWebView2 from the environment it is given.
            CoreWebView2 ??= new CoreWebView2(uri => _address.Text = "Page view (no browser engine on this system):\r\n" + uri);
            return Task.CompletedTask;
        }
    }
}
