using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorvoLio.Core.Licensing;

/// The operator's copyable key request: a stable, versioned, ASCII-only code that
/// carries this install's own hardware fingerprint, so a key can be built from the
/// fingerprint the app itself measured.
///
/// Format (version 2): "CFPC1." + base64url(canonical JSON of {v:2,product,platform,
/// components,vm,vm_reason}). The "CF" prefix distinguishes it from an IPScroll Fleet
/// Manager code ("IPSFM1.") and from a key, so pasting the wrong thing is recognised
/// immediately instead of silently failing as "this key does not match".
public static class RequestCode
{
    public const string Prefix = "CFPC1";
    public const int Version = 2;

    /// Generous bound for the pasted text: six 64-hex fingerprint components plus
    /// base64 framing land around 800 characters, so 4096 is plainly enough while
    /// still refusing to parse something absurdly large.
    public const int MaxLength = 4096;

    public static string Build(Fingerprint fp)
    {
        var components = new Dictionary<string, string>(StringComparer.Ordinal);
        // This uses the same ordered, non-empty filter as the online request body, so both
        // describe the machine with the same set of components.
        foreach (var name in FingerprintComponents.Order)
        {
            if (fp.Components.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v))
                components[name] = v;
        }
        var payload = new Dictionary<string, object?>
        {
            ["v"] = Version,
            ["product"] = "CamFinder",
            ["platform"] = fp.Platform,
            ["components"] = components,
            ["vm"] = fp.IsVm,
            ["vm_reason"] = fp.IsVm ? fp.VmReason : "",
        };
        // CanonicalJson sorts keys and emits no insignificant whitespace, so the same
        // machine measures to the same code run after run.
        var json = CanonicalJson.GetBytes(CanonicalJson.Parse(JsonSerializer.Serialize(payload)), true, null);
        return Prefix + "." + CamFinderLicenseVerifier.B64UrlEncode(json);
    }

    /// Read a code back. Throws with a sentence naming what is actually wrong
    /// (wrong product's code vs a damaged paste) rather than a generic format error.
    public static RequestCodeInfo Parse(string code)
    {
        // All whitespace is stripped, even inside the code, so a paste broken across lines still
        // reads. Null becomes empty and is rejected.
        var text = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The length limit is checked after stripping, so padding with spaces cannot push a valid
        // code over it.
        if (text.Length == 0 || text.Length > MaxLength)
        {
            throw new FormatException("That is not a CamFinder request code.");
        }
        // The other product's prefix is tested before the own prefix, so that paste gets its
        // specific message.
        if (text.StartsWith("IPSFM1.", StringComparison.Ordinal))
        {
            throw new FormatException(
                "That is an IPScroll Fleet Manager request code. "
                + "Use the request code from CamFinder (License… > Copy request code).");
        }
        if (!text.StartsWith(Prefix + ".", StringComparison.Ordinal))
        {
            throw new FormatException("A CamFinder request code starts with CFPC1.");
        }
        JsonElement root;
        try
        {
            // The payload starts right after "CFPC1.", which is 6 characters in.
            var payload = CamFinderLicenseVerifier.B64UrlDecode(text[(Prefix.Length + 1)..]);
            root = CanonicalJson.Parse(Encoding.UTF8.GetString(payload));
        }
        catch (Exception)
        {
            throw new FormatException("That request code is damaged. Copy it again from CamFinder.");
        }
        // The version must be exactly Version as an integer, and the product name must match
        // exactly.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var ver) || ver != Version
            || !root.TryGetProperty("product", out var product)
            || product.ValueKind != JsonValueKind.String
            || product.GetString() != "CamFinder")
        {
            throw new FormatException("That is not a CamFinder request code.");
        }
        if (!root.TryGetProperty("components", out var components) || components.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("That request code has no hardware information.");
        }
        // Same ordered component set and acceptable hex as the live fingerprint and
        // the license file's own fingerprint block, never an ad-hoc subset, so a key
        // lookup keyed on this request code and one keyed on a live fingerprint
        // cannot disagree about what counts as a machine.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in FingerprintComponents.Order)
        {
            // Unknown names and malformed values are skipped silently. Only the count check below
            // rejects the code.
            if (components.TryGetProperty(name, out var el)
                && el.ValueKind == JsonValueKind.String
                && IsHex64(el.GetString()))
            {
                dict[name] = el.GetString()!;
            }
        }
        // At least two valid IDs are required. A code with one good component and several bad ones
        // fails here.
        if (dict.Count < 2)
        {
            throw new FormatException(
                "That request code does not have enough hardware information (at least 2 IDs are needed).");
        }
        var isVm = root.TryGetProperty("vm", out var vm) && vm.ValueKind == JsonValueKind.True;
        var vmReason = root.TryGetProperty("vm_reason", out var vr) && vr.ValueKind == JsonValueKind.String ? vr.GetString() ?? "" : "";
        var platform = root.TryGetProperty("platform", out var pf) && pf.ValueKind == JsonValueKind.String ? pf.GetString() ?? "" : "";
        return new RequestCodeInfo(dict, isVm, vmReason, platform);
    }

    /// <summary>
    /// Only lowercase hex of exactly 64 characters passes. Uppercase digits are rejected.
    /// </summary>
    internal static bool IsHex64(string? s)
        => s is not null && s.Length == 64 && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

/// What a request code carries about the machine that asked for it.
public sealed record RequestCodeInfo(
    IReadOnlyDictionary<string, string> Components,
    bool IsVm,
    string VmReason,
    string Platform);
