namespace LorvoLio.Core;

/// <summary>
/// Decides how LorvoLio can show a camera inside the app (before falling back to the system browser).
/// </summary>
public static class CameraViewer
{
    /// <summary>Default refresh interval (seconds) for the flipping still viewer.</summary>
    public const int DefaultRefreshSeconds = 5;

    /// <summary>
    /// None means no in-app viewer. BrowserFallbackUrl is then the only route.
    /// </summary>
    public enum Mode
    {
        None,
        /// <summary>Direct JPEG/GIF URL — refresh in a WebView with a cache-busted src.</summary>
        Image,
        /// <summary>HTML page (e.g. FL511 <c>/cctv?id=</c>) — host GET and replace contents of &lt;img&gt;.</summary>
        Page,
    }

    public static Mode PreferredMode(Camera camera)
    {
        // Image wins over Page, so a camera with both a still URL and a page URL is shown as an
        // image.
        if (IsImageUrl(ImageUrl(camera))) return Mode.Image;
        if (IsHttpUrl(PageUrl(camera))) return Mode.Page;
        return Mode.None;
    }

    public static bool CanViewInApp(Camera camera) => PreferredMode(camera) != Mode.None;

    /// <summary>Direct image still URL for this camera, if any.</summary>
    public static string? ImageUrl(Camera camera)
    {
        // SnapshotUrl is tried before ViewerUrl. The value is trimmed because IsImageUrl judged
        // the trimmed form.
        if (IsImageUrl(camera.SnapshotUrl)) return camera.SnapshotUrl.Trim();
        if (IsImageUrl(camera.ViewerUrl)) return camera.ViewerUrl.Trim();
        return null;
    }

    /// <summary>HTML page to parse for &lt;img src=&gt;, if ViewerUrl is a web page (not an image endpoint).</summary>
    public static string? PageUrl(Camera camera)
    {
        var page = (camera.ViewerUrl ?? "").Trim();
        if (!IsHttpUrl(page)) return null;
        // Image endpoint in ViewerUrl — image mode, not page mode.
        if (IsImageUrl(page) && !string.IsNullOrWhiteSpace(camera.SnapshotUrl))
            return null;
        // An image URL in ViewerUrl is never returned as a page, whether or not SnapshotUrl is
        // set.
        if (IsImageUrl(page)) return null;
        return page;
    }

    /// <summary>System-browser fallback URL when LorvoLio cannot show stills.</summary>
    public static string? BrowserFallbackUrl(Camera camera)
    {
        var viewer = (camera.ViewerUrl ?? "").Trim();
        // ViewerUrl comes first. SnapshotUrl is used only when the viewer link is not http(s).
        if (IsHttpUrl(viewer)) return viewer;
        var snap = (camera.SnapshotUrl ?? "").Trim();
        if (IsHttpUrl(snap)) return snap;
        return null;
    }

    /// <summary>Append a cache-buster query parameter.</summary>
    public static string CacheBust(string url)
    {
        if (!IsHttpUrl(url)) return url;
        var sep = url.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        return $"{url}{sep}_t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
    }

    public static bool IsHttpUrl(string? url)
    {
        // Relative URLs and schemes such as file: or data: are rejected.
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Direct still/MJPEG-style image endpoints LorvoLio can refresh in a WebView.
    /// HTML station pages (e.g. FL511 /cctv?id=) are NOT image endpoints.
    /// </summary>
    public static bool IsImageUrl(string? url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        // AbsolutePath excludes the query, so "cam.jpg?x=1" counts as an image but
        // "view?file=a.jpg" does not.
        var path = u.AbsolutePath;
        if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)) return true;
        var host = u.Host;
        // The host test is a substring match, so any host containing this name counts as an image
        // endpoint whatever its path.
        if (host.Contains("images.wsdot.wa.gov", StringComparison.OrdinalIgnoreCase)) return true;
        if (host.Contains("itscameras.dot.state.oh.us", StringComparison.OrdinalIgnoreCase)) return true;
        if (host.Contains("webcams.nyctmc.org", StringComparison.OrdinalIgnoreCase)
            && path.Contains("/image", StringComparison.OrdinalIgnoreCase)) return true;
        if (host.Contains("cwwp2.dot.ca.gov", StringComparison.OrdinalIgnoreCase)
            && path.Contains("/cctv/", StringComparison.OrdinalIgnoreCase)) return true;
        // GA511 / generic DOT image endpoint
        if (path.Contains("/map/Cctv", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/map/cctv", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
