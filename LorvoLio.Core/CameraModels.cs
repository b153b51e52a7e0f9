namespace LorvoLio.Core;

/// <summary>One public camera. Text members are never null; a missing value is "".</summary>
public sealed class Camera
{
    /// <summary>Unique id, prefixed by its source (e.g. "fl511-", "wsdot-", "curated-").</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Roadway { get; set; } = "";
    public string Location { get; set; } = "";
    /// <summary>Traffic, Beach, Skyline or Weather.</summary>
    public string Category { get; set; } = "";
    public string Direction { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string County { get; set; } = "";
    public string City { get; set; } = "";
    public string Region { get; set; } = "";
    /// <summary>Two-letter US state code.</summary>
    public string State { get; set; } = "";
    /// <summary>Agency label, e.g. "FL511" or "WSDOT".</summary>
    public string Source { get; set; } = "";
    public string ViewerUrl { get; set; } = "";
    public string SnapshotUrl { get; set; } = "";
    public bool VideoAvailable { get; set; }
    public string Verification { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The id in the source's own feed.</summary>
    public string SourceId { get; set; } = "";
    public string AreaId { get; set; } = "";
    public string DotDistrict { get; set; } = "";
}

/// <summary>A camera found by a query, with its distance from the query's origin.</summary>
public sealed class CameraMatch
{
    public required Camera Camera { get; init; }
    public double Miles { get; init; }
    public bool IsFavorite { get; init; }
}

/// <summary>What to find: origin, filters, radius and limit (see CameraCatalogStore.Query).</summary>
public sealed class CameraQuery
{
    public double OriginLat { get; init; }
    public double OriginLon { get; init; }
    public string OriginLabel { get; init; } = "";
    public string? Search { get; init; }
    public string? Category { get; init; }
    public string? Region { get; init; }
    public string? State { get; init; }
    public double? RadiusMiles { get; init; }
    public int? Limit { get; init; }
    public ISet<string>? FavoriteIds { get; init; }
    public bool FavoritesOnly { get; init; }
    public ISet<string>? HiddenIds { get; init; }
    public bool IncludeHidden { get; init; }
}

/// <summary>A loaded camera list with its meta table and per-source statuses.</summary>
public sealed class CameraCatalog
{
    public required IReadOnlyList<Camera> Cameras { get; init; }
    public required DatabaseMeta Meta { get; init; }
    /// <summary>The file the list was read from; "" when none.</summary>
    public required string SourcePath { get; init; }
    public IReadOnlyList<SourceStatus> SourceStatuses { get; init; } = Array.Empty<SourceStatus>();
}

/// <summary>The database's meta table (key to text).</summary>
public sealed class DatabaseMeta
{
    public Dictionary<string, string> Values { get; } = new();

    /// <summary>"" for a missing key.</summary>
    public string this[string key] => Values.TryGetValue(key, out var value) ? value ?? "" : "";

    public string BuiltUtc => this["built_utc"];

    public string CoverageNote => this["coverage_note"];
}

/// <summary>The centre point of one US ZIP code.</summary>
public sealed class ZipCentroid
{
    public string Zip { get; set; } = "";
    public string Place { get; set; } = "";
    public string State { get; set; } = "";
    public string County { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int Accuracy { get; set; }
}
