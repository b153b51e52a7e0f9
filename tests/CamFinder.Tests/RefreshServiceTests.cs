/*
 * Runs RefreshService against a fake HttpMessageHandler that imitates the paged FL511 list
 * endpoint and the WSDOT camera feed and records each request. Every test starts from the same
 * four bundled cameras and their statuses stamped with Built. It then checks which requests went
 * out, which cameras came back, and each source's health, camera count and last-success time. The
 * cases cover paging, the WSDOT access code, failed or empty answers falling back to bundled
 * cameras, switched-off sources, and cancellation discarding everything already pulled.
 */
using System.Net;
using System.Text;
using LorvoLio.Core;

namespace CamFinder.Tests;

public sealed class RefreshServiceTests
{
    /// <summary>
    /// Access code given through config; the tests expect it in the WSDOT request URL but never in
    /// camera URLs or status messages.
    /// </summary>
    const string Key = "wsdot-secret-4711";
    /// <summary>
    /// Fixed time for the bundled statuses; a source not refreshed successfully must still report
    /// this as its last success.
    /// </summary>
    static readonly DateTimeOffset Built = new(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);

    // The bundled baseline: two FL511 cameras, one WSDOT, one NYC DOT.
    static readonly IReadOnlyList<Camera> Bundled = new[]
    {
        new Camera { Id = "fl511-1", Name = "I-95 old 1", Source = "FL511", State = "FL", Latitude = 30.3, Longitude = -81.6 },
        new Camera { Id = "fl511-2", Name = "I-95 old 2", Source = "FL511", State = "FL", Latitude = 30.4, Longitude = -81.6 },
        new Camera { Id = "wsdot-1", Name = "I-5 old", Source = "WSDOT", State = "WA", Latitude = 47.6, Longitude = -122.3 },
        new Camera { Id = "nyc-1", Name = "34th St", Source = "NYC DOT", State = "NY", Latitude = 40.75, Longitude = -73.99 },
    };
    /// <summary>
    /// Computed once and shared by every test; the cancellation test expects this same instance
    /// back.
    /// </summary>
    static readonly IReadOnlyList<SourceStatus> BundledStatuses = CameraSources.BundledStatuses(Bundled, Built);

    /// <summary>Answers as the FL511 list and the WSDOT feed do, and records every request.</summary>
    sealed class Feeds : HttpMessageHandler
    {
        /// <summary>
        /// Total FL511 rows the fake reports; each page is cut from this range.
        /// </summary>
        public int Fl511Rows;
        public string WsdotAnswer = "[" +
            "{\"CameraID\":9101,\"Title\":\"I-5 at Mercer\",\"CameraLocation\":{\"RoadName\":\"I-5\",\"Direction\":\"N\",\"Latitude\":47.62,\"Longitude\":-122.33},\"ImageURL\":\"http://127.0.0.1/x.jpg\"}," +
            "{\"CameraID\":9102,\"Title\":\"SR 520 at Montlake\",\"CameraLocation\":{\"RoadName\":\"SR 520\",\"Direction\":\"E\",\"Latitude\":47.64,\"Longitude\":-122.30},\"ImageURL\":\"http://127.0.0.1/y.jpg\"}]";
        /// <summary>
        /// When set, it replaces WsdotAnswer, so a test can return an error, throw or hang.
        /// </summary>
        public Func<CancellationToken, Task<HttpResponseMessage>>? Wsdot;
        /// <summary>
        /// Adds and Count both lock the list, so sends that overlap cannot corrupt it.
        /// </summary>
        public readonly List<(HttpMethod Method, string Url, string Body)> Requests = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before routing because the FL511 paging values arrive as form
            // fields.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            var url = request.RequestUri!.ToString();
            lock (Requests) Requests.Add((request.Method, url, body));

            if (request.Method == HttpMethod.Post && url.EndsWith("/List/GetData/Cameras"))
            {
                // Splits the form naively with no URL decoding; a pair without '=' maps to an
                // empty value.
                var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                int start = int.Parse(form["start"]), length = int.Parse(form["length"]);
                // Takes at most length rows from start, clamped at Fl511Rows. With 130 rows, start
                // 100 and length 100 give 30 rows, indices 100 to 129 and ids 601 to 630. Latitude
                // text is "30." followed by 100+i, so row 0 reads 30.100.
                var rows = Enumerable.Range(start, Math.Max(0, Math.Min(length, Fl511Rows - start))).Select(i =>
                    "{\"id\":" + (501 + i) + ",\"roadway\":\"I-95\",\"direction\":\"Northbound\",\"location\":\"I-95 at Exit " + i +
                    "\",\"county\":\"Duval\",\"state\":\"Florida\",\"latLng\":{\"geography\":{\"wellKnownText\":\"POINT (-81.65 30." + (100 + i) + ")\"}}}")
                    // Rows whose location is null are dropped, not the page.
                    .Append("{\"id\":9001,\"latLng\":null}").Append("{\"id\":9002,\"latLng\":{\"geography\":null}}");
                // draw echoes the request's counter and recordsTotal always reports the full row
                // count.
                return Json("{\"draw\":" + form["draw"] + ",\"recordsTotal\":" + Fl511Rows + ",\"data\":[" + string.Join(",", rows) + "]}");
            }
            if (request.Method == HttpMethod.Get && url.Contains("GetCamerasAsJson"))
                return Wsdot is null ? Json(WsdotAnswer) : await Wsdot(ct);
            // Any other method or URL gets 404.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        public static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

        public int Count(string urlPart) { lock (Requests) return Requests.Count(r => r.Url.Contains(urlPart)); }
    }

    /// <summary>
    /// Without the key the config gets an empty key set; disabled names source ids to switch off.
    /// </summary>
    static SourceConfig Config(bool wsdotKey, params string[] disabled) => SourceConfig.FromKeys(
        wsdotKey ? new[] { new KeyValuePair<string, string>("WSDOT_ACCESS_CODE", Key) } : Array.Empty<KeyValuePair<string, string>>(),
        disabled);

    /// <summary>
    /// Each refresh gets a new HttpClient over the fake and always starts from the same bundled
    /// cameras and statuses.
    /// </summary>
    static Task<RefreshResult> Refresh(SourceConfig config, Feeds feeds, IProgress<string>? progress = null, CancellationToken token = default) =>
        new RefreshService(config: config, http: new HttpClient(feeds)).RefreshAsync(Bundled, BundledStatuses, progress, token);

    static string[] IdsOf(RefreshResult r, string prefix) =>
        r.Cameras.Select(c => c.Id).Where(id => id.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(id => id, StringComparer.Ordinal).ToArray();

    static string[] Sorted(IEnumerable<Camera> cameras) => cameras.Select(c => c.Id).OrderBy(id => id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Assert.Single also fails when a source id has no status or several.
    /// </summary>
    static SourceStatus StatusOf(RefreshResult r, string id) => Assert.Single(r.Statuses, s => s.Id == id);

    [Fact]
    public async Task Refresh_PullsFl511AcrossPagesAndKeepsOtherSources()
    {
        // 130 rows need two pages of 100; with no WSDOT key, FL511 is the only feed contacted.
        var feeds = new Feeds { Fl511Rows = 130 };
        var result = await Refresh(Config(wsdotKey: false), feeds, new Progress<string>());

        var posts = feeds.Requests.Where(r => r.Method == HttpMethod.Post).Select(r => r.Body).ToList();
        // The second page starts at 100, and no third request is made once all 130 rows are
        // covered.
        Assert.Equal(2, posts.Count);
        Assert.StartsWith("draw=1&start=0&length=100", posts[0]);
        Assert.StartsWith("draw=2&start=100&length=100", posts[1]);
        Assert.Equal(2, feeds.Requests.Count);

        Assert.False(result.Canceled);
        var fl = IdsOf(result, "fl511-");
        // Exactly 130 means the two null-location rows sent with each page were dropped. The
        // bundled fl511-1 is replaced, and the last row, index 129, becomes fl511-630.
        Assert.Equal(130, fl.Length);
        Assert.DoesNotContain("fl511-1", fl);
        Assert.Contains("fl511-630", fl);
        Assert.Equal(new[] { "nyc-1" }, IdsOf(result, "nyc-"));
        Assert.Equal(new[] { "wsdot-1" }, IdsOf(result, "wsdot-"));
        var pulled = result.Cameras.First(c => c.Id == "fl511-501");
        // Row 0: Florida becomes FL, location becomes the name, and the POINT text gives longitude
        // before latitude.
        Assert.Equal(("FL", "I-95 at Exit 0", 30.100, -81.65), (pulled.State, pulled.Name, pulled.Latitude, pulled.Longitude));

        // Statuses come back in CameraSources.All order, including sources that were never
        // fetched.
        Assert.Equal(CameraSources.All.Select(s => s.Id), result.Statuses.Select(s => s.Id));
        var fl511 = StatusOf(result, "fl511");
        Assert.Equal((SourceHealth.Ok, 130), (fl511.Health, fl511.CameraCount));
        // A successful pull stamps the refresh time, not Built.
        Assert.InRange(fl511.LastSuccessUtc!.Value, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddSeconds(1));
        Assert.Equal(SourceHealth.BundledOfficial, StatusOf(result, "nycdot").Health);
    }

    [Fact]
    public async Task Refresh_PullsWsdotOnlyWithAccessCode()
    {
        var withoutKey = new Feeds();
        // Without the code no request is made at all, yet WSDOT keeps its one bundled camera and
        // Built.
        var skipped = await Refresh(Config(wsdotKey: false, "fl511"), withoutKey);

        Assert.Empty(withoutKey.Requests);
        var noKey = StatusOf(skipped, "wsdot");
        Assert.Equal((SourceHealth.SkippedNoKey, 1, Built), (noKey.Health, noKey.CameraCount, noKey.LastSuccessUtc));
        Assert.Equal(new[] { "wsdot-1" }, IdsOf(skipped, "wsdot-"));

        var withKey = new Feeds();
        var pulled = await Refresh(Config(wsdotKey: true, "fl511"), withKey);

        var request = Assert.Single(withKey.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Contains("AccessCode=" + Key, request.Url);
        Assert.Equal(new[] { "wsdot-9101", "wsdot-9102" }, IdsOf(pulled, "wsdot-"));
        // FL511 is switched off here, so its bundled cameras stay unchanged.
        Assert.Equal(new[] { "fl511-1", "fl511-2" }, IdsOf(pulled, "fl511-"));
        var ok = StatusOf(pulled, "wsdot");
        Assert.Equal((SourceHealth.Ok, 2), (ok.Health, ok.CameraCount));
        // No camera's viewer or snapshot URL may carry the access code.
        Assert.DoesNotContain(pulled.Cameras, c => (c.ViewerUrl + c.SnapshotUrl).Contains(Key));
    }

    [Theory]
    [InlineData("wsdot", "500", SourceHealth.Failed)]
    [InlineData("wsdot", "throws", SourceHealth.Failed)]
    [InlineData("wsdot", "empty", SourceHealth.Empty)]
    [InlineData("fl511", "empty", SourceHealth.Empty)]
    public async Task Refresh_FailedOrEmptyFeedKeepsLastKnownGoodCameras(string source, string answer, SourceHealth expected)
    {
        // Zero FL511 rows gives an empty list. The WSDOT stub answers 500, throws a message
        // containing the key twice, or returns an empty array.
        var feeds = new Feeds
        {
            Fl511Rows = 0,
            Wsdot = _ => answer switch
            {
                "500" => Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError)),
                "throws" => throw new HttpRequestException(
                    "Code " + Key + " refused by " + WsdotClient.ApiUrl + "?AccessCode=" + Key),
                _ => Task.FromResult(Feeds.Json("[]")),
            },
        };
        // Switching off the other source leaves exactly one feed contacted.
        var disabled = source == "wsdot" ? "fl511" : "wsdot";

        var result = await Refresh(Config(wsdotKey: true, disabled), feeds);

        Assert.Equal(1, feeds.Count(source == "wsdot" ? "GetCamerasAsJson" : "/List/GetData/Cameras"));
        Assert.False(result.Canceled);
        // Failed and empty sources both keep their bundled cameras, so the whole list matches
        // Bundled.
        Assert.Equal(Sorted(Bundled), Sorted(result.Cameras));
        var status = StatusOf(result, source);
        Assert.Equal((expected, Built), (status.Health, status.LastSuccessUtc));
        // The count stays the bundled one: 2 for fl511, 1 for wsdot.
        Assert.Equal(Bundled.Count(c => c.Id.StartsWith(source + "-", StringComparison.Ordinal)), status.CameraCount);
        Assert.False(string.IsNullOrWhiteSpace(status.Message));
        Assert.DoesNotContain(Key, status.Message);
        // Each occurrence of the key becomes *** while the rest of the exception text is kept.
        if (answer == "throws") Assert.StartsWith("Code *** refused by", status.Message); // the reason survives, redacted
    }

    [Fact]
    public async Task Refresh_DisabledSourcesAreSkippedWithoutRequests()
    {
        var feeds = new Feeds { Fl511Rows = 5 };

        // Disabled ids ignore case, and switching a source off wins over a configured key.
        var result = await Refresh(Config(wsdotKey: true, "fl511", "WSDOT"), feeds);

        Assert.Empty(feeds.Requests);
        Assert.Equal(Sorted(Bundled), Sorted(result.Cameras));
        // Counts are the bundled ones, since skipped sources keep their cameras.
        foreach (var (id, count) in new[] { ("fl511", 2), ("wsdot", 1) })
        {
            var status = StatusOf(result, id);
            Assert.Equal((SourceHealth.SkippedDisabled, count, Built), (status.Health, status.CameraCount, status.LastSuccessUtc));
        }
    }

    [Fact]
    public async Task Refresh_CancelledWhileAFeedAnswers_ReturnsCanceledAndDiscardsPartialPulls()
    {
        using var cts = new CancellationTokenSource();
        var feeds = new Feeds
        {
            Fl511Rows = 3, // FL511 answers first and succeeds; the cancel comes during WSDOT
            Wsdot = async ct =>
            {
                // Cancels from inside the WSDOT call, after FL511 has already been pulled, then
                // waits until the token aborts the delay.
                cts.Cancel();
                await Task.Delay(Timeout.Infinite, ct);
                return Feeds.Json("[]");
            },
        };

        var result = await Refresh(Config(wsdotKey: true), feeds, token: cts.Token);

        Assert.True(result.Canceled);
        Assert.Equal(1, feeds.Count("/List/GetData/Cameras"));
        Assert.Equal(1, feeds.Count("GetCamerasAsJson"));
        // Even the FL511 rows that arrived are discarded: cameras come back as the bundled ones in
        // their original order.
        Assert.Equal(Bundled.Select(c => c.Id), result.Cameras.Select(c => c.Id));
        // The statuses object is the very instance passed in, not a copy.
        Assert.Same(BundledStatuses, result.Statuses);
    }
}
