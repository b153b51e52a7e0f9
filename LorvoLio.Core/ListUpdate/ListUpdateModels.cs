namespace LorvoLio.Core.ListUpdate;

public enum UpdateOutcome
{
    Updated,
    AlreadyCurrent,
    Failed
}

public enum CatalogFailure
{
    Network,
    Format,
    Signature,
    Integrity,
    TooLarge,
    /// <summary>
    /// The user is pointed to AppInfo.CatalogPageUrl for this outcome.
    /// </summary>
    NeedsNewerApp,
    NotNewer            // archive verified (sig+hash OK) but catalog_version <= active — valid-but-idle skip
}
