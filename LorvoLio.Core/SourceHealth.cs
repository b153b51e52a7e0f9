namespace LorvoLio.Core;

/// <summary>Supplementary health for low-count results. Never upgrades a country partial on its own.</summary>
public enum SourceHealth
{
    /// <summary>Feed answered (or a keyed/signed feed is configured but returned nothing in radius). Not a fault.</summary>
    Ok,

    /// <summary>Upstream / integrity failure (network, format, signature, catalog-integrity).</summary>
    Failed,

    /// <summary>Catalog or officials are past their freshness window.</summary>
    Stale,

    /// <summary>Feed needs a key/token that is not configured.</summary>
    SkippedNoKey,

    /// <summary>User switched this source off.</summary>
    SkippedDisabled,

    /// <summary>Came from the bundled demo_cameras.json, not a real feed.</summary>
    Bundled,

    /// <summary>Came from the signed web camera catalog (the merge path for newer-than-binary cameras).</summary>
    Catalog,

    /// <summary>Bundled list holds this source's official cameras.</summary>
    BundledOfficial,

    /// <summary>Bundled list holds no cameras of this source.</summary>
    BundledNoMatches,

    /// <summary>The feed answered with no cameras; the last known good list was kept.</summary>
    Empty
}
