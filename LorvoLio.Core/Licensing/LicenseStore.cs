using System.Text;

namespace LorvoLio.Core.Licensing;

/// <summary>
/// The licensing service: one place that reads the installed <c>camfinder.license</c>, verifies it,
/// remembers the newest verified UTC day (rollback guard), writes the install atomically, and builds
/// the branded request-code text. It is UI-free.
/// </summary>
public sealed class LicenseStore
{
    private readonly Func<DateTimeOffset> _now;
    private readonly IEnumerable<byte[]>? _keys;
    private readonly FingerprintCollector _collector = new();
    /// <summary>
    /// The matching fingerprint is collected at most once per store, even across threads. Hardware
    /// changes after that are seen only by a new store.
    /// </summary>
    private readonly Lazy<Fingerprint> _matchFingerprint;
    /// <summary>
    /// This is kept separate from the matching fingerprint because it runs VM detection.
    /// </summary>
    private Fingerprint? _requestFingerprint;
    private readonly object _requestLock = new();

    public LicenseStore(
        string directory,
        Func<DateTimeOffset>? utcNow = null,
        IEnumerable<byte[]>? trustedKeys = null,
        Func<Fingerprint>? fingerprint = null,
        OnlineLicenseClient? onlineClient = null)
    {
        Directory = directory;
        OnlineClient = onlineClient ?? new OnlineLicenseClient();
        _now = utcNow ?? (() => DateTimeOffset.UtcNow);
        _keys = trustedKeys;
        if (fingerprint is not null)
        {
            _collector.Override = fingerprint;
        }

        // The fingerprint the installed-license matcher compares against, collected once and
        // without VM detection.
        _matchFingerprint = new Lazy<Fingerprint>(() => _collector.CollectForMatching(), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Whether the request fingerprint was detected as a virtual machine, and why.</summary>
    public (bool Detected, string Reason) VmStatus()
    {
        var fp = GetRequestFingerprint();
        return (fp.IsVm, fp.VmReason);
    }

    /// <summary>
    /// Collects the request fingerprint once and reuses it for the request code and the VM status.
    /// </summary>
    private Fingerprint GetRequestFingerprint()
    {
        lock (_requestLock)
        {
            // The first caller collects under the lock, so VmStatus and BuildRequestCode always
            // describe the same fingerprint.
            return _requestFingerprint ??= _collector.Collect();
        }
    }

    /// <summary>The branded request-code text that the banned-state screen shows/copies/sends.</summary>
    public string BuildRequestCode() => RequestCode.Build(GetRequestFingerprint());

    public string Directory { get; }

    public OnlineLicenseClient OnlineClient { get; }

    public string LicensePath => Path.Combine(Directory, "camfinder.license");

    public string LastSeenPath => Path.Combine(Directory, "license-state.txt");

    /// <summary>Now in the store's UTC clock. Exposed so UI/diagnostics share the exact frame.</summary>
    public DateTimeOffset UtcNow => _now();

    /// <summary>
    /// Check the installed license (with rollback detection), then layer on the currently stored
    /// online/grace state. This does NOT make a network call, so a UI can call it at launch.
    /// Use <see cref="CheckOnlineAsync"/> to refresh state in the background.
    /// </summary>
    public LicenseResult Check() => ApplyOnline(CheckOffline());

    /// <summary>
    /// Check only the signed license artifact and rollback state, without the stored online state.
    /// </summary>
    public LicenseResult CheckOffline()
    {
        string? licenseText = null;
        try
        {
            if (File.Exists(LicensePath))
            {
                licenseText = File.ReadAllText(LicensePath, Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            return new LicenseResult(LicenseStatus.Invalid, null, "The installed license file could not be read.");
        }

        // One instant is used for both the verdict and the day written back, so the two cannot
        // disagree across midnight.
        var now = _now();
        var result = CamFinderLicenseVerifier.Evaluate(licenseText, now, ReadLastSeen(), _keys, () => _matchFingerprint.Value);

        // Save the newest UTC day we accepted, but never rewrite the guard when the clock is
        // behind it.
        if (result.Status != LicenseStatus.ClockBehind)
        {
            // This write also happens for missing or invalid licenses. WriteLastSeen itself
            // refuses to move backwards or rewrite the same day.
            WriteLastSeen(DateOnly.FromDateTime(now.UtcDateTime));
        }
        return result;
    }

    /// <summary>
    /// Verify an incoming license; write it atomically only when it is valid; report what happened.
    /// </summary>
    public LicenseResult Install(string licenseText)
    {
        var now = _now();
        // Verification uses the same rollback guard and match fingerprint as CheckOffline, so an
        // install cannot accept what a later check rejects.
        var result = CamFinderLicenseVerifier.Evaluate(licenseText, now, ReadLastSeen(), _keys, () => _matchFingerprint.Value);
        if (!result.IsValid)
        {
            return result;
        }

        System.IO.Directory.CreateDirectory(Directory);
        var tmp = LicensePath + ".tmp";      // same folder == same volume, so Move is atomic.
        // A leading BOM is stripped and the file is written without one, so the stored file is
        // plain UTF-8.
        File.WriteAllText(tmp, licenseText.TrimStart('\uFEFF'), new UTF8Encoding(false));
        // A prior license is replaced only after the new one has verified. A failure before this
        // leaves the old file untouched.
        File.Move(tmp, LicensePath, overwrite: true);
        WriteLastSeen(DateOnly.FromDateTime(now.UtcDateTime));

        return ApplyOnline(result);
    }

    /// <summary>
    /// The last stored online status, but only if the license signature was valid at that check.
    /// </summary>
    public string? LastOnlineStatus()
    {
        var state = OnlineCheckState.Load(Directory);
        return state.LastSignatureValid ? state.LastStatus : null;
    }

    private LicenseResult ApplyOnline(LicenseResult result)
    {
        // Only a valid license with a non-blank id gets online state; any other result passes
        // through unchanged.
        if (!result.IsValid || result.License is not { } license || string.IsNullOrWhiteSpace(license.LicenseId))
        {
            return result;
        }

        var (tier, message) = OnlineCheckPolicy.ApplyStoredState(
            license.LicenseId, Directory, _now());
        if (tier == OnlineCheckTier.Limited)
        {
            // Limited downgrades the status to OnlineLimited but keeps the license data.
            return new LicenseResult(LicenseStatus.OnlineLimited, license, message, tier, message);
        }
        return result with { OnlineTier = tier, OnlineMessage = message };
    }

    /// <summary>
    /// Run the online check and return the refreshed local verdict. Always does the offline
    /// signature/rollback check first; network failures are ignored.
    /// </summary>
    public async Task<LicenseResult> CheckOnlineAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        var offline = CheckOffline();
        if (!offline.IsValid || offline.License is not { } license || string.IsNullOrWhiteSpace(license.LicenseId))
        {
            return ApplyOnline(offline);
        }
        try
        {
            // Collection may spawn child processes, so it runs off the caller's thread. The token
            // stops it only before it starts.
            var fp = await Task.Run(() => _matchFingerprint.Value, cancellationToken).ConfigureAwait(false);
            await OnlineClient.CheckAndStoreAsync(license.LicenseId, Directory, fp, "2.6.0", force, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates, while any other failure is swallowed and the previously
            // stored online state still applies.
            throw;
        }
        catch (Exception)
        {
        }
        return ApplyOnline(offline);
    }

    /// <summary>Install from a license file a user browsed to (arrives as a path, not a link).</summary>
    public LicenseResult InstallFile(string path)
    {
        string text;
        try
        {
            // Reject a missing or oversized file before reading it.
            var fi = new FileInfo(path);
            // The 64 KiB cap keeps a huge file from being read into memory.
            if (!fi.Exists || fi.Length > 65536)
            {
                return new LicenseResult(LicenseStatus.Invalid, null, "That file is not a CamFinder license.");
            }
            text = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception)
        {
            return new LicenseResult(LicenseStatus.Invalid, null, "That file could not be read.");
        }
        return Install(text);
    }

    // --- rollback-guard persistence ---

    private DateOnly? ReadLastSeen()
    {
        try
        {
            // Only strict invariant yyyy-MM-dd parses; any other content reads as null, meaning no
            // guard.
            if (File.Exists(LastSeenPath) && DateOnly.TryParseExact(File.ReadAllText(LastSeenPath).Trim(),
                    "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            {
                return d;
            }
        }
        catch (Exception)
        {
            // No readable prior day just means there is nothing to compare against.
        }
        return null;
    }

    private void WriteLastSeen(DateOnly today)
    {
        try
        {
            var prior = ReadLastSeen();
            // An equal day also returns, so repeated checks within one UTC day skip the write.
            if (prior is { } p && p >= today)
            {
                return; // never move the guard backwards
            }
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(LastSeenPath, today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // Failing to record the day must not fail a valid license check.
        }
    }
}
