using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LorvoLio.Core.Licensing;

/// <summary>
/// CamFinder's online license check.
/// The offline license carries an Expires date that never lapses by itself; this
/// layer asks a signed endpoint (POST /license/camfinder-check.php) whether the
/// license is still live and schedules that check so licenses can be revoked
/// later.
///
/// The same layer is what stops a replaced license from being run on a second PC:
/// the old copies phone home, read "superseded", and run exactly like a revoked
/// license until the newer license file is loaded. The server never calls us, and
/// a failed or unverifiable check changes nothing, so the offline 14-day rule is
/// what covers a PC that stays offline.
/// </summary>
public sealed class OnlineCheckState
{
    public const string FileName = "camfinder_online_check.json";

    public string? LicenseId { get; set; }

    public DateTimeOffset? LastSuccessUtc { get; set; }

    public DateTimeOffset? LastAttemptUtc { get; set; }

    /// <summary>First moment this install needed an online confirmation it could
    /// not get. Persisted so older licenses still get the full grace period before
    /// any warning appears.</summary>
    public DateTimeOffset? FirstNeedUtc { get; set; }

    /// <summary>Last server-reported status: active, revoked, expired, superseded, unknown.</summary>
    public string? LastStatus { get; set; }

    public string? LastMessage { get; set; }

    /// <summary>True only after a successful, verified check for this license id.</summary>
    public bool LastSignatureValid { get; set; }

    public static string FilePath(string dataDirectory)
        => Path.Combine(dataDirectory, FileName);

    public static OnlineCheckState Load(string dataDirectory)
    {
        var path = FilePath(dataDirectory);
        if (!File.Exists(path)) return new OnlineCheckState();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            return new OnlineCheckState
            {
                LicenseId = Str(r, "license_id"),
                LastSuccessUtc = Ts(r, "last_success_utc"),
                LastAttemptUtc = Ts(r, "last_attempt_utc"),
                FirstNeedUtc = Ts(r, "first_need_utc"),
                LastStatus = Str(r, "last_status"),
                LastMessage = Str(r, "last_message"),
                LastSignatureValid = r.TryGetProperty("last_signature_valid", out var p)
                                     && p.ValueKind == JsonValueKind.True,
            };
        }
        catch (Exception)
        {
            // A damaged file reads as a fresh state. LoadFor then stamps FirstNeedUtc, which
            // restarts the grace period.
            return new OnlineCheckState();
        }
    }

    /// <summary>
    /// Load the state for one license. A different license id (a renewal was
    /// loaded) starts fresh so the replacement gets its own grace period.
    /// </summary>
    public static OnlineCheckState LoadFor(string dataDirectory, string licenseId, DateTimeOffset now)
    {
        var s = Load(dataDirectory);
        // The comparison is ordinal and a missing file has a null id, so a first run or a
        // different license both start fresh.
        if (!string.Equals(s.LicenseId, licenseId, StringComparison.Ordinal))
        {
            // Everything else is dropped, including a final status, so a newly loaded license is
            // not limited by the answer given for the old one.
            s = new OnlineCheckState { LicenseId = licenseId, FirstNeedUtc = now };
        }
        else if (s.FirstNeedUtc is null)
        {
            // Files written without first_need_utc get stamped now, so they start a full grace
            // period rather than being limited at once.
            s.FirstNeedUtc = now;
        }
        return s;
    }

    public void Save(string dataDirectory)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            var path = FilePath(dataDirectory);
            // Writing to a temp file and then moving it over the target means a reader never sees
            // a half-written file.
            var tmp = path + ".tmp";
            var obj = new Dictionary<string, object?>
            {
                ["license_id"] = LicenseId,
                ["last_success_utc"] = LastSuccessUtc?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                ["last_attempt_utc"] = LastAttemptUtc?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                ["first_need_utc"] = FirstNeedUtc?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                ["last_status"] = LastStatus,
                ["last_message"] = LastMessage,
                ["last_signature_valid"] = LastSignatureValid,
            };
            File.WriteAllText(tmp, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
            // Best effort: a failed save just means the next start may re-check sooner.
        }
    }

    private static string? Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static DateTimeOffset? Ts(JsonElement r, string name)
    {
        var s = Str(r, name);
        return !string.IsNullOrWhiteSpace(s)
               && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUniversalTime()
            : null;
    }
}

/// <summary>A check that could not be completed. Never changes the license.</summary>
public sealed class OnlineCheckException : Exception
{
    public OnlineCheckException(string message) : base(message) { }
}

/// <summary>
/// The server's signed answer about a license.
/// Status is "active" | "revoked" | "superseded" | "expired" | "unknown".
/// </summary>
public sealed class OnlineCheckResult
{
    public string Status { get; init; } = "unknown";

    public string? LicenseId { get; init; }

    public string? Expires { get; init; }

    public string? Message { get; init; }

    public string? CheckedAt { get; init; }

    public string? Nonce { get; init; }

    public bool SignatureValid { get; init; }
}

/// <summary>
/// Decide what the app shows and allows for a license, from the stored check state.
/// Evaluate and MessageFor are pure (no IO, no clock) so every rule is testable.
/// </summary>
public static class OnlineCheckPolicy
{
    /// <summary>An install that cannot reach the server still works for this long past
    /// its last confirmed check. This is the real anti-sprawl offline rule, because a
    /// copied install simply cannot make the check succeed.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);

    /// <summary>After the grace period, this much longer with a warning, then limited.</summary>
    public static readonly TimeSpan WarningWindow = TimeSpan.FromDays(7);

    /// <summary>How often a healthy install re-checks in the background.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>A superseded/revoked/expired answer is re-confirmed much sooner, so a
    /// change on the server lands within hours, not days.</summary>
    public static readonly TimeSpan FinalRecheckInterval = TimeSpan.FromHours(6);

    public static readonly TimeSpan FailedRetryInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Decide the tier: a verified final status limits at once; otherwise the time
    /// since the last confirmed check (or first need) decides Ok, Warning or Limited.
    /// </summary>
    public static OnlineCheckTier Evaluate(string? licenseId, OnlineCheckState state, DateTimeOffset now)
    {
        // With no license id there is nothing to confirm, so no state is read and no limit
        // applies.
        if (string.IsNullOrWhiteSpace(licenseId)) return OnlineCheckTier.NotRequired;
        // A final status limits at once, whatever the dates, but only when the answer was
        // verified. An unverified final status falls through to the time rules.
        if (state.LastSignatureValid && StatusIsFinal(state.LastStatus)) return OnlineCheckTier.Limited;

        // The time is measured from the last verified success, or else from when the need started.
        // If neither is set, anchoring to now gives sinceOk = 0, which is Ok.
        var anchor = state.LastSuccessUtc ?? state.FirstNeedUtc ?? now;
        var sinceOk = now - anchor;
        // Both bounds are inclusive. Exactly 14 days is Ok, 14 days and one minute is Warning,
        // exactly 21 days is still Warning, and anything later is Limited. A negative span (clock
        // set back) is Ok.
        if (sinceOk <= GracePeriod) return OnlineCheckTier.Ok;
        if (sinceOk <= GracePeriod + WarningWindow) return OnlineCheckTier.Warning;
        return OnlineCheckTier.Limited;
    }

    public static bool StatusIsFinal(string? status)
        => string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "superseded", StringComparison.OrdinalIgnoreCase);

    // User-facing copy kept in one place so UI and tests agree.
    public static string MessageFor(OnlineCheckTier tier, OnlineCheckState state)
    {
        switch (tier)
        {
            case OnlineCheckTier.NotRequired:
                return "";
            case OnlineCheckTier.Ok:
                // The exact "active" match relies on ParseAndVerify having lower-cased the status.
                if (state.LastSignatureValid && state.LastStatus == "active")
                {
                    return state.LastMessage ?? "";
                }
                // The day counts in these texts mirror GracePeriod and WarningWindow (14 and 14 +
                // 7 = 21), so changing a constant needs the copy changed too.
                return "This license will be confirmed online when this PC can reach belmeza.example. It stays valid offline for 14 days.";
            case OnlineCheckTier.Warning:
                return "CamFinder has not confirmed this license online in more than 14 days. It still works, but please connect to the internet soon so the license can be checked at belmeza.example. After 21 days without a check it stops until it can confirm.";
            case OnlineCheckTier.Limited:
                if (string.Equals(state.LastStatus, "revoked", StringComparison.OrdinalIgnoreCase))
                    return "This license has been revoked. Contact Soltania Wellavel for a replacement.";
                if (string.Equals(state.LastStatus, "superseded", StringComparison.OrdinalIgnoreCase))
                    return "This license was replaced by a newer license issued for another PC, so it no longer works on this PC. Load the newer license file, or contact Soltania Wellavel.";
                if (string.Equals(state.LastStatus, "expired", StringComparison.OrdinalIgnoreCase))
                    return "This license is no longer active. Contact Soltania Wellavel for a renewal, or buy a new license.";
                return "CamFinder has not confirmed this license online in more than 21 days, so it is paused. Connect this PC to the internet and choose Check online now, or contact Soltania Wellavel.";
            default:
                return "";
        }
    }

    /// <summary>Convenience: persist a "need" start and evaluate, returning a message.</summary>
    public static (OnlineCheckTier tier, string message) ApplyStoredState(
        string? licenseId, string dataDirectory, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return (OnlineCheckTier.NotRequired, "");
        }
        // The raw file is read first only to tell whether LoadFor created or stamped anything.
        // Saving only then keeps FirstNeedUtc from being reset on every start.
        var onDisk = OnlineCheckState.Load(dataDirectory);
        var state = OnlineCheckState.LoadFor(dataDirectory, licenseId, now);
        if (!string.Equals(onDisk.LicenseId, licenseId, StringComparison.Ordinal) || onDisk.FirstNeedUtc is null)
        {
            state.Save(dataDirectory);
        }
        var tier = Evaluate(licenseId, state, now);
        return (tier, MessageFor(tier, state));
    }
}

public sealed class OnlineLicenseClient
{
    public string? CheckUrlOverride { get; set; }

    /// <summary>
    /// The environment variable wins over CheckUrlOverride, and blank values of either fall through
    /// to the next choice.
    /// </summary>
    public string CheckUrl()
        => Environment.GetEnvironmentVariable("CAMFINDER_LICENSE_CHECK_URL") is { } e && !string.IsNullOrWhiteSpace(e)
            ? e.Trim()
            : !string.IsNullOrWhiteSpace(CheckUrlOverride)
                ? CheckUrlOverride!.Trim()
                : "https://belmeza.example/license/camfinder-check.php";

    /// <summary>Injectable response-signing keys (Ed25519, 32-byte each) for tests of a
    /// local signing setup; production leaves it null, so CamFinderLicenseVerifier.TrustedPublicKeys() is used.</summary>
    public IReadOnlyList<byte[]>? PublicKeysOverride { get; set; }

    /// <summary>Injectable transport for tests: (request) -> (status, body).</summary>
    public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? SendAsync { get; set; }

    /// <summary>Injectable clock.</summary>
    public Func<DateTimeOffset>? UtcNow { get; set; }

    /// <summary>
    /// This only limits the built-in HttpClient. An injected SendAsync gets no timeout from it.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>True when this install should (re)check now.</summary>
    public bool ShouldAttempt(OnlineCheckState state, DateTimeOffset now, bool force = false)
    {
        if (force) return true;
        if (state.LastAttemptUtc is not { } lastAttempt) return true;

        TimeSpan interval;
        // No success yet, or an attempt newer than the last success, means the last try failed, so
        // it is retried hourly. For example, if it failed at 10:00 it is due at 11:00.
        if (state.LastSuccessUtc is null || lastAttempt > state.LastSuccessUtc)
            interval = OnlineCheckPolicy.FailedRetryInterval;
        else if (state.LastSignatureValid && OnlineCheckPolicy.StatusIsFinal(state.LastStatus))
            interval = OnlineCheckPolicy.FinalRecheckInterval;
        else
            interval = OnlineCheckPolicy.CheckInterval;

        // A future attempt stamp (clock jumped backwards) is treated as due.
        if (lastAttempt > now + TimeSpan.FromMinutes(5)) return true;
        return now - lastAttempt >= interval;
    }

    // --- Response parsing (pure, testable). ---

    private static readonly HashSet<string> KnownStatuses = new(StringComparer.Ordinal)
        { "active", "revoked", "expired", "superseded", "unknown" };

    /// <summary>
    /// Verify a signed response and extract its body. The signed bytes are the
    /// canonical form of the body without the signature member.
    /// </summary>
    public static OnlineCheckResult ParseAndVerify(
        string json,
        string expectedLicenseId,
        string? expectedNonce,
        IEnumerable<byte[]>? keys = null)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (Exception e) { throw new OnlineCheckException($"online check response was not valid JSON: {e.Message}"); }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new OnlineCheckException("online check response has an unsupported format");
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var version) || version != 1)
                throw new OnlineCheckException("online check response has an unsupported format");
            if (!root.TryGetProperty("signature", out var sigEl) || sigEl.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(sigEl.GetString()))
                throw new OnlineCheckException("online check response is missing a signature");

            byte[] sig;
            try { sig = CamFinderLicenseVerifier.B64UrlDecode(sigEl.GetString()!); }
            catch (Exception e) { throw new OnlineCheckException($"online check signature is not valid base64: {e.Message}"); }

            // The signed bytes are rebuilt from the parsed root without "signature", so the
            // server's member order and whitespace do not affect verification.
            var signed = CanonicalJson.GetBytes(root, false, "signature");
            var ok = false;
            // An Ed25519 signature is 64 bytes. Any other length skips every key, so the check
            // fails.
            if (sig.Length == 64)
            {
                var keySet = keys ?? CamFinderLicenseVerifier.TrustedPublicKeys();
                foreach (var key in keySet)
                {
                    // Keys that are not 32 bytes are skipped rather than rejected, so one bad
                    // entry does not block the rest.
                    if (key.Length != 32) continue;
                    // A new signer per key keeps bytes fed for one key from carrying over to the
                    // next.
                    var verifier = new Ed25519Signer();
                    verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
                    verifier.BlockUpdate(signed, 0, signed.Length);
                    if (verifier.VerifySignature(sig)) { ok = true; break; }
                }
            }
            if (!ok)
                throw new OnlineCheckException("online check signature does not match (the response was spoofed or signed with a different key)");

            // Product, license id and nonce are read only after the signature matches, so these
            // comparisons are made against signed values.
            if (!root.TryGetProperty("product", out var product)
                || product.ValueKind != JsonValueKind.String
                || !string.Equals(product.GetString(), "CamFinder", StringComparison.Ordinal))
                throw new OnlineCheckException("online check response is for a different product");

            var licenseId = Str(root, "license_id");
            if (!string.Equals(licenseId, expectedLicenseId, StringComparison.Ordinal))
                throw new OnlineCheckException("online check response is about a different license");

            var nonce = Str(root, "nonce");
            // A null expected nonce skips the replay check entirely.
            if (expectedNonce is not null && !string.Equals(nonce, expectedNonce, StringComparison.Ordinal))
                throw new OnlineCheckException("online check response does not match this request (it may be a replay)");

            // Status is lower-cased and anything unrecognised becomes "unknown". That is not
            // final, so an unexpected word never limits the license.
            var status = (Str(root, "status") ?? "unknown").Trim().ToLowerInvariant();
            if (!KnownStatuses.Contains(status)) status = "unknown";

            return new OnlineCheckResult
            {
                Status = status,
                LicenseId = licenseId,
                Expires = Str(root, "expires"),
                Message = Str(root, "message"),
                CheckedAt = Str(root, "checked_at"),
                Nonce = nonce,
                SignatureValid = true,
            };
        }
    }

    // --- Networked flow. ---

    /// <summary>
    /// Attempt the check and persist the outcome. Never throws, and a failed or
    /// unverifiable check never changes the license: the app keeps its last
    /// confirmed state and the offline grace period decides what is allowed.
    /// </summary>
    public async Task<OnlineCheckState> CheckAndStoreAsync(
        string licenseId,
        string dataDirectory,
        Fingerprint fingerprint,
        string? appVersion = null,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        var now = UtcNow?.Invoke() ?? DateTimeOffset.UtcNow;
        var state = OnlineCheckState.LoadFor(dataDirectory, licenseId, now);
        if (!ShouldAttempt(state, now, force)) return state;

        // The attempt is stamped before the request, so a failure is also saved and ShouldAttempt
        // schedules the hourly retry.
        state.LastAttemptUtc = now;
        try
        {
            // A fresh nonce per attempt ties the signed answer to this request. Its 12 random
            // bytes give 24 lowercase hex characters.
            var nonce = NewNonce();
            var body = BuildRequestBody(licenseId, fingerprint, appVersion ?? "2.6.0", nonce);
            var response = await PostAsync(body, cancellationToken).ConfigureAwait(false);
            var result = ParseAndVerify(response, licenseId, nonce,
                keys: PublicKeysOverride ?? CamFinderLicenseVerifier.TrustedPublicKeys());
            // Success fields are written only after ParseAndVerify returns. Every failure throws
            // before this point, so LastSuccessUtc only moves on a verified answer.
            state.LastSignatureValid = result.SignatureValid;
            state.LastStatus = result.Status;
            state.LastMessage = result.Message;
            state.LastSuccessUtc = now;
        }
        catch (Exception e)
        {
            // Network down, bad answer, old server without the endpoint (404):
            // nothing changes; only remember why for the UI.
            if (!OnlineCheckPolicy.StatusIsFinal(state.LastStatus))
                state.LastMessage = $"Online check did not complete: {Short(e.Message)}";
        }

        // The state is saved on success and failure alike. A skipped attempt has already returned
        // without saving.
        state.Save(dataDirectory);
        return state;
    }

    // --- Request body ---

    public static string BuildRequestBody(string licenseId, Fingerprint fingerprint, string appVersion, string nonce)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only names listed in FingerprintComponents.Order and with a non-empty value are sent.
        // Any other component is dropped.
        foreach (var name in FingerprintComponents.Order)
        {
            if (fingerprint.Components.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
                dict[name] = value;
        }
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["license_id"] = licenseId,
            ["app_version"] = appVersion,
            ["nonce"] = nonce,
            ["fingerprint"] = dict,
        }, (JsonSerializerOptions?)null);
    }

    private static string NewNonce()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    private static string Short(string s)
        => s.Length <= 160 ? s : s[..160];

    private static string? Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private async Task<string> PostAsync(string body, CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, CheckUrl())
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("User-Agent", "CamFinder/2.6.0");

        // The injected transport bypasses Timeout and the built-in client, but gets the same
        // status check.
        if (SendAsync is not null)
        {
            using var resp = await SendAsync(req, cancellationToken).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"online check HTTP {(int)resp.StatusCode}");
            return text;
        }
        // One client per call, disposed after the single request.
        using var client = new HttpClient { Timeout = Timeout };
        using var respMsg = await client.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var rtext = await respMsg.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!respMsg.IsSuccessStatusCode)
            throw new HttpRequestException($"online check HTTP {(int)respMsg.StatusCode}");
        return rtext;
    }
}
