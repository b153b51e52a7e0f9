/*
 * Refreshes cameras source by source. RefreshAsync walks CameraSources.All in order, skips sources
 * that are switched off or lack a key, pulls FL511 through Fl511Client and WSDOT through
 * FetchWsdotAsync, and builds one SourceStatus per source. The pulled lists are collected by
 * source id and passed, with the input cameras, to CameraSources.MergeLastKnownGood. Both feeds
 * use the single HttpClient the service creates or is given.
 */
namespace LorvoLio.Core;

/// <summary>
/// Refreshes the camera list per source from the official feeds. A failed or empty pull keeps that
/// source's last known good cameras; sources without a live feed keep their cameras and status.
/// </summary>
public sealed class RefreshService
{
    private readonly SourceConfig _config;
    private readonly HttpClient _http;
    private readonly Fl511Client _fl511;

    /// <summary>
    /// A caller-supplied HttpClient is used as it is, with its own timeout; only the client created
    /// here gets the 40-second timeout.
    /// </summary>
    public RefreshService(SourceConfig? config = null, HttpClient? http = null)
    {
        _config = config ?? SourceConfig.Load();
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        _fl511 = new Fl511Client(_http);
    }

    public async Task<RefreshResult> RefreshAsync(
        IReadOnlyList<Camera> cameras,
        IReadOnlyList<SourceStatus> statuses,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Caller statuses come before the bundled ones, so where both carry the same id (compared
        // case-insensitively), First keeps the caller's status.
        var previous = statuses.Concat(CameraSources.BundledStatuses(cameras))
            .GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var kept = CameraSources.Partition(cameras);
        var incoming = new Dictionary<string, IReadOnlyList<Camera>?>(StringComparer.OrdinalIgnoreCase);
        var result = new List<SourceStatus>();

        foreach (var source in CameraSources.All)
        {
            var before = previous[source.Id];
            SourceStatus Status(SourceHealth health, string message, int count, DateTimeOffset? lastSuccess) => new()
            {
                Id = source.Id,
                Name = source.Name,
                Health = health,
                Message = message,
                LastSuccessUtc = lastSuccess,
                CameraCount = count,
                RequiresKey = source.KeyName != null,
                UpdatedUtc = DateTimeOffset.UtcNow,
            };
            // The number of cameras the source already holds. Every status that does not come from
            // a fresh non-empty pull reports this count.
            var keptCount = kept[source.Id].Count;

            if (_config.IsDisabled(source.Id))
            {
                result.Add(Status(SourceHealth.SkippedDisabled, "Switched off in the sources settings.", keptCount, before.LastSuccessUtc));
                continue;
            }
            if (source.KeyName != null && !_config.HasKey(source.KeyName))
            {
                result.Add(Status(SourceHealth.SkippedNoKey, "No local " + source.KeyName + " is configured.", keptCount, before.LastSuccessUtc));
                continue;
            }
            // Only fl511 and wsdot have a live pull here. Any other source reuses its previous
            // status object unchanged, including its UpdatedUtc.
            if (source.Id is not ("fl511" or "wsdot"))
            {
                result.Add(before);
                continue;
            }

            progress?.Report("Refreshing " + source.Name + "…");
            try
            {
                var pulled = source.Id == "fl511"
                    ? await _fl511.FetchAllAsync(
                        new Progress<(int fetched, int total)>(p => progress?.Report($"{source.Name}: {p.fetched:N0} of {p.total:N0} cameras…")),
                        cancellationToken).ConfigureAwait(false)
                    : await FetchWsdotAsync(cancellationToken).ConfigureAwait(false);
                // An empty pull is stored as well. The status below then reports the kept count,
                // not zero.
                incoming[source.Id] = pulled;
                result.Add(pulled.Count > 0
                    ? Status(SourceHealth.Ok, $"{pulled.Count:N0} cameras from the live feed.", pulled.Count, DateTimeOffset.UtcNow)
                    : Status(SourceHealth.Empty, "The feed answered with no cameras; kept the last known good list.", keptCount, before.LastSuccessUtc));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancelling returns the input cameras and statuses unchanged, which discards
                // pulls and statuses from sources already done. The when filter sends a
                // cancellation that did not come from this token, such as an HttpClient timeout,
                // to the general catch, where it is recorded as Failed.
                return new RefreshResult { Cameras = cameras, Statuses = statuses, Canceled = true };
            }
            catch (Exception ex)
            {
                // The error text goes through RedactSecrets with the configured secret values
                // before it is stored, because the WSDOT request URL carries the access code.
                result.Add(Status(SourceHealth.Failed, UrlPrivacy.RedactSecrets(ex.Message, _config.SecretValues), keptCount, before.LastSuccessUtc));
            }
        }

        return new RefreshResult
        {
            Cameras = CameraSources.MergeLastKnownGood(cameras, incoming),
            Statuses = result,
        };
    }

    private async Task<IReadOnlyList<Camera>> FetchWsdotAsync(CancellationToken cancellationToken)
    {
        // CAMFINDER_WSDOT_URL points the feed at another server (development and tests).
        var url = Environment.GetEnvironmentVariable("CAMFINDER_WSDOT_URL") is { } e && !string.IsNullOrWhiteSpace(e)
            ? e.Trim()
            : WsdotClient.ApiUrl;
        url += (url.Contains('?') ? "&" : "?") + "AccessCode=" + Uri.EscapeDataString(_config.GetKey("WSDOT_ACCESS_CODE"));
        using var resp = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, and RefreshAsync records that source as Failed.
        resp.EnsureSuccessStatusCode();
        return WsdotClient.Parse(await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }
}
