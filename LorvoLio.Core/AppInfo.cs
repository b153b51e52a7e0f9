namespace LorvoLio.Core;

/// <summary>
/// Single source of truth for product / buy / support links (GitHub-ready — no promo scraping).
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// These are const, so their values are copied into each assembly that reads them at compile
    /// time. After changing one, rebuild every consumer, not just this project.
    /// </summary>
    public const string ProductName = "CamFinder";
    public const string ProductTitle = "CamFinder Public Camera Finder";
    public const string Company = "Soltania Wellavel";

    /// <summary>Home, support, and market send-request page.</summary>
    public const string WebsiteUrl = "https://belmeza.com";

    /// <summary>ZIP used on first launch.</summary>
    public const string DefaultZip = "10001";

    /// <summary>Manhattan (GeoNames ZIP centroid area) — fallback if ZIP portal is offline.</summary>
    public const double FallbackZipLat = 40.7484;
    /// <summary>
    /// Used together with FallbackZipLat, in decimal degrees. Longitude is negative because the
    /// point lies west of Greenwich.
    /// </summary>
    public const double FallbackZipLon = -73.9967;

    public const int DefaultLimit = 50;
    public const double DefaultRadiusMiles = 25.0;
    /// <summary>
    /// Keep DefaultRadiusMiles at or below this cap so the first-launch search stays within the
    /// allowed range.
    /// </summary>
    public const double MaxRadiusMiles = 100.0;

    /// <summary>
    /// Marketing / buy page — same URL whether it opens in the system browser
    /// or the embedded WebView2 Store window.
    /// </summary>
    public const string BuyUrl = "https://belmeza.com/camfinder/buy/";

    /// <summary>Keep in sync with the repo-root <c>VERSION</c> file.</summary>
    public const string Version = "2.6.0";

    /// <summary>
    /// Same-origin license re-check endpoint (bare <c>CAMFINDER-*</c> body in, <c>{status}</c> out).
    /// Prod only from <c>LicenseService</c> — kept here so the app has ONE source of truth for URLs.
    /// </summary>
    public const string LicenseCheckUrl = "https://belmeza.com/license/camfinder-check.php";

    /// <summary>
    /// Signed camera-catalog manifest. Same-origin GET → 200 JSON
    /// <c>{resultType,listCheckToken}</c>. Prod default; <c>CAMFINDER_LIST_CHECK_URL</c> overrides it
    /// (CLI/dev/tests only — never the browser Test buttons).
    /// </summary>
    public const string CatalogManifestUrl = "https://belmeza.com/camfinder/catalog/camera-catalog.manifest.json";

    /// <summary>
    /// Anchor for the <c>NeedsNewerApp</c> outcome ("update CamFinder to use the newest list").
    /// The signed-manifest catalog page was retired: this is explicitly NOT the decommissioned
    /// WebView2 catalog.
    /// </summary>
    public const string CatalogPageUrl = "https://belmeza.com/camfinder/#camera-list";

    /// <summary>Copyright line for the window footer and About — single source.</summary>
    public const string Copyright = "© 2026 Soltania Wellavel";

    /// <summary>ZIP data credit shown in help/about.</summary>
    public const string GeoNamesCredit = "ZIP centroids © GeoNames (www.geonames.org), CC BY 4.0.";

    /// <summary>511 cameras shown via official state page links.</summary>
    public const string Fl511Credit = "Traffic cameras come from official state 511 / DOT public listings. "
        + "This app shows official public camera images in the app (the agency page opens in a browser only "
        + "as a fallback) and does not store or rebroadcast video.";
}
