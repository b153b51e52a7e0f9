using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace LorvoLio.Core.ListUpdate;

/// <summary>
/// Downloads and installs published camera lists, either from the server's
/// manifest or from an offline package file. The install replaces the cache
/// file with a freshly written and verified database.
/// </summary>
public sealed class CatalogUpdater
{
    /// <summary>
    /// Ceiling for a package in bytes: 60 × 1024 × 1024 = 62,914,560. Both the manifest's claimed
    /// size and offline files are held to it.
    /// </summary>
    private const long MaxPackageBytes = CatalogFormat.MaxDownloadBytes;

    private readonly HttpClient _http;
    private readonly Uri _manifestUrl;
    private readonly IEnumerable<byte[]>? _keys;
    private readonly bool _enforceHost;

    /// <param name="manifestUrl">
    /// Where the published manifest lives. Left null, the production URL is
    /// used and the downloaded file is held to that same host, so a hostile
    /// redirect cannot quietly point the updater somewhere else.
    /// </param>
    public CatalogUpdater(HttpClient? http = null, string? manifestUrl = null,
        IEnumerable<byte[]>? trustedKeys = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _manifestUrl = new Uri(manifestUrl ?? "https://camlist.example/camfinder/catalog/camera-catalog.manifest.json");
        _keys = trustedKeys;
        // The host is pinned only when the built-in manifest URL is used. A caller-supplied URL
        // may redirect anywhere.
        _enforceHost = manifestUrl == null;
        // A User-Agent already set on a caller's client is left as it is.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("CamFinder/" + AppInfo.Version);
        }
    }

    /// <summary>
    /// Reads the manifest (a few hundred bytes) and installs the package only
    /// when its sequence is newer than <paramref name="current"/>'s.
    /// Cancellation is reported as <see cref="UpdateOutcome.Failed"/> rather
    /// than thrown, because the app treats the check as fire-and-forget.
    /// </summary>
    public async Task<UpdateResult> CheckAndUpdateAsync(
        CameraCatalog current,
        string cachePath,
        IEnumerable<string> zipSources,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            var local = LocalListState.From(current);
            progress?.Report("Checking camlist.example for a newer camera list…");

            // The manifest may be at most 64 × 1024 = 65,536 bytes.
            var manifestBytes = await GetBytesAsync(_manifestUrl, limit: CatalogFormat.MaxManifestBytes, ct)
                .ConfigureAwait(false);
            var manifest = CatalogFormat.ReadManifest(manifestBytes, _keys);

            // An equal sequence counts as current, so the same list is never installed twice.
            if (manifest.Sequence <= local.Sequence)
            {
                return new UpdateResult(UpdateOutcome.AlreadyCurrent,
                    $"Your camera list is up to date ({local.Describe()}).", null, manifest);
            }

            // Only ASCII letters, digits, '-', '.' and '_' pass. The name therefore cannot carry a
            // slash, colon, query or fragment, and cannot name another scheme or host.
            if (manifest.File.Length == 0 || manifest.File.Any(c =>
                    !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
            {
                throw new CatalogException(CatalogFailure.Format,
                    "The list information names an unexpected file.");
            }
            // A zero or negative size is refused as well. The claimed size becomes the download
            // limit, so the body can never exceed it.
            if (manifest.Size <= 0 || manifest.Size > MaxPackageBytes)
            {
                // Refused before downloading, from the size the manifest claims.
                throw new CatalogException(CatalogFailure.TooLarge,
                    "The published camera list is larger than expected, so it was not downloaded.");
            }

            progress?.Report($"Downloading camera list {manifest.Label} " +
                             $"({manifest.Size / 1024.0 / 1024.0:0.0} MB)…");
            // The name is resolved relative to the manifest URL and replaces its last path
            // segment.
            var packageUrl = new Uri(_manifestUrl, manifest.File);
            var pkgBytes = await GetBytesAsync(packageUrl, limit: manifest.Size, ct)
                .ConfigureAwait(false);

            // The read limit only caps from above. A short or truncated body is caught here.
            if (pkgBytes.Length != manifest.Size)
            {
                throw new CatalogException(CatalogFailure.Integrity,
                    "The downloaded list is the wrong size, so it was not used.");
            }
            // The hash covers the exact downloaded bytes before any parsing, so ReadPackage only
            // sees bytes the manifest vouches for.
            var hash = Convert.ToHexString(SHA256.HashData(pkgBytes)).ToLowerInvariant();
            if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CatalogException(CatalogFailure.Integrity,
                    "The downloaded list failed its checksum, so it was not used.");
            }

            progress?.Report("Verifying the list…");
            var package = CatalogFormat.ReadPackage(pkgBytes, _keys);

            // The manifest and the package must describe the same list. A mix-up
            // server-side (or a swapped file) fails here even though both files
            // are internally valid.
            if (package.Info.Sequence != manifest.Sequence ||
                package.Info.ContentSha256 != manifest.ContentSha256)
            {
                throw new CatalogException(CatalogFailure.Integrity,
                    "The list does not match its manifest, so it was not used.");
            }

            return Install(current, package, cachePath, zipSources);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation ends up here. Timeouts become Network failures in
            // GetBytesAsync.
            return new UpdateResult(UpdateOutcome.Failed,
                "List update cancelled. Your current list is unchanged.", null, null);
        }
        catch (CatalogException ex)
        {
            return Fail(ex);
        }
        catch
        {
            // Any other exception, including file errors from Install, becomes a generic failure
            // without its internal message.
            return Fail(new CatalogException(CatalogFailure.Format,
                "The list update did not complete."));
        }
    }

    private async Task<byte[]> GetBytesAsync(Uri url, long limit, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // no-cache keeps an intermediate cache from serving a stale manifest or package.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // Only the headers are read first, so the redirect, status and length checks run
            // before any body is buffered.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // HttpClient follows redirects, and RequestUri is then the address
            // that actually answered, so an off-host or non-HTTPS redirect is
            // refused here.
            if (_enforceHost)
            {
                // If the response carries no request message, the requested URL is checked
                // instead.
                var landed = resp.RequestMessage?.RequestUri ?? url;
                if (landed.Scheme != Uri.UriSchemeHttps ||
                    !landed.Host.Equals(_manifestUrl.Host, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CatalogException(CatalogFailure.Network,
                        "The list server redirected somewhere unexpected, so the update was stopped.");
                }
            }

            if (!resp.IsSuccessStatusCode)
            {
                throw new CatalogException(CatalogFailure.Network, resp.StatusCode == HttpStatusCode.NotFound
                    ? "No camera list has been published yet (the server returned 'not found')."
                    : $"The list server answered {(int)resp.StatusCode}.");
            }
            // Content-Length may be absent or wrong. The read loop below enforces the limit either
            // way.
            if (resp.Content.Headers.ContentLength is { } len && len > limit)
            {
                throw new CatalogException(CatalogFailure.TooLarge,
                    "The file on the server is larger than expected, so it was not downloaded.");
            }

            using var mem = new MemoryStream();
            using (var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    // The check comes before the write, so the buffer never holds more than limit
                    // bytes.
                    if (mem.Length + n > limit)
                    {
                        throw new CatalogException(CatalogFailure.TooLarge,
                            "The file on the server is larger than expected, so it was not downloaded.");
                    }
                    mem.Write(buf, 0, n);
                }
            }
            return mem.ToArray();
        }
        catch (HttpRequestException ex)
        {
            throw new CatalogException(CatalogFailure.Network,
                "Could not reach camlist.example. Check your internet connection and try again.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new CatalogException(CatalogFailure.Network,
                "The list server did not answer in time. Try again later.", ex);
        }
    }

    /// <summary>
    /// Installs a list from an offline package file. Never touches the
    /// network, so it also works where the updater cannot reach. Same staged,
    /// verified, rollback-safe install as a downloaded list.
    /// </summary>
    public UpdateResult LoadFile(
        string path,
        CameraCatalog current,
        string cachePath,
        IEnumerable<string> zipSources)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                throw new CatalogException(CatalogFailure.Format, "That file was not found.");
            }
            if (file.Length > MaxPackageBytes)
            {
                throw new CatalogException(CatalogFailure.TooLarge,
                    "That file is larger than a CamFinder camera list should be.");
            }
            var package = CatalogFormat.ReadPackage(File.ReadAllBytes(path), _keys);

            var local = LocalListState.From(current);
            // No manifest is involved here, so the package's only check is ReadPackage with the
            // trusted keys.
            if (package.Info.Sequence <= local.Sequence)
            {
                // AlreadyCurrent paired with NotNewer lets the caller tell an older offline file
                // from a routine up-to-date check.
                return new UpdateResult(UpdateOutcome.AlreadyCurrent,
                    $"That list ({package.Info.Label}, {package.Info.GeneratedUtc:yyyy-MM-dd}) is not newer than the " +
                    $"one you have ({local.Describe()}). Nothing was changed.", null, package.Info,
                    CatalogFailure.NotNewer);
            }
            return Install(current, package, cachePath, zipSources);
        }
        catch (CatalogException ex)
        {
            return Fail(ex);
        }
        catch
        {
            return Fail(new CatalogException(CatalogFailure.Format,
                "The list update did not complete."));
        }
    }

    /// <summary>
    /// Every failure reports null for both catalog and info, and keeps the reason code.
    /// </summary>
    private static UpdateResult Fail(CatalogException ex) =>
        new(UpdateOutcome.Failed, ex.Message + " Your current list is unchanged.", null, null, ex.Reason);

    // ----------------------------------------------------------------- merge

    /// <summary>
    /// Replaces the list at <paramref name="cachePath"/> with the packaged
    /// cameras. A source you successfully refreshed after the package was
    /// built keeps its newer camera set, and is named in the result.
    ///
    /// The new database is written BESIDE the cache file and verified before
    /// the move, so a failure - a locked store, a partial write, a
    /// verification miss - leaves the current list exactly as it was.
    /// </summary>
    public static UpdateResult Install(
        CameraCatalog current,
        CatalogPackage package,
        string cachePath,
        IEnumerable<string> zipSources)
    {
        // The merge happens before any file is touched, so a merge error leaves the cache alone.
        var (merged, meta, statuses) = Merge(current, package, out var keptLocal);

        // The stage file sits in the cache's directory, which keeps the final move on the same
        // volume.
        var stage = cachePath + ".new";
        var dir = Path.GetDirectoryName(cachePath);
        // A bare file name has no directory part and resolves against the working directory.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        CameraCatalog verified;
        try
        {
            List<ZipCentroid> zips = new();
            // The first existing source that yields at least one centroid wins. Unreadable or
            // empty sources are skipped, and with none the list is written without centroids.
            foreach (var source in zipSources)
            {
                if (string.IsNullOrEmpty(source) || !File.Exists(source))
                {
                    continue;
                }
                try
                {
                    zips = CameraCatalogStore.LoadAllZips(source);
                }
                catch
                {
                    zips = new List<ZipCentroid>();
                }
                if (zips.Count > 0)
                {
                    break;
                }
            }

            CameraCatalogStore.WriteSqlite(stage, merged, meta, zips, statuses);
            verified = CameraCatalogStore.LoadSqlite(stage);
            // Reading the stage file back catches a partial write before the current list is
            // replaced.
            if (verified.Cameras.Count != merged.Count)
            {
                throw new CatalogException(CatalogFailure.Integrity,
                    "The updated list could not be saved correctly.");
            }

            // Pooled connections from LoadSqlite can keep the stage file open and block the move
            // or the delete.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Move(stage, cachePath, overwrite: true);
        }
        catch
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try
            {
                if (File.Exists(stage))
                {
                    File.Delete(stage);
                }
            }
            catch
            {
                // A stale stage file is harmless and never loaded.
            }
            // The cache file was not replaced. The caller turns this into a Failed result.
            throw;
        }

        // The returned catalog is read from the installed file, not from the merge result.
        var loaded = CameraCatalogStore.LoadSqlite(cachePath);
        var message = $"Camera list updated to {package.Info.Label} ({package.Info.GeneratedUtc:yyyy-MM-dd}): " +
                      $"{loaded.Cameras.Count:N0} cameras." +
                      (keptLocal.Count > 0
                          ? " Kept your newer local refresh for: " + string.Join(", ", keptLocal) + "."
                          : "");
        return new UpdateResult(UpdateOutcome.Updated, message, loaded, package.Info,
            KeptLocal: keptLocal);
    }

    /// <summary>
    /// Runs a packaged catalog through the same last-known-good merge the
    /// sources refresh uses, so an installed package can never shrink the
    /// user's own local data.
    /// </summary>
    public static (IReadOnlyList<Camera> Cameras, DatabaseMeta Meta, IReadOnlyList<SourceStatus> Statuses) Merge(
        CameraCatalog current,
        CatalogPackage package,
        out List<string> keptLocal)
    {
        keptLocal = new List<string>();
        var info = package.Info;
        var cur = current.SourceStatuses
            .ToDictionary(s => s.Id, s => s, StringComparer.OrdinalIgnoreCase);

        var seeds = CameraSources.Partition(package.Cameras);
        var incoming = new Dictionary<string, IReadOnlyList<Camera>>(StringComparer.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;

        foreach (var kv in seeds)
        {
            // A source with no cameras in the package keeps its local cameras and its status.
            if (kv.Value.Count == 0)
            {
                continue;
            }
            // Local data wins only after a healthy refresh strictly later than the package build.
            // A refresh at 10:00 beats a package generated at 09:00, and equal times take the
            // package.
            if (cur.TryGetValue(kv.Key, out var status) &&
                status.Health == SourceHealth.Ok &&
                status.LastSuccessUtc is { } stamp && stamp > info.GeneratedUtc)
            {
                // An empty status name falls back to the source id.
                keptLocal.Add(status.Name.Length > 0 ? status.Name : kv.Key);
                continue;
            }

            incoming[kv.Key] = kv.Value;
            var def = CameraSources.All.FirstOrDefault(s => s.Id == kv.Key);
            // Stamping the package's generation time means a later refresh of this source will
            // compare as newer.
            cur[kv.Key] = new SourceStatus
            {
                Id = kv.Key,
                Name = def?.Name ?? kv.Key,
                Health = SourceHealth.Catalog,
                Message = "From camera list " + info.Label + ".",
                LastSuccessUtc = info.GeneratedUtc,
                CameraCount = kv.Value.Count,
                RequiresKey = def?.KeyName is not null,
                UpdatedUtc = now
            };
        }

        // Sources kept local are absent from incoming.
        var merged = CameraSources.MergeLastKnownGood(current.Cameras, incoming);

        var meta = new DatabaseMeta();
        // Existing meta is copied first, so keys the package does not set survive.
        foreach (var pair in current.Meta.Values)
        {
            meta.Values[pair.Key] = pair.Value;
        }
        foreach (var key in new[] { "coverage_note", "states_covered" })
        {
            // Only these two keys come from the package, and only when non-empty.
            if (package.Meta.TryGetValue(key, out var v) && v.Length > 0)
            {
                meta.Values[key] = v;
            }
        }
        // The merged list is counted, not the package.
        meta.Values["camera_count"] = merged.Count.ToString(CultureInfo.InvariantCulture);
        meta.Values["catalog_version"] = info.Label;
        meta.Values["catalog_sequence"] = info.Sequence.ToString(CultureInfo.InvariantCulture);
        meta.Values["catalog_generated_utc"] =
            info.GeneratedUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var builtUtc = CameraCatalogStore.ParseStamp(meta.BuiltUtc);
        // built_utc only moves forward. A missing or unparseable stamp is replaced, and a later
        // one is kept.
        if (builtUtc is null || info.GeneratedUtc > builtUtc.Value)
        {
            meta.Values["built_utc"] = meta.Values["catalog_generated_utc"];
        }

        // Statuses are ordered by id so their order is the same on every install.
        return (merged, meta,
            cur.Values.OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ToList());
    }
}
