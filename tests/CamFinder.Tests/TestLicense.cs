using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using LorvoLio.Core.Licensing;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace CamFinder.Tests;

/// <summary>
/// A throwaway Ed25519 signing key made at run time (never stored) plus builders for signed
/// licences, online-check answers and stores that trust only this key.
/// </summary>
internal sealed class TestLicense
{
    public const string LicenseId = "CF-TEST-0001";
    public const string Customer = "Ada Tester";

    private readonly Ed25519PrivateKeyParameters _private;

    public TestLicense()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        _private = (Ed25519PrivateKeyParameters)pair.Private;
        PublicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    public byte[] PublicKey { get; }

    public IReadOnlyList<byte[]> Keys => new[] { PublicKey };

    /// <summary>This PC and another PC: the four components hashed from fixed raw strings.</summary>
    public static readonly Fingerprint ThisPc = Pc("A1"), OtherPc = Pc("B2");

    public static Fingerprint Pc(string tag) => new()
    {
        Components = FingerprintComponents.Order.ToDictionary(
            n => n, n => FingerprintHash.Hash(n + "-raw-" + tag), StringComparer.Ordinal),
        RawPresent = FingerprintComponents.Order.ToDictionary(n => n, _ => true, StringComparer.Ordinal),
        Platform = "win32",
    };

    /// <summary>The members of a valid licence for <paramref name="fp"/>: issued 3 days before today, expires a year after today.</summary>
    public static Dictionary<string, object?> Fields(Fingerprint fp, DateTime today) => new()
    {
        ["v"] = 1,
        ["product"] = "CamFinder",
        ["license_id"] = LicenseId,
        ["customer"] = Customer,
        ["email"] = "ada@example.com",
        ["issued"] = Day(today.AddDays(-3)),
        ["expires"] = Day(today.AddYears(1)),
        ["fingerprint"] = fp.Components.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
        ["vm"] = false,
    };

    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Serializes <paramref name="fields"/> and adds a signature over its canonical bytes.</summary>
    public string Sign(IDictionary<string, object?> fields)
    {
        var body = new Dictionary<string, object?>(fields);
        body.Remove("signature");
        var signed = CanonicalJson.GetBytes(CanonicalJson.Parse(JsonSerializer.Serialize(body)), false, "signature");
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(signed, 0, signed.Length);
        body["signature"] = CamFinderLicenseVerifier.B64UrlEncode(signer.GenerateSignature());
        return JsonSerializer.Serialize(body);
    }

    public string Valid(Fingerprint fp, DateTime today) => Sign(Fields(fp, today));

    /// <summary>A store that trusts only this key, with a fixed clock and fingerprint.</summary>
    public LicenseStore Store(string dir, DateTimeOffset now, Fingerprint? fp = null, OnlineLicenseClient? client = null)
        => new(dir, utcNow: () => now, trustedKeys: Keys, fingerprint: () => fp ?? ThisPc, onlineClient: client);

    /// <summary>
    /// A transport for <see cref="OnlineLicenseClient.SendAsync"/> that answers with
    /// <paramref name="status"/>, signed by this key, echoing the nonce of the posted request
    /// unless <paramref name="nonce"/> replays another.
    /// </summary>
    public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Answer(
        string status, string licenseId = LicenseId, string? nonce = null)
        => async (request, _) =>
        {
            using var posted = JsonDocument.Parse(await request.Content!.ReadAsStringAsync());
            var text = Sign(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["product"] = "CamFinder",
                ["license_id"] = licenseId,
                ["nonce"] = nonce ?? posted.RootElement.GetProperty("nonce").GetString(),
                ["status"] = status,
                ["message"] = "Answered by the test server.",
                ["checked_at"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            });
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
        };
}

/// <summary>A fresh directory under the temp folder, deleted on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Dir { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "camfinder-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
