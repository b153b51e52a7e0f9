using System.Globalization;
using System.Text.Json;
using LorvoLio.Core.ListUpdate;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LorvoLio.Core.Licensing;

/// <summary>
/// Verifies a camfinder.license: UTF-8 JSON with v, product, license_id, customer, email, issued
/// and expires (yyyy-MM-dd), fingerprint (component name to hash), vm, and signature: base64url
/// Ed25519 over the canonical bytes of the licence without its signature member.
/// </summary>
public static class CamFinderLicenseVerifier
{
    /// <summary>The publisher key the app ships; the licence is signed like the camera list.</summary>
    public static IReadOnlyList<byte[]> TrustedPublicKeys() => CatalogFormat.TrustedPublicKeys();

    /// <summary>Base64url without padding.</summary>
    public static string B64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Base64url with or without padding; throws FormatException on bad input.</summary>
    public static byte[] B64UrlDecode(string text)
    {
        var s = (text ?? "").TrimEnd('=');
        if (s.Length % 4 == 1 || s.Any(c => c is '+' or '/' || char.IsWhiteSpace(c)))
            throw new FormatException("Not base64url text.");
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>
    /// Checks, in order: text present, signed by a trusted key with readable fields, product,
    /// clock (not before issued or the last seen day), expiry (the expiry day itself is valid),
    /// PC lock, and this PC's fingerprint.
    /// </summary>
    public static LicenseResult Evaluate(
        string? licenseText,
        DateTimeOffset now,
        DateOnly? lastSeenDay,
        IEnumerable<byte[]>? keys,
        Func<Fingerprint> fingerprint)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
            return new LicenseResult(LicenseStatus.Missing, null, "No license is installed.");

        JsonElement root;
        try
        {
            root = CanonicalJson.Parse(licenseText!.Trim().TrimStart('\uFEFF'));
        }
        catch (Exception)
        {
            return Invalid("That is not a CamFinder license.");
        }
        if (root.ValueKind != JsonValueKind.Object)
            return Invalid("That is not a CamFinder license.");
        if (Str(root, "signature") is not { Length: > 0 } sigText)
            return Invalid("The license is not signed.");

        byte[] sig;
        try { sig = B64UrlDecode(sigText); }
        catch (FormatException) { return Invalid("The license signature is damaged."); }
        if (!Verify(CanonicalJson.GetBytes(root, false, "signature"), sig, keys ?? TrustedPublicKeys()))
            return Invalid("The license was changed or was not issued for CamFinder (signature check failed).");

        if (!TryDate(root, "issued", out var issued) || !TryDate(root, "expires", out var expires))
            return Invalid("The license dates cannot be read.");
        if (Str(root, "product") != "CamFinder")
            return new LicenseResult(LicenseStatus.WrongProduct, null, "This license is for a different product.");

        var today = DateOnly.FromDateTime(now.UtcDateTime);
        if (today < issued || (lastSeenDay is { } seen && today < seen))
            return new LicenseResult(LicenseStatus.ClockBehind, null,
                "This PC's date is earlier than the license allows. Set the correct date and time.");
        if (today > expires)
            return new LicenseResult(LicenseStatus.Expired, null,
                "This license expired on " + expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".");

        var locked = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root.TryGetProperty("fingerprint", out var fp) && fp.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in fp.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(p.Value.GetString()))
                    locked[p.Name] = p.Value.GetString()!;
        }
        if (locked.Count == 0)
            return new LicenseResult(LicenseStatus.NotLocked, null, "This license is not locked to a PC.");
        if (!FingerprintCollector.Match(fingerprint(), locked).Matched)
            return new LicenseResult(LicenseStatus.WrongPc, null, "This license was issued for a different PC.");

        var license = new CamFinderLicense(
            Str(root, "customer") ?? "",
            Str(root, "email") ?? "",
            Str(root, "license_id") ?? "",
            issued,
            expires,
            root.TryGetProperty("vm", out var vm) && vm.ValueKind == JsonValueKind.True);
        return new LicenseResult(LicenseStatus.Valid, license, "License is valid.");
    }

    private static LicenseResult Invalid(string message) => new(LicenseStatus.Invalid, null, message);

    private static bool Verify(byte[] signed, byte[] sig, IEnumerable<byte[]> keys)
    {
        // Ed25519 signatures are 64 bytes and public keys 32; other lengths never verify.
        if (sig.Length != 64) return false;
        foreach (var key in keys)
        {
            if (key.Length != 32) continue;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(signed, 0, signed.Length);
            if (verifier.VerifySignature(sig)) return true;
        }
        return false;
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool TryDate(JsonElement e, string name, out DateOnly value) =>
        DateOnly.TryParseExact(Str(e, name), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
}
