/*
 * Builds gzip camera-list packages and signed manifests with a key made at run time, then drives
 * CatalogUpdater with them: once through a local server that answers any path ending in .gz with
 * the package and every other path with the manifest, and once from files on disk. Package signs a
 * header over the SHA-256 and length of its JSON body. Manifest reads that body back out of the
 * package and also signs the package's own size and hash. In each test the later calls are judged
 * against the sequence-9 list that the first call installed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LorvoLio.Core;
using LorvoLio.Core.ListUpdate;

namespace CamFinder.Tests;

/// <summary>
/// Installing signed camera lists through CatalogUpdater. The program trusts only the publisher's
/// key, so these hand in a key made at run time.
/// </summary>
public sealed class ListUpdateTests
{
    /// <summary>
    /// The catalog copied beside the test binaries, used both as the loaded current catalog and in
    /// the path list handed to the updater.
    /// </summary>
    static readonly string Bundled = Path.Combine(AppContext.BaseDirectory, "data", "camfinder.sqlite");

    [Fact]
    public async Task NewerListFromALocalManifestIsInstalledIntoTheCache()
    {
        using var tmp = new TempDir();
        var publisher = new TestLicense();
        var package = Package(publisher, sequence: 9);
        // The manifest is signed over the very package bytes the server returns, so its size and
        // hashes match what is downloaded.
        using var server = new LocalServer(path => path.EndsWith(".gz", StringComparison.Ordinal)
            ? ("application/gzip", package)
            : ("application/json", Encoding.UTF8.GetBytes(Manifest(publisher, 9, package))));
        var cache = Path.Combine(tmp.Dir, "cache", "camfinder.sqlite");
        var updater = new CatalogUpdater(manifestUrl: server.Url + "camera-catalog.manifest.json", trustedKeys: publisher.Keys);

        var result = await updater.CheckAndUpdateAsync(CameraCatalogStore.LoadSqlite(Bundled), cache, [Bundled]);

        Assert.Equal(UpdateOutcome.Updated, result.Outcome);
        var installed = CameraCatalogStore.LoadSqlite(cache);
        // The package holds only FL511 rows, yet the 7 NYC DOT cameras still appear, so the
        // installed cache keeps cameras the package does not carry.
        Assert.Equal(["fl511-900", "fl511-901"], installed.Cameras.Where(c => c.Source == "FL511").Select(c => c.Id).OrderBy(x => x));
        Assert.Equal(7, installed.Cameras.Count(c => c.Source == "NYC DOT"));
        Assert.Equal("1.2026.9", installed.Meta["catalog_version"]);
        // The ZIP lookup opens the cache path, so the installed file must still answer lookups and
        // not only hold cameras.
        Assert.NotNull(new ZipLookup(cache).Find("10001"));

        // The installed catalog already carries sequence 9, so the same manifest now yields
        // AlreadyCurrent.
        var again = await updater.CheckAndUpdateAsync(installed, cache, [Bundled]);
        Assert.Equal(UpdateOutcome.AlreadyCurrent, again.Outcome);
    }

    [Fact]
    public void TamperedOrOlderListFilesLeaveTheListUnchanged()
    {
        using var tmp = new TempDir();
        var publisher = new TestLicense();
        var updater = new CatalogUpdater(trustedKeys: publisher.Keys);
        var cache = Path.Combine(tmp.Dir, "camfinder.sqlite");
        var newer = Path.Combine(tmp.Dir, "newer.json.gz");
        File.WriteAllBytes(newer, Package(publisher, sequence: 9));
        // Installs sequence 9 first so the later files are compared against it; the cache bytes
        // are then kept to prove that neither refused file writes anything.
        var current = updater.LoadFile(newer, CameraCatalogStore.LoadSqlite(Bundled), cache, [Bundled]).Catalog!;
        var before = File.ReadAllBytes(cache);

        var tampered = Path.Combine(tmp.Dir, "tampered.json.gz");
        // Sequence 10 is newer, so the refusal can only come from the body no longer matching its
        // signed hash.
        File.WriteAllBytes(tampered, Package(publisher, sequence: 10, tamper: true));
        var refused = updater.LoadFile(tampered, current, cache, [Bundled]);
        Assert.Equal(UpdateOutcome.Failed, refused.Outcome);
        Assert.Equal(CatalogFailure.Integrity, refused.Failure);

        var older = Path.Combine(tmp.Dir, "older.json.gz");
        // Correctly signed but below the installed 9, which gives AlreadyCurrent with NotNewer
        // rather than Failed.
        File.WriteAllBytes(older, Package(publisher, sequence: 5));
        var idle = updater.LoadFile(older, current, cache, [Bundled]);
        Assert.Equal(UpdateOutcome.AlreadyCurrent, idle.Outcome);
        Assert.Equal(CatalogFailure.NotNewer, idle.Failure);

        Assert.Equal(before, File.ReadAllBytes(cache));
    }

    /// <summary>A gzip list package: a signed header line, then the body it vouches for.</summary>
    internal static byte[] Package(TestLicense publisher, long sequence, bool tamper = false)
    {
        var body = Encoding.UTF8.GetBytes(
            "{\"fields\":[\"id\",\"name\",\"lat\",\"lon\",\"viewer_url\",\"source\",\"state\"],\"rows\":[" +
            "[\"fl511-900\",\"I-95 at Emerson St\",30.29,-81.617,\"https://fl511.com/cctv?id=900\",\"FL511\",\"FL\"]," +
            "[\"fl511-901\",\"I-10 at I-295\",30.307,-81.771,\"https://fl511.com/cctv?id=901\",\"FL511\",\"FL\"]]," +
            "\"meta\":{\"coverage_note\":\"Test list.\"}}");
        // The header is signed over the body's hash and byte count before any tampering, so
        // tampering breaks only the content check.
        var header = publisher.Sign(Info("catalog-header", sequence, Sha(body), body.Length));
        // XOR with 0x20 changes one byte four from the end, for example index 96 of a 100-byte
        // body; the gzip stream stays valid but the body no longer matches.
        if (tamper) body[body.Length - 4] ^= 0x20;
        using var output = new MemoryStream();
        // The inner using closes the GZipStream before ToArray, so the gzip trailer is already
        // written into output.
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            var head = Encoding.UTF8.GetBytes(header + "\n");
            gzip.Write(head, 0, head.Length);
            gzip.Write(body, 0, body.Length);
        }
        return output.ToArray();
    }

    /// <summary>The signed manifest for a package of this sequence, naming it beside the manifest.</summary>
    internal static string Manifest(TestLicense publisher, long sequence, byte[]? package = null)
    {
        package ??= Package(publisher, sequence);
        // The body is taken from the package instead of being rebuilt, so content_sha256 matches
        // whatever the package actually holds.
        var body = Body(package);
        var fields = Info("catalog-manifest", sequence, Sha(body), body.Length);
        fields["file"] = $"camera-catalog-{sequence}.json.gz";
        fields["size"] = package.Length;
        fields["sha256"] = Sha(package);
        return publisher.Sign(fields);
    }

    static Dictionary<string, object?> Info(string kind, long sequence, string contentSha256, long contentBytes) => new()
    {
        ["v"] = 1,
        ["product"] = "CamFinder",
        ["kind"] = kind,
        ["version"] = "1.2026." + sequence,
        ["sequence"] = sequence,
        ["generated_utc"] = "2026-12-10T00:00:00Z",
        ["camera_count"] = 2,
        ["content_sha256"] = contentSha256,
        ["content_bytes"] = contentBytes,
        ["min_app_version"] = "2.6.0",
    };

    static byte[] Body(byte[] package)
    {
        using var gzip = new GZipStream(new MemoryStream(package), CompressionMode.Decompress);
        using var raw = new MemoryStream();
        gzip.CopyTo(raw);
        var all = raw.ToArray();
        // Skips up to and including the first newline, which drops the signed header line; with no
        // newline IndexOf returns -1 and nothing is skipped.
        return all.Skip(Array.IndexOf(all, (byte)'\n') + 1).ToArray();
    }

    static string Sha(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Lowercase hex without dashes, 64 characters for a SHA-256 hash.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}
