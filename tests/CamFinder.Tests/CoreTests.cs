/*
 * Checks the core camera logic through its public calls. The Query tests place cameras due north
 * of a fixed origin at chosen miles and assert the ids, the order and the flags of the matches.
 * The storage tests write SQLite files into a temporary folder that belongs to each test instance,
 * then read them back through ZipLookup, LoadSqlite and LoadResilient, including fallbacks when
 * files are missing or damaged. The last two tests pin the Geo rules for WKT points, distances,
 * ZIPs and state names.
 */
using LorvoLio.Core;

namespace CamFinder.Tests;

public sealed class CoreTests : IDisposable
{
    // ZIP 10001, the program's default origin. One degree of latitude is about 69.09 miles.
    const double NycLat = 40.7484, NycLon = -73.9967;
    /// <summary>
    /// Each test instance gets its own folder name, so files written by different tests never
    /// collide.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "camfinder-core-" + Guid.NewGuid().ToString("N"));

    public CoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Cleanup errors are swallowed, so a file that is still open cannot fail a test that has
        // already passed.
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    /// <summary>
    /// 69.0933 is the number of miles in one degree of latitude on Geo's Earth radius (3958.7613 ×
    /// π / 180). A camera placed milesNorth = 5 therefore lies about 5 haversine miles from the
    /// origin.
    /// </summary>
    static Camera Cam(string id, double milesNorth = 0, string state = "NY", string source = "NYC DOT") => new()
    {
        Id = id, Name = "Camera " + id, Category = "Traffic", State = state, Source = source,
        Latitude = NycLat + milesNorth / 69.0933, Longitude = NycLon, ViewerUrl = "https://example.invalid/" + id,
    };

    // The query exactly as MainForm.ApplyQuery builds it; the favourite and hidden sets are the
    // case-insensitive HashSets UserData loads.
    static CameraQuery AsMainForm(double lat = NycLat, double lon = NycLon, string search = "", string state = "All",
        double radius = 25, int? limit = 50, HashSet<string>? favorites = null, bool favoritesOnly = false,
        HashSet<string>? hidden = null, bool includeHidden = false) => new()
    {
        OriginLat = lat, OriginLon = lon, OriginLabel = "ZIP 10001", Search = search, Category = "All",
        RadiusMiles = radius, State = state, Limit = limit,
        FavoriteIds = favorites ?? Set(), FavoritesOnly = favoritesOnly,
        HiddenIds = hidden ?? Set(), IncludeHidden = includeHidden,
    };

    /// <summary>
    /// The sets are case-insensitive, so Set("NYC-B") marks the camera "nyc-b".
    /// </summary>
    static HashSet<string> Set(params string[] ids) => new(ids, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The ids are joined in result order, so each assertion checks the sort order as well as which
    /// cameras are present.
    /// </summary>
    static string Ids(IEnumerable<CameraMatch> matches) => string.Join(",", matches.Select(m => m.Camera.Id));

    [Fact]
    public void Query_AsMainFormBuildsIt_ListsNearestVisibleCamerasWithinRadius()
    {
        // The four cameras are at 30, 20, 5 and 2 miles. The 30-mile camera lies outside the
        // default radius of 25, and the 2-mile camera is hidden, which leaves 5 then 20.
        var cameras = new[] { Cam("nyc-far", 30), Cam("nyc-b", 20), Cam("nyc-a", 5), Cam("nyc-hidden", 2) };

        var matches = CameraCatalogStore.Query(cameras,
            AsMainForm(favorites: Set("NYC-B"), hidden: Set("NYC-HIDDEN"))).ToList();

        Assert.Equal("nyc-a,nyc-b", Ids(matches));
        // The precision of 1 accepts a distance that rounds to 5.0.
        Assert.Equal(5, matches[0].Miles, 1);
        Assert.False(matches[0].IsFavorite);
        Assert.True(matches[1].IsFavorite);
    }

    [Theory]
    [InlineData(250.0, "nyc-20,nyc-30,nyc-90")] // capped at 100
    [InlineData(40.0, "nyc-20,nyc-30")]
    [InlineData(0.0, "nyc-20")]                  // 25
    [InlineData(null, "nyc-20")]                 // 25
    public void Query_RadiusIsCappedAt100AndDefaultsTo25(double? radius, string expected)
    {
        // A bare query with no limit, state or search. Only the radius decides, and a missing or
        // zero radius is expected to fall back to 25 miles.
        var cameras = new[] { Cam("nyc-110", 110), Cam("nyc-90", 90), Cam("nyc-30", 30), Cam("nyc-20", 20) };
        var query = new CameraQuery { OriginLat = NycLat, OriginLon = NycLon, RadiusMiles = radius };

        Assert.Equal(expected, Ids(CameraCatalogStore.Query(cameras, query)));
    }

    [Fact]
    public void Query_LimitKeepsTheNearestAfterSorting()
    {
        // The input is in descending distance. Getting 5 and 10 shows the limit is expected to be
        // applied after sorting by distance, not to the input order.
        var cameras = new[] { Cam("nyc-30", 30), Cam("nyc-20", 20), Cam("nyc-10", 10), Cam("nyc-5", 5) };

        Assert.Equal("nyc-5,nyc-10", Ids(CameraCatalogStore.Query(cameras, AsMainForm(radius: 50, limit: 2))));
    }

    [Fact]
    public void Query_FavoritesOnlyAndHiddenFilters()
    {
        var cameras = new[] { Cam("nyc-1", 1), Cam("nyc-2", 2), Cam("nyc-3", 3) };

        Assert.Equal("nyc-2", Ids(CameraCatalogStore.Query(cameras, AsMainForm(favorites: Set("NYC-2"), favoritesOnly: true))));
        // An empty favourite set with FavoritesOnly yields nothing, not every camera.
        Assert.Empty(CameraCatalogStore.Query(cameras, AsMainForm(favorites: Set(), favoritesOnly: true)));
        Assert.Equal("nyc-2,nyc-3", Ids(CameraCatalogStore.Query(cameras, AsMainForm(hidden: Set("NYC-1")))));
        Assert.Equal("nyc-1,nyc-2,nyc-3", Ids(CameraCatalogStore.Query(cameras, AsMainForm(hidden: Set("NYC-1"), includeHidden: true))));
    }

    [Fact]
    public void Query_StateBoxKeepsOnlyThatStatesCamerasWhateverTheirRegion()
    {
        // Seattle; an Oregon camera labelled with a WA-looking region must not pass the WA filter.
        const double lat = 47.61, lon = -122.33;
        // The query origin is 47.61, -122.33. The wsdot cameras lie within about 3 miles, and or-1
        // lies about 42 miles south, inside the 100-mile radius, so the state filter alone is what
        // removes it.
        var cameras = new[]
        {
            new Camera { Id = "wsdot-1", Name = "I-5 at Mercer", State = "WA", Region = "Washington", Latitude = 47.62, Longitude = -122.33 },
            new Camera { Id = "wsdot-2", Name = "SR 520", State = "WA", Region = "Seattle", Latitude = 47.64, Longitude = -122.30 },
            new Camera { Id = "or-1", Name = "I-5 Portland", State = "OR", Region = "WA", Latitude = 47.0, Longitude = -122.5 },
        };

        Assert.Equal("wsdot-1,wsdot-2", Ids(CameraCatalogStore.Query(cameras, AsMainForm(lat, lon, state: "WA", radius: 100))));
        // The cameras have an empty Category while the query says "All". Both results therefore
        // also rely on "All" passing every category.
        Assert.Equal("wsdot-1,wsdot-2,or-1", Ids(CameraCatalogStore.Query(cameras, AsMainForm(lat, lon, state: "All", radius: 100))));
    }

    [Theory]
    [InlineData("  MERCER ", "wsdot-9101")] // name, trimmed, any case
    [InlineData("i-5", "wsdot-9101")]       // roadway
    [InlineData("alki", "curated-pier")]    // location
    [InlineData("kitsap", "curated-pier")]  // county
    [InlineData("bremerton", "curated-pier")] // city
    [InlineData("puget", "curated-pier")]   // region
    [InlineData("wsdot", "wsdot-9101")]     // source and id
    [InlineData("9101", "wsdot-9101")]      // id
    [InlineData("no such camera", "")]
    [InlineData("   ", "wsdot-9101,curated-pier")]
    public void Query_TextSearchMatchesAnyDescriptiveField(string search, string expected)
    {
        // The origin in the search below is wsdot-9101's own point, and curated-pier lies about 4
        // miles away. When both match, wsdot-9101 comes first.
        var cameras = new[]
        {
            new Camera { Id = "curated-pier", Name = "Pier cam", Location = "Alki Beach", County = "Kitsap", City = "Bremerton",
                Region = "Puget Sound", Source = "Public webcam", State = "WA", Latitude = 47.58, Longitude = -122.40 },
            new Camera { Id = "wsdot-9101", Name = "Mercer St", Roadway = "I-5", County = "King", City = "Seattle",
                Region = "Washington", Source = "WSDOT", State = "WA", Latitude = 47.62, Longitude = -122.33 },
        };

        Assert.Equal(expected, Ids(CameraCatalogStore.Query(cameras, AsMainForm(47.62, -122.33, search: search))));
    }

    [Fact]
    public void ZipLookup_FindsZipOriginInWrittenDatabase()
    {
        var path = Path.Combine(_dir, "zips.sqlite");
        // This overload also writes ZIP centroids beside an empty camera list.
        CameraCatalogStore.WriteSqlite(path, Array.Empty<Camera>(), new DatabaseMeta(), new[]
        {
            new ZipCentroid { Zip = "10001", Place = "New York", State = "NY", Latitude = NycLat, Longitude = NycLon },
            new ZipCentroid { Zip = "98101", Place = "Seattle", State = "WA", Latitude = 47.61, Longitude = -122.33 },
        });
        var zips = new ZipLookup(path);

        // The ZIP+4 suffix is dropped and surrounding spaces are trimmed before the lookup. "1000"
        // and "100011" find nothing, so a match must be the whole five digits.
        var found = zips.Find("10001-1234");
        Assert.NotNull(found);
        Assert.Equal(("10001", "New York", "NY"), (found!.Zip, found.Place, found.State));
        Assert.Equal((NycLat, NycLon), (found.Latitude, found.Longitude));
        Assert.Equal("98101", zips.Find(" 98101 ")?.Zip);
        Assert.Null(zips.Find("99999"));
        Assert.Null(zips.Find("1000"));
        Assert.Null(zips.Find("100011"));
        Assert.Equal(2, zips.Count);

        // A database file that does not exist gives a lookup that finds nothing and counts zero,
        // without throwing.
        var missing = new ZipLookup(Path.Combine(_dir, "missing.sqlite"));
        Assert.Null(missing.Find("10001"));
        Assert.Equal(0, missing.Count);
    }

    [Fact]
    public void LoadResilient_CacheWinsPerSourceAndOtherSourcesKeepBundledCameras()
    {
        var bundled = Path.Combine(_dir, "bundled.sqlite");
        var cache = Path.Combine(_dir, "cache.sqlite");
        CameraCatalogStore.WriteSqlite(bundled, new[]
        {
            Cam("fl511-1", state: "FL", source: "FL511"), Cam("fl511-2", state: "FL", source: "FL511"),
            Cam("nyc-1"), Cam("wsdot-1", state: "WA", source: "WSDOT"),
        }, new DatabaseMeta());
        CameraCatalogStore.WriteSqlite(cache, new[]
        {
            Cam("fl511-7", state: "FL", source: "FL511"), Cam("fl511-8", state: "FL", source: "FL511"),
            Cam("fl511-9", state: "FL", source: "FL511"),
        }, new DatabaseMeta());

        // The bundled file holds two FL511 cameras and the cache holds three. The expected five
        // ids show the cache replacing the whole fl511 group, while nyc and wsdot come from the
        // bundled file. The JSON path does not exist.
        var catalog = CameraCatalogStore.LoadResilient(cache, bundled, Path.Combine(_dir, "none.json"));

        Assert.Equal(new[] { "fl511-7", "fl511-8", "fl511-9", "nyc-1", "wsdot-1" },
            catalog.Cameras.Select(c => c.Id).OrderBy(id => id, StringComparer.Ordinal));
        Assert.Equal("5", catalog.Meta["camera_count"]);
        Assert.Equal(cache, catalog.SourcePath);
    }

    [Fact]
    public void WriteSqlite_ReplacesACacheThatWasAlreadyLoaded()
    {
        // A second refresh writes the cache the first one wrote and the window then read.
        var cache = Path.Combine(_dir, "cache.sqlite");
        CameraCatalogStore.WriteSqlite(cache, new[] { Cam("fl511-1", state: "FL", source: "FL511") }, new DatabaseMeta());
        Assert.Single(CameraCatalogStore.LoadSqlite(cache).Cameras);

        // Expecting exactly fl511-2 and nyc-1 shows the second write replaced the file instead of
        // adding to it.
        CameraCatalogStore.WriteSqlite(cache, new[] { Cam("fl511-2", state: "FL", source: "FL511"), Cam("nyc-1") }, new DatabaseMeta());

        Assert.Equal(new[] { "fl511-2", "nyc-1" }, CameraCatalogStore.LoadSqlite(cache).Cameras.Select(c => c.Id).OrderBy(id => id, StringComparer.Ordinal));
    }

    [Theory]
    [InlineData("unreadable cache", "nyc-1", "bundled.sqlite")]
    [InlineData("no cache", "nyc-1", "bundled.sqlite")]
    [InlineData("broken bundled sqlite", "nyc-json", "bundled.json")]
    [InlineData("nothing", "", "")]
    public void LoadResilient_FallsBackWhenFilesAreMissingOrUnreadable(string situation, string expectedIds, string expectedFile)
    {
        var bundled = Path.Combine(_dir, "bundled.sqlite");
        var json = Path.Combine(_dir, "bundled.json");
        var cache = Path.Combine(_dir, "cache.sqlite");
        // Cases: "unreadable cache" writes a bundled database plus a text file as the cache; "no
        // cache" writes only the bundled database and passes null for the cache; "broken bundled
        // sqlite" writes text in place of the bundled database and a one-camera JSON list;
        // "nothing" writes no file.
        if (situation is "unreadable cache" or "no cache")
            CameraCatalogStore.WriteSqlite(bundled, new[] { Cam("nyc-1") }, new DatabaseMeta());
        if (situation == "unreadable cache")
            File.WriteAllText(cache, "this is not an SQLite database, it is just text long enough to be read");
        if (situation == "broken bundled sqlite")
        {
            File.WriteAllText(bundled, "garbage garbage garbage garbage garbage garbage garbage garbage garbage");
            File.WriteAllText(json, "{\"meta\":{},\"cameras\":[{\"id\":\"nyc-json\",\"name\":\"J\",\"lat\":40.75,\"lon\":-73.99,\"source\":\"NYC DOT\"}]}");
        }

        var catalog = CameraCatalogStore.LoadResilient(situation == "unreadable cache" ? cache : null!, bundled, json);

        Assert.Equal(expectedIds, string.Join(",", catalog.Cameras.Select(c => c.Id)));
        // In the "nothing" case, SourcePath is "" and GetFileName gives "".
        Assert.Equal(expectedFile, Path.GetFileName(catalog.SourcePath));
    }

    [Theory]
    [InlineData("POINT (-81.65 30.33)", true, 30.33, -81.65)] // longitude first
    [InlineData(" point(-122.33   47.62) ", true, 47.62, -122.33)]
    [InlineData("POINT (1.5e1 -2.5E1)", true, -25.0, 15.0)]
    [InlineData("POINT (30.33)", false, 0, 0)]
    [InlineData("LINESTRING (-81.65 30.33, -81.6 30.3)", false, 0, 0)]
    [InlineData("POINT (-81.65 95)", false, 0, 0)]   // latitude out of range
    [InlineData("POINT (-181 30)", false, 0, 0)]     // longitude out of range
    [InlineData("POINT (0 0)", false, 0, 0)]
    [InlineData(null, false, 0, 0)]
    public void Geo_TryParseWktPoint_ReadsLongitudeFirstAndRejectsOtherText(string? wkt, bool ok, double lat, double lon)
    {
        Assert.Equal(ok, Geo.TryParseWktPoint(wkt, out var gotLat, out var gotLon));
        // Failed parses must also leave both outputs at 0.
        Assert.Equal((lat, lon), (gotLat, gotLon));
    }

    [Fact]
    public void Geo_DistanceCoordinateZipAndStateRules()
    {
        Assert.InRange(Geo.HaversineMiles(40.7128, -74.0060, 34.0522, -118.2437), 2440, 2450); // NYC to LA
        // Identical points give a haversine term of 0, so the distance is exactly 0.
        Assert.Equal(0, Geo.HaversineMiles(30.33, -81.65, 30.33, -81.65));

        Assert.True(Geo.IsValidLatLon(30.33, -81.65));
        Assert.False(Geo.IsValidLatLon(0, 0));
        Assert.False(Geo.IsValidLatLon(90.5, 10));
        Assert.False(Geo.IsValidLatLon(10, -180.5));
        Assert.False(Geo.IsValidLatLon(double.NaN, 10));

        Assert.Equal("10001", Geo.NormalizeZip(" 10001-1234 "));
        Assert.Equal("98101", Geo.NormalizeZip("98101"));
        Assert.Equal("", Geo.NormalizeZip(null));

        Assert.Equal("FL", Geo.NormalizeUsState("Florida"));
        // " wa " is trimmed, misses the name table and is found among the codes, so it comes back
        // upper-cased.
        Assert.Equal("WA", Geo.NormalizeUsState(" wa "));
        Assert.Equal("DC", Geo.NormalizeUsState("district of columbia"));
        Assert.Equal("Ontario", Geo.NormalizeUsState("  Ontario "));
        // A two-letter text that is not a known code is returned as typed, not upper-cased.
        Assert.Equal("zz", Geo.NormalizeUsState("zz"));
    }
}
