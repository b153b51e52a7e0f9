using System.Globalization;

namespace LorvoLio.Core.ListUpdate;

/// <summary>The outcome of one camera-list update check.</summary>
public sealed record UpdateResult(
    UpdateOutcome Outcome,
    string Message,
    CameraCatalog? Catalog = null,
    CatalogInfo? Info = null,
    CatalogFailure? Failure = null,
    IReadOnlyList<string>? KeptLocal = null);

/// <summary>What the list on this computer looks like — for the About screen.</summary>
public sealed record LocalListState(long Sequence, string Label, DateTimeOffset? Date, int CameraCount)
{
    /// <summary>The state of the list currently loaded into <paramref name="catalog"/>.</summary>
    public static LocalListState From(CameraCatalog catalog)
    {
        var meta = catalog.Meta;
        // An unparsable sequence leaves seq at 0.
        long.TryParse(meta["catalog_sequence"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq);
        // When no generated time is recorded, BuiltUtc is used for the date instead.
        var stamp = CameraCatalogStore.ParseStamp(string.IsNullOrEmpty(meta["catalog_generated_utc"])
            ? meta.BuiltUtc
            : meta["catalog_generated_utc"]);
        return new LocalListState(seq, meta["catalog_version"], stamp, catalog.Cameras.Count);
    }

    /// <summary>"2025-05-12 · version 1.2025.33373 · 430,515 cameras".</summary>
    public string Describe() =>
        (Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "unknown date") +
        (Label.Length > 0 ? "  ·  version " + Label : "") +
        $"  ·  {CameraCount:N0} cameras";
}
