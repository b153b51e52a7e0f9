/*
 * Tests the licence store jobs used at start-up and in the licence dialog, then the rules beneath
 * them. Every store is built by TestLicense with a key made at run time, a temporary directory and
 * a fixed clock, so day arithmetic is repeatable. The refusal cases check that nothing is written.
 * The boundary cases pin expiry, clock-back, file size, grace period and base64url edges.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using LorvoLio.Core.Licensing;

namespace CamFinder.Tests;

/// <summary>
/// Licensing as Program and LicenseDialog use it: LicenseStore installs, checks, builds the
/// request code and runs the online check; then the rules those jobs rest on.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// A fixed instant, so Today and every relative day stay the same on each run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 6, 15, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTime Today = Now.UtcDateTime.Date;
    private static readonly Fingerprint ThisPc = TestLicense.ThisPc;

    /// <summary>
    /// xUnit creates a new class instance per test, so each test signs with its own fresh key.
    /// </summary>
    private readonly TestLicense _key = new();

    // --- Jobs ---

    [Fact]
    public void Install_ThenCheckOnANewStore_IsValidWithTheLicenceData()
    {
        using var dir = new TempDir();
        var installed = _key.Store(dir.Dir, Now).Install(_key.Valid(ThisPc, Today));
        Assert.Equal(LicenseStatus.Valid, installed.Status);
        Assert.True(File.Exists(Path.Combine(dir.Dir, "camfinder.license")));

        // A new store one day later reads the licence back from disk rather than from memory.
        var check = _key.Store(dir.Dir, Now.AddDays(1)).Check();
        Assert.Equal(LicenseStatus.Valid, check.Status);
        Assert.Equal(TestLicense.Customer, check.License!.Customer);
        Assert.Equal(TestLicense.LicenseId, check.License.LicenseId);
        Assert.Equal(TestLicense.Day(Today.AddYears(1)), check.License.Expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// 64 KiB, 65536 bytes, is accepted. One byte more is refused as Invalid and the file is not
    /// copied into the store.
    /// </summary>
    [Theory]
    [InlineData(65536, LicenseStatus.Valid)]
    [InlineData(65537, LicenseStatus.Invalid)]
    public void InstallFile_ReadsALicenseFileOfAtMost64KiB(int fileBytes, LicenseStatus expected)
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Dir, "customer.license");
        // The licence text is ASCII, so trailing spaces pad it to an exact byte size and still parse.
        File.WriteAllText(path, _key.Valid(ThisPc, Today).PadRight(fileBytes), new UTF8Encoding(false));
        // The store lives in a separate subdirectory, so LicensePath exists only if InstallFile
        // copied the licence in.
        var store = _key.Store(Path.Combine(dir.Dir, "data"), Now);

        Assert.Equal(expected, store.InstallFile(path).Status);
        Assert.Equal(expected == LicenseStatus.Valid, File.Exists(store.LicensePath));
    }

    [Fact]
    public void RequestCode_FromTheStore_ReadsBackThroughParse_AsAsciiText()
    {
        // The VM reason contains non-ASCII characters, to show the request code still reads back
        // exactly.
        var vmPc = new Fingerprint { Components = ThisPc.Components, IsVm = true, VmReason = "Hyper-V – Gäst ✓", Platform = "win32" };
        using var dir = new TempDir();
        var code = _key.Store(dir.Dir, Now, vmPc).BuildRequestCode();

        Assert.StartsWith("CFPC1.", code);
        Assert.All(Encoding.UTF8.GetBytes(code), b => Assert.True(b < 0x80));
        // Skips the 6-character "CFPC1." prefix. The decoded payload is ASCII too, so the
        // non-ASCII reason travels in an ASCII-only form.
        Assert.All(CamFinderLicenseVerifier.B64UrlDecode(code.Substring(6)), b => Assert.True(b < 0x80));
        var info = RequestCode.Parse(code);
        // Sorted by key because dictionary enumeration order is not guaranteed.
        Assert.Equal(ThisPc.Components.OrderBy(kv => kv.Key), info.Components.OrderBy(kv => kv.Key));
        Assert.True(info.IsVm);
        Assert.Equal("Hyper-V – Gäst ✓", info.VmReason);
        Assert.Equal("win32", info.Platform);
    }

    /// <summary>
    /// Only a revoked answer signed by the trusted key with this request's nonce limits the licence
    /// and is stored. A foreign key or a replayed nonce is ignored, so the licence stays Valid and
    /// no status is recorded.
    /// </summary>
    [Theory]
    [InlineData("active", "trusted key", LicenseStatus.Valid, OnlineCheckTier.Ok, "active")]
    [InlineData("revoked", "trusted key", LicenseStatus.OnlineLimited, OnlineCheckTier.Limited, "revoked")]
    [InlineData("revoked", "another key", LicenseStatus.Valid, OnlineCheckTier.Ok, null)]
    [InlineData("revoked", "replayed nonce", LicenseStatus.Valid, OnlineCheckTier.Ok, null)]
    public async Task CheckOnline_AppliesOnlyAnswersSignedByTheTrustedKeyForThisRequest(
        string answer, string signedWith, LicenseStatus expected, OnlineCheckTier tier, string? storedStatus)
    {
        using var dir = new TempDir();
        var send = signedWith switch
        {
            "another key" => new TestLicense().Answer(answer),
            "replayed nonce" => _key.Answer(answer, nonce: "0123456789abcdef01234567"),
            _ => _key.Answer(answer),
        };
        var client = new OnlineLicenseClient { PublicKeysOverride = _key.Keys, SendAsync = send, UtcNow = () => Now };
        var store = _key.Store(dir.Dir, Now, client: client);
        Assert.True(store.Install(_key.Valid(ThisPc, Today)).IsValid);

        var result = await store.CheckOnlineAsync(force: true);

        Assert.Equal(expected, result.Status);
        Assert.Equal(tier, result.OnlineTier);
        Assert.Equal(TestLicense.Customer, result.License?.Customer);
        Assert.Equal(storedStatus, store.LastOnlineStatus());
    }

    [Fact]
    public async Task CheckOnline_WithoutAServer_KeepsTheLicenceValid()
    {
        using var dir = new TempDir();
        var client = new OnlineLicenseClient
        {
            PublicKeysOverride = _key.Keys,
            SendAsync = (_, _) => throw new HttpRequestException("No such host is known."),
            UtcNow = () => Now,
        };
        var store = _key.Store(dir.Dir, Now, client: client);
        Assert.True(store.Install(_key.Valid(ThisPc, Today)).IsValid);

        var result = await store.CheckOnlineAsync(force: true);

        Assert.Equal(LicenseStatus.Valid, result.Status);
        Assert.Equal(OnlineCheckTier.Ok, result.OnlineTier);
        // A failed check stores no status, but the failure message is saved in the check state on
        // disk.
        Assert.Null(store.LastOnlineStatus());
        Assert.StartsWith("Online check did not complete", OnlineCheckState.Load(dir.Dir).LastMessage);
    }

    // --- Rules the jobs rest on ---

    [Theory]
    [InlineData("customer edited after signing", LicenseStatus.Invalid)]
    [InlineData("signed by a key the store does not trust", LicenseStatus.Invalid)]
    [InlineData("signature cut short", LicenseStatus.Invalid)]
    [InlineData("another product", LicenseStatus.WrongProduct)]
    [InlineData("today before issued", LicenseStatus.ClockBehind)]
    [InlineData("today before the last seen day", LicenseStatus.ClockBehind)]
    [InlineData("no fingerprint components", LicenseStatus.NotLocked)]
    [InlineData("another PC", LicenseStatus.WrongPc)]
    [InlineData("blank text", LicenseStatus.Missing)]
    public void Install_Refuses_AndInstallsNothing(string refusal, LicenseStatus expected)
    {
        using var dir = new TempDir();
        var fields = TestLicense.Fields(ThisPc, Today);
        var now = Now;
        string text;
        switch (refusal)
        {
            case "customer edited after signing":
                // Changing a signed field without re-signing must break the signature.
                text = _key.Sign(fields).Replace(TestLicense.Customer, "Eve Tester");
                break;
            case "signed by a key the store does not trust":
                text = new TestLicense().Sign(fields);
                break;
            case "signature cut short":
                // The signature is cut to its first 80 characters and the fields are serialized
                // again without signing.
                var sig = CanonicalJson.Parse(_key.Sign(fields)).GetProperty("signature").GetString()!;
                fields["signature"] = sig.Substring(0, 80);
                text = JsonSerializer.Serialize(fields);
                break;
            case "another product":
                fields["product"] = "Sweep";
                text = _key.Sign(fields);
                break;
            case "today before issued":
                // The store's clock is four days before the day the fields were built from.
                now = Now.AddDays(-4);
                text = _key.Sign(fields);
                break;
            case "today before the last seen day":
                // Checking an empty store at Now+2 records that day as last seen, so installing at
                // Now is behind it.
                _key.Store(dir.Dir, Now.AddDays(2)).Check(); // no licence yet, but the day is recorded
                text = _key.Sign(fields);
                break;
            case "no fingerprint components":
                fields["fingerprint"] = new Dictionary<string, string>();
                text = _key.Sign(fields);
                break;
            case "another PC":
                text = _key.Valid(TestLicense.OtherPc, Today);
                break;
            default:
                // Whitespace-only text counts as no licence at all.
                text = "  \r\n";
                break;
        }

        var store = _key.Store(dir.Dir, now);
        var result = store.Install(text);

        Assert.Equal(expected, result.Status);
        Assert.Null(result.License);
        Assert.False(File.Exists(store.LicensePath));
    }

    [Fact]
    public void Expiry_TheDayItselfIsValid_TheDayAfterIsExpired()
    {
        using var dir = new TempDir();
        var fields = TestLicense.Fields(ThisPc, Today);
        var store = _key.Store(dir.Dir, Now);

        // Expiring yesterday is refused and writes nothing, so the same store can then install the
        // licence that expires today.
        fields["expires"] = TestLicense.Day(Today.AddDays(-1));
        Assert.Equal(LicenseStatus.Expired, store.Install(_key.Sign(fields)).Status);
        Assert.False(File.Exists(store.LicensePath));

        fields["expires"] = TestLicense.Day(Today);
        Assert.Equal(LicenseStatus.Valid, store.Install(_key.Sign(fields)).Status);
    }

    [Fact]
    public void ClockSetBackAfterALaterCheck_IsClockBehind_AndTheGuardStays()
    {
        using var dir = new TempDir();
        var text = _key.Valid(ThisPc, Today);
        Assert.True(_key.Store(dir.Dir, Now).Install(text).IsValid);
        Assert.True(_key.Store(dir.Dir, Now.AddDays(2)).Check().IsValid);

        var earlier = _key.Store(dir.Dir, Now.AddDays(1));
        Assert.Equal(LicenseStatus.ClockBehind, earlier.Check().Status);
        // The last-seen day stays at Now+2. The earlier check does not lower it.
        Assert.Equal(TestLicense.Day(Today.AddDays(2)), File.ReadAllText(earlier.LastSeenPath).Trim());
    }

    [Fact]
    public void MemberOrderWhitespaceAndBom_DoNotMatter()
    {
        var text = _key.Valid(ThisPc, Today);
        using var doc = JsonDocument.Parse(text);
        // Reversed members, CRLF line ends, extra spaces and a leading BOM must still verify
        // against the same signature.
        var reordered = "\uFEFF{\r\n" + string.Join(",\r\n", doc.RootElement.EnumerateObject().Reverse()
            .Select(p => "    " + JsonSerializer.Serialize(p.Name) + " :  " + p.Value.GetRawText())) + "\r\n}\r\n";
        Assert.NotEqual(text, reordered);

        using var dir = new TempDir();
        var store = _key.Store(dir.Dir, Now);
        Assert.Equal(LicenseStatus.Valid, store.Install(reordered).Status);
        Assert.Equal((byte)'{', File.ReadAllBytes(store.LicensePath)[0]); // stored without the BOM
    }

    [Fact]
    public void RequestCode_Parse_NamesWhatIsWrong()
    {
        // Keeps the payload without its 6-character prefix, so it can be given a different prefix
        // or cut in half.
        var payload = RequestCode.Build(ThisPc).Substring(6);
        var onePart = new Fingerprint
        {
            Components = new Dictionary<string, string> { ["machine_guid"] = ThisPc.Components["machine_guid"] },
            Platform = "win32",
        };

        // The message names the other product whose prefix was given.
        Assert.Contains("IPScroll Fleet Manager", Assert.Throws<FormatException>(() => RequestCode.Parse("IPSFM1." + payload)).Message);
        Assert.Contains("damaged", Assert.Throws<FormatException>(() => RequestCode.Parse("CFPC1." + payload.Substring(0, payload.Length / 2))).Message);
        // A fingerprint with a single component is rejected, and the message asks for at least 2.
        Assert.Contains("at least 2", Assert.Throws<FormatException>(() => RequestCode.Parse(RequestCode.Build(onePart))).Message);
    }

    /// <summary>
    /// 14 days is 20160 minutes and is still Ok. One minute later gives Warning, which lasts
    /// through 30240 minutes (21 days). After that the tier is Limited. A revoked status limits the
    /// licence only when its signature was verified.
    /// </summary>
    [Theory]
    [InlineData(14 * 1440, "active", true, OnlineCheckTier.Ok)]
    [InlineData(14 * 1440 + 1, "active", true, OnlineCheckTier.Warning)]
    [InlineData(21 * 1440, "active", true, OnlineCheckTier.Warning)]
    [InlineData(21 * 1440 + 1, "active", true, OnlineCheckTier.Limited)]
    [InlineData(0, "revoked", true, OnlineCheckTier.Limited)]
    [InlineData(0, "revoked", false, OnlineCheckTier.Ok)]
    public void OnlineTier_GraceEdges_AndVerifiedFinalStatus(int minutesSinceSuccess, string status, bool verified, OnlineCheckTier expected)
    {
        var state = new OnlineCheckState
        {
            LicenseId = TestLicense.LicenseId,
            LastSuccessUtc = Now.AddMinutes(-minutesSinceSuccess),
            LastStatus = status,
            LastSignatureValid = verified,
        };
        Assert.Equal(expected, OnlineCheckPolicy.Evaluate(TestLicense.LicenseId, state, Now));
    }

    [Fact]
    public void B64UrlDecode_AcceptsMissingPadding_RejectsBadText()
    {
        // '-', '_' and '8' are the values 62, 63 and 60. That is 18 bits, which decode to 0xFB
        // 0xFF with 2 zero bits left over. A trailing pad character is optional.
        Assert.Equal(new byte[] { 0xFB, 0xFF }, CamFinderLicenseVerifier.B64UrlDecode("-_8"));
        Assert.Equal(new byte[] { 0xFB, 0xFF }, CamFinderLicenseVerifier.B64UrlDecode("-_8="));
        Assert.Equal(new byte[] { 0x01 }, CamFinderLicenseVerifier.B64UrlDecode("AQ"));
        // A lone character, the standard-alphabet '+' and '/', an inner space and '*' must all
        // throw FormatException.
        foreach (var bad in new[] { "A", "+_8", "/_8", "AQ I", "A*Q=" })
            Assert.Throws<FormatException>(() => CamFinderLicenseVerifier.B64UrlDecode(bad));
    }
}
