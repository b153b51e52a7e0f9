using System.Security.Cryptography;
using System.Text;

namespace LorvoLio.Core.Licensing;

/// <summary>A machine fingerprint: hashed hardware components plus VM detection.</summary>
public sealed class Fingerprint
{
    /// <summary>Component name to its 64-hex hash; a component that could not be read is absent.</summary>
    public IReadOnlyDictionary<string, string> Components { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Whether each component's raw value could be read.</summary>
    public IReadOnlyDictionary<string, bool> RawPresent { get; init; } = new Dictionary<string, bool>(StringComparer.Ordinal);

    public bool IsVm { get; init; }

    public string VmReason { get; init; } = "";

    /// <summary>win32, linux or darwin.</summary>
    public string Platform { get; init; } = "";
}

/// <summary>The fingerprint component names, in collection order.</summary>
public static class FingerprintComponents
{
    public static readonly string[] Order = ["machine_guid", "board_uuid", "disk_serial", "nic_mac"];
}

public static class FingerprintHash
{
    /// <summary>SHA-256 of the normalised raw value's UTF-8, as 64 lower-case hex characters.</summary>
    public static string Hash(string normalizedRaw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedRaw))).ToLowerInvariant();
}
