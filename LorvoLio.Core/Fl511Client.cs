/*
 * Pages through the FL511 camera catalog by POSTing form-encoded DataTables requests, turns each
 * JSON page into Camera records, and drops ids already seen on earlier pages. FetchAllAsync drives
 * the loop and calls FetchPageAsync for each page. FetchPageAsync sends one request and passes the
 * raw JSON to ParsePage, which builds each row with ParseCamera. ParseCamera relies on DisplayName
 * and the small JSON helpers at the end. One HttpClient carries every request, and its default
 * headers are set once in the constructor. ParsePage, ParseCamera and DisplayName are static and
 * take JSON or strings, so they work without a client.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LorvoLio.Core;

/// <summary>
/// Fetches the full public FL511 camera catalog from the FL511 website's DataTables endpoint.
///
/// FL511 publishes its cameras as a DataTables AJAX payload:
///   POST https://fl511.com/List/GetData/Cameras
/// which returns { recordsTotal, data: [...] }. No API key is sent.
/// </summary>
public sealed class Fl511Client
{
    public const string ListUrl = "https://fl511.com/List/GetData/Cameras";
    public const string ViewerUrlPrefix = "https://fl511.com/cctv?id=";
    public const string SnapshotUrlPrefix = "https://fl511.com/map/Cctv/";

    private readonly HttpClient _http;

    public Fl511Client(HttpClient? http = null)
    {
        // A client built here gets a 40-second timeout. A client passed in keeps its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        // The User-Agent is only added when the client has none, so a caller's own agent string is
        // kept.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("CamFinder/2.0 (public camera directory; Example Studio)");
        // This is added on every construction, including to a client the caller passed in.
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>Page through the whole catalog.</summary>
    public async Task<IReadOnlyList<Camera>> FetchAllAsync(
        IProgress<(int fetched, int total)>? progress = null,
        CancellationToken cancellationToken = default,
        int pageSize = 100)
    {
        var all = new List<Camera>();
        // Ordinal set of ids kept across all pages, so a camera returned on two pages is added
        // once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var start = 0;
        var draw = 1;
        // Stays at int.MaxValue until the first successful page reports recordsTotal.
        var total = int.MaxValue;
        var fails = 0;

        while (start < total)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Fl511Page page;
            try
            {
                page = await FetchPageAsync(start, pageSize, draw, cancellationToken).ConfigureAwait(false);
                // The total is read from the first successful page only. If recordsTotal is
                // missing it is 0, and the loop stops after that page.
                if (total == int.MaxValue) total = page.Total;
                foreach (var cam in page.Cameras)
                    if (seen.Add(cam.Id)) all.Add(cam);
                progress?.Report((all.Count, total));
                // An empty page ends the loop even when start is still below total.
                if (page.Cameras.Count == 0) break;
                // Advances by the requested size whatever the page held. With a size of 100 the
                // offsets are 0, 100, 200 and so on.
                start += pageSize;
                draw++;
                fails = 0;
                await Task.Delay(120, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once, so it never counts as a retryable failure.
                throw;
            }
            catch
            {
                // Any other error retries the same offset after 1.5 seconds. The count resets
                // after each success, so five failures in a row are retried and the sixth
                // rethrows.
                if (++fails >= 6) throw;
                await Task.Delay(1500, cancellationToken).ConfigureAwait(false);
            }
        }
        return all;
    }

    public readonly record struct Fl511Page(int Total, IReadOnlyList<Camera> Cameras);

    public async Task<Fl511Page> FetchPageAsync(int start, int length, int draw, CancellationToken cancellationToken)
    {
        var body =
            $"draw={draw}&start={start}&length={length}" +
            "&search[value]=&search[regex]=false";
        // CAMFINDER_FL511_URL points the list at another server (development and tests).
        var url = Environment.GetEnvironmentVariable("CAMFINDER_FL511_URL") is { } e && !string.IsNullOrWhiteSpace(e)
            ? e.Trim()
            : ListUrl;
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"),
        };
        req.Headers.Referrer = new Uri("https://fl511.com/cctv");
        req.Headers.Add("X-Requested-With", "XMLHttpRequest");

        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, and FetchAllAsync counts it as one failure.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ParsePage(json);
    }

    // ── Parsing ──

    public static Fl511Page ParsePage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // GetInt32 throws when recordsTotal is present but is not an integer number.
        var total = root.TryGetProperty("recordsTotal", out var tot) ? tot.GetInt32() : 0;
        var cams = new List<Camera>();
        // Rows that ParseCamera rejects are skipped, so Cameras can be shorter than the data
        // array.
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            foreach (var el in data.EnumerateArray())
                if (ParseCamera(el) is { } cam) cams.Add(cam);
        return new Fl511Page(total, cams);
    }

    /// <summary>Parse one DataTables row. Returns null when it has no usable id or location.</summary>
    public static Camera? ParseCamera(JsonElement el)
    {
        if (!el.TryGetProperty("id", out var idEl)) return null;
        // A numeric id keeps its JSON text, so 1234 becomes "1234". A string id is used as
        // written.
        var rawId = idEl.ValueKind == JsonValueKind.Number ? idEl.GetRawText() : idEl.ToString();
        if (string.IsNullOrWhiteSpace(rawId)) return null;

        var wkt = "";
        if (el.TryGetProperty("latLng", out var latLng) && latLng.ValueKind == JsonValueKind.Object &&
            latLng.TryGetProperty("geography", out var geo) && geo.ValueKind == JsonValueKind.Object &&
            geo.TryGetProperty("wellKnownText", out var wktEl))
            wkt = wktEl.GetString() ?? "";
        // A row without a parseable WKT point is dropped, because a camera needs a location.
        if (!Geo.TryParseWktPoint(wkt, out var lat, out var lon)) return null;

        // Returns "" for a missing or non-string property, so later string work never sees null.
        string Str(string name) => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        var roadway = Str("roadway");
        var direction = Str("direction");
        var location = Str("location");

        // A live still is only real if some feed has an actual URL and is not disabled or blocked.
        var hasLiveImage = false;
        if (el.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array)
            foreach (var img in images.EnumerateArray())
            {
                var url = StringOf(img, "videoUrl");
                // Flag is true only for a JSON true, so a string "true" does not disable a feed.
                var disabled = Flag(img, "videoDisabled") || Flag(img, "disabled") || Flag(img, "blocked");
                if (!string.IsNullOrEmpty(url) && !disabled) { hasLiveImage = true; break; }
            }

        // The "fl511-" id prefix and the "FL511" Source are what the fl511 entry in CameraSources
        // matches.
        return new Camera
        {
            Id = "fl511-" + rawId,
            Name = DisplayName(roadway, direction, location),
            Roadway = roadway,
            Location = location,
            Category = "Traffic",
            Direction = direction,
            Latitude = lat,
            Longitude = lon,
            County = Str("county"),
            City = Str("city"),
            Region = Str("region"),
            State = Geo.NormalizeUsState(Str("state")),
            Source = "FL511",
            ViewerUrl = ViewerUrlPrefix + rawId,
            SnapshotUrl = SnapshotUrlPrefix + rawId,
            VideoAvailable = hasLiveImage,
            Verification = "listing-only", // a listing row is metadata/location, never an image check
            SourceId = rawId,
            AreaId = Str("areaId"),
            DotDistrict = Str("dotDistrict"),
        };
    }

    /// <summary>
    /// Prefer the location line when it reads like a description: it has a space or dash, does not
    /// start with '0' and has no '_' in its first four characters. The roadway is added in
    /// parentheses when the location does not mention it. Otherwise roadway, direction and
    /// location are joined. Keep roadway as metadata on the camera.
    /// </summary>
    public static string DisplayName(string roadway, string direction, string location)
    {
        var loc = location.Trim();
        var rd = roadway.Trim();
        var dir = direction.Trim();

        // Worked example: a location of "I-95 at Exit 12" with roadway "I-95" is returned as it
        // is. The length test keeps Substring from throwing on locations shorter than four
        // characters.
        if (loc.Length > 0 && (loc.Contains(' ') || loc.Contains('-'))
            && !loc.StartsWith('0')
            && (loc.Length < 4 || !loc.Substring(0, 4).Contains('_'))
            && (rd.Length == 0 || loc.IndexOf(rd, StringComparison.OrdinalIgnoreCase) >= 0))
            return loc;

        // Same tests as above, except the roadway is absent from the location. With roadway "SR-9"
        // the result is "I-95 at Exit 12 (SR-9)".
        if (loc.Length > 0 && (loc.Contains(' ') || loc.Contains('-'))
            && !loc.StartsWith('0')
            && (loc.Length < 4 || !loc.Substring(0, 4).Contains('_'))
            && rd.Length > 0 && loc.IndexOf(rd, StringComparison.OrdinalIgnoreCase) < 0)
            return loc + " (" + rd + ")";

        // Empty parts are left out. With roadway "SR-9", direction "NB" and location "0012_cam",
        // the result is "SR-9 — NB — 0012_cam". When all three are empty the name is "FL511
        // camera".
        var parts = new[] { rd, dir, loc }.Where(s => s.Length > 0);
        var name = string.Join(" — ", parts);
        return name.Length > 0 ? name : "FL511 camera";
    }

    private static string StringOf(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static bool Flag(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
