namespace LorvoLio.Core;

/// <summary>
/// One camera source this app can show, with how to recognise its cameras and
/// where its local key name lives when it needs one.
/// </summary>
public sealed class SourceDefinition
{
    /// <summary>
    /// Stable key (lower-case). Used as the bucket and status key for the records it owns.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Display name shown next to the source's checkbox.</summary>
    public required string Name { get; init; }

    /// <summary>Operator/maintainer label for the source.</summary>
    public string Agency { get; init; } = "";

    /// <summary>
    /// The local setting this source's live refresh needs (a stable name such as "WSDOT_ACCESS_CODE"), or
    /// null.
    /// </summary>
    public string? KeyName { get; init; }

    /// <summary>Predicate: does this camera belong to the source?</summary>
    public required Func<Camera, bool> Owns { get; init; }

    /// <summary>
    /// True for a public source that has a live refresh, so its bundled cameras are only a
    /// last-known-good baseline. False for a source shown from the bundled list alone.
    /// </summary>
    public bool Refreshable { get; init; } = true;
}

/// <summary>
/// Every camera source this app can show. Add a new source in one place — <see cref="All"/> —
/// and everything downstream (the "other" bucket, the per-source status) follows.
/// </summary>
public static class CameraSources
{
    private static SourceDefinition Def(
        string id, string name, string agency,
        Func<Camera, bool> owns, string? key = null, bool refreshable = true) =>
        new SourceDefinition
        {
            Id = id, Name = name, Agency = agency,
            KeyName = key, Refreshable = refreshable, Owns = owns,
        };

    /// <summary>
    /// Which source owns a camera: the first source in <see cref="All"/> whose rule matches.
    /// </summary>
    public static SourceDefinition? Find(Camera camera) =>
        All.FirstOrDefault(s => s.Owns(camera));

    /// <summary>Which source owns a camera, or "other".</summary>
    public static string IdOf(Camera camera) => Find(camera)?.Id ?? "other";

    /// <summary>
    /// Partition cameras into their source, with one bucket per source plus "other".
    /// </summary>
    public static Dictionary<string, List<Camera>> Partition(IEnumerable<Camera> cameras)
    {
        // Keys ignore case, so an incoming result keyed "FL511" replaces the "fl511" bucket. Every
        // source gets a bucket even when it is empty, so callers can count zero.
        var buckets = All.ToDictionary(s => s.Id, _ => new List<Camera>(), StringComparer.OrdinalIgnoreCase);
        buckets["other"] = new List<Camera>();
        foreach (var camera in cameras)
        {
            // The first match in All wins, and Agency is a substring test, so order decides
            // ownership. A "curated-" camera whose Source contains "DelDOT" goes to deldot,
            // because curated comes last.
            var id = IdOf(camera);
            if (!buckets.TryGetValue(id, out var items)) { items = new List<Camera>(); buckets[id] = items; }
            items.Add(camera);
        }
        return buckets;
    }

    /// <summary>
    /// Apply background results without destroying the set the viewer already
    /// understands. A null or empty result means "retain".
    /// Only a non-empty pull replaces its own bucket.
    /// </summary>
    public static List<Camera> MergeLastKnownGood(
        IEnumerable<Camera> existing,
        IReadOnlyDictionary<string, IReadOnlyList<Camera>?> incoming)
    {
        // Existing cameras are re-sorted by the current rules, not by the bucket a camera was last
        // placed in.
        var buckets = Partition(existing);
        foreach (var result in incoming)
        {
            var cameras = result.Value;
            // A null or empty result leaves the bucket as it is, so a failed pull keeps the last
            // good set. A non-empty pull is taken as given, with no Owns check. A key not in All
            // adds a new bucket. Example: existing has 50 fl511 and 10 ga511, and incoming is
            // {fl511: 60, ga511: empty}. The result is 70 cameras.
            if (cameras is { Count: > 0 })
                buckets[result.Key] = cameras.ToList();
        }
        return buckets.SelectMany(kv => kv.Value).ToList();
    }

    /// <summary>
    /// Status of each source as seen in the bundled list.
    /// </summary>
    public static IReadOnlyList<SourceStatus> BundledStatuses(
        IEnumerable<Camera> cameras, DateTimeOffset? builtUtc = null)
    {
        var buckets = Partition(cameras);
        var statuses = new List<SourceStatus>();
        foreach (var source in All)
        {
            var count = buckets.TryGetValue(source.Id, out var found) ? found.Count : 0;
            // A source is reported as skipped only when it needs a key, has no live refresh and
            // has nothing bundled. In All that is only cotrip. A keyed refreshable source with no
            // cameras (wsdot, ohgo) falls through to BundledNoMatches with RequiresKey true.
            if (count == 0 && !source.Refreshable && source.KeyName != null)
            {
                statuses.Add(new SourceStatus
                {
                    Id = source.Id,
                    Name = source.Name,
                    Health = SourceHealth.SkippedNoKey,
                    Message = "No local key is configured and this source is not in the bundled list yet.",
                    CameraCount = 0,
                    RequiresKey = true,
                    UpdatedUtc = builtUtc,
                });
                continue;
            }
            // LastSuccessUtc is set only when the bundled list actually had cameras for this
            // source.
            statuses.Add(new SourceStatus
            {
                Id = source.Id,
                Name = source.Name,
                Health = count > 0 ? SourceHealth.BundledOfficial : SourceHealth.BundledNoMatches,
                Message = count > 0 ? "Using the bundled official list." : "No cameras from this source are in the local list.",
                LastSuccessUtc = count > 0 ? builtUtc : null,
                CameraCount = count,
                RequiresKey = source.KeyName != null,
                UpdatedUtc = builtUtc,
            });
        }
        return statuses;
    }

    /// <summary>
    /// The catalog, in display order. Each entry is data — adding a source is one entry here.
    /// </summary>
    public static readonly IReadOnlyList<SourceDefinition> All = new[]
    {
        Def("fl511",    "Florida FL511",          "FL511 / FDOT",     c => Prefix(c, "fl-") || Prefix(c, "fl511-") || Agency(c, "FL511")),
        Def("ga511",    "Georgia 511",            "Georgia 511 / GDOT", c => Prefix(c, "ga-") || Agency(c, "Georgia 511")),
        Def("pa511",    "Pennsylvania 511",       "PennDOT 511",      c => Prefix(c, "pa-") || Agency(c, "PennDOT")),
        Def("az511",    "Arizona 511",            "AZ511 / ADOT",     c => Prefix(c, "az-") || Agency(c, "AZ511")),
        Def("id511",    "Idaho 511",              "Idaho 511 / ITD",  c => Prefix(c, "id-") || Agency(c, "Idaho 511")),
        Def("ut511",    "Utah UDOT",              "UDOT Traffic",     c => Prefix(c, "ut-") || Agency(c, "UDOT")),
        Def("ctroads",  "Connecticut Roads",      "CT Roads / CTDOT", c => Prefix(c, "ct-") || Agency(c, "CT Roads")),
        Def("la511",    "Louisiana 511",          "Louisiana 511 / DOTD", c => Prefix(c, "la-") || Agency(c, "Louisiana 511")),
        Def("ak511",    "Alaska 511",             "Alaska 511 / DOT&PF", c => Prefix(c, "ak-") || Agency(c, "Alaska 511")),
        Def("wi511",    "Wisconsin 511",          "Wisconsin 511 / WisDOT", c => Prefix(c, "wi-") || Agency(c, "Wisconsin 511") || Agency(c, "WisDOT")),
        Def("ne511",    "New England 511",        "New England 511", c => Prefix(c, "ne511-") || Agency(c, "New England 511")),
        Def("nc511",    "North Carolina DriveNC", "DriveNC / NCDOT", c => Prefix(c, "nc-") || Agency(c, "DriveNC")),
        Def("nv511",    "Nevada NVRoads",         "NVRoads / NDOT",   c => Prefix(c, "nv-") || Agency(c, "NVRoads")),
        Def("caltrans", "California Caltrans",    "Caltrans CWWP2",   c => Prefix(c, "ca-") || Agency(c, "Caltrans")),
        Def("deldot",   "Delaware DelDOT",        "DelDOT",           c => Prefix(c, "de-") || Agency(c, "DelDOT")),
        Def("nycdot",   "New York City DOT",      "NYC DOT",          c => Prefix(c, "nyc-") || Agency(c, "NYC DOT")),
        Def("wsdot",    "Washington WSDOT",       "WSDOT",            c => Prefix(c, "wsdot-") || Agency(c, "WSDOT"), key: "WSDOT_ACCESS_CODE"),
        Def("ohgo",     "Ohio OHGO",              "OHGO",             c => Prefix(c, "ohgo-") || Prefix(c, "oh-") || Agency(c, "OHGO"), key: "OHGO_API_KEY"),
        Def("cotrip",   "Colorado COtrip",        "COtrip / CDOT",    c => Prefix(c, "cotrip-") || Prefix(c, "co-") || Agency(c, "COtrip"), key: "COTRIP_API_KEY", refreshable: false),
        // The bundled curated public webcams get a distinct entry so the "other" remainder can never include them.
        Def("curated", "Curated webcams", "Public webcam", c => Prefix(c, "curated-"), refreshable: false),
    };

    /// <summary>
    /// This tests the camera Id, not Source. "curated-" does not start with "ca-", so curated
    /// cameras never reach caltrans by prefix.
    /// </summary>
    private static bool Prefix(Camera c, string prefix) => c.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Agency label match (case-insensitive).</summary>
    private static bool Agency(Camera c, string fragment) =>
        !string.IsNullOrEmpty(c.Source) && c.Source.Contains(fragment, StringComparison.OrdinalIgnoreCase);
}
