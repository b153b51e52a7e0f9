/*
 * Reads the two signed camera-list formats. The first is a small JSON manifest. The second is a
 * gzip package whose first line is a signed JSON header and whose remainder is a JSON body of
 * column names and rows. Both pass through ReadSigned, which parses the JSON with CanonicalJson
 * and checks an Ed25519 signature over the canonical bytes (excluding the signature field) against
 * the trusted keys. It then validates product, kind, format version and required header fields
 * into a CatalogInfo. ReadPackage also binds the body to its header by byte count and SHA-256
 * before ParseBody turns rows into Camera objects. Failures surface as CatalogException with a
 * CatalogFailure reason.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorvoLio.Core.Licensing;

namespace LorvoLio.Core.ListUpdate;

/// <summary>The signed camera-list formats (catalog / manifest v1).</summary>
public static class CatalogFormat
{
    /// <summary>The list is for CamFinder.</summary>
    public const string Product = "CamFinder";

    /// <summary>Kind for the header of a list package.</summary>
    public const string HeaderKind = "catalog-header";

    /// <summary>Kind for the small status file on the website.</summary>
    public const string ManifestKind = "catalog-manifest";

    /// <summary>
    /// Upper bounds shared with the updater. A manifest or header line may be at most 64 KiB, a
    /// downloaded package 60 MiB, an uncompressed body 200 MiB, and a list at most 400,000 cameras.
    /// </summary>
    public const long MaxManifestBytes = 65_536;
    public const long MaxDownloadBytes = 60 * 1024 * 1024;
    public const long MaxContentBytes = 200 * 1024 * 1024;
    public const int MaxCameras = 400_000;

    /// <summary>The Ed25519 public key these apps trust to publish camera lists.</summary>
    public const string PublicKeyHex = "75fef368ce42f77a9cd4736e88eff1b21ca3565e1a339449e7ffaad0d93b927a";

    /// <summary>The public key(s) for verifying the camera list.</summary>
    public static IReadOnlyList<byte[]> TrustedPublicKeys() => [Convert.FromHexString(PublicKeyHex)];

    /// <summary>Reads and verifies a list manifest. Throws CatalogException on any problem.</summary>
    public static CatalogInfo ReadManifest(byte[] json, IEnumerable<byte[]>? keys = null) => ReadSigned(json, ManifestKind, keys);

    /// <summary>
    /// Columns that must appear in a body's fields array; ParseBody rejects the body if any is
    /// absent, while every other column is optional and reads as empty.
    /// </summary>
    private static readonly string[] RequiredFields = ["id", "name", "lat", "lon", "viewer_url"];

    /// <summary>Reads, integrity-checks and parses a downloaded list package (gzip: header line + body).</summary>
    public static CatalogPackage ReadPackage(byte[] gzipBytes, IEnumerable<byte[]>? keys = null)
    {
        byte[] raw;
        try
        {
            // The cap is the body limit plus the header limit, so a maximal body behind a maximal
            // header line still fits; Decompress throws TooLarge as soon as the output would pass
            // it.
            raw = Decompress(gzipBytes, MaxContentBytes + MaxManifestBytes);
        }
        catch (CatalogException) { throw; }
        catch (Exception ex)
        {
            // Any other decompression error, such as bytes that are not gzip, is reported as a
            // format failure.
            throw new CatalogException(CatalogFailure.Format, "That file is not a CamFinder camera list.", ex);
        }

        // The header is the bytes before the first newline and the body is everything after it;
        // for example, a 300-byte header gives split 300 and a body starting at index 301.
        var split = Array.IndexOf(raw, (byte)'\n');
        // A split of -1 means no newline and 0 means an empty header; either of these, or a header
        // longer than a manifest may be, is rejected.
        if (split <= 0 || split > MaxManifestBytes)
        {
            throw new CatalogException(CatalogFailure.Format, "That file is not a CamFinder camera list.");
        }

        // The header is verified exactly like a manifest but must carry HeaderKind, so a signed
        // manifest cannot stand in for a package header.
        var info = ReadSigned(raw.AsSpan(0, split).ToArray(), HeaderKind, keys);

        var body = raw.AsMemory(split + 1);
        // The signed content_bytes and content_sha256 tie the body to the header, so a different
        // body under a valid header fails here or at the hash check.
        if (body.Length != info.ContentBytes)
        {
            throw new CatalogException(CatalogFailure.Integrity, "The camera list is incomplete or was changed (size does not match).");
        }

        var hash = Convert.ToHexString(SHA256.HashData(body.Span)).ToLowerInvariant();
        if (!string.Equals(hash, info.ContentSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CatalogException(CatalogFailure.Integrity, "The camera list was changed after it was signed (checksum does not match).");
        }

        // Parsing only starts once the body's size and hash both match the signed header.
        var (cameras, meta) = ParseBody(body, info);
        return new CatalogPackage { Info = info, Cameras = cameras, Meta = meta };
    }

    // -- internals -------------------------------------------------------

    private static CatalogInfo ReadSigned(byte[] json, string expectedKind, IEnumerable<byte[]>? keys)
    {
        JsonElement doc;
        try
        {
            // A leading byte order mark is stripped before parsing; any parse error becomes a
            // Format failure.
            doc = CanonicalJson.Parse(Encoding.UTF8.GetString(json).TrimStart('\uFEFF'));
        }
        catch (Exception ex)
        {
            throw new CatalogException(CatalogFailure.Format, "The list information is not valid.", ex);
        }

        if (doc.ValueKind != JsonValueKind.Object)
        {
            throw new CatalogException(CatalogFailure.Format, "The list information is not valid.");
        }

        // Signature presence is checked before any other field, so an unsigned file reports
        // Signature rather than Format.
        if (!Str(doc, "signature", out var sigText) || sigText.Length == 0)
        {
            throw new CatalogException(CatalogFailure.Signature, "The list is not signed.");
        }

        byte[] sig;
        byte[] common;
        try
        {
            sig = CamFinderLicenseVerifier.B64UrlDecode(sigText);
            // The signed bytes are the canonical serialization of the document with the signature
            // property left out, which is what the verifier must reproduce.
            common = CanonicalJson.GetBytes(doc, false, "signature");
        }
        catch (Exception ex)
        {
            throw new CatalogException(CatalogFailure.Signature, "The list signature is damaged.", ex);
        }

        var ok = false;
        // Ed25519 signatures are 64 bytes and public keys 32; a wrong-length signature skips
        // verification and wrong-length keys are passed over, both ending in a failed check.
        if (sig.Length == 64)
        {
            // Caller-supplied keys replace the built-in key rather than adding to it, so an empty
            // key list always fails; the first key that verifies ends the loop.
            foreach (var pub in keys ?? TrustedPublicKeys())
            {
                if (pub.Length != 32)
                {
                    continue;
                }

                var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
                verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(pub, 0));
                verifier.BlockUpdate(common, 0, common.Length);

                if (verifier.VerifySignature(sig))
                {
                    ok = true;
                    break;
                }
            }
        }

        if (!ok)
        {
            throw new CatalogException(CatalogFailure.Signature, "The list was changed or was not published by Bluefen Mapping (signature check failed).");
        }

        // Content fields are read only after the signature has passed.
        if (!Str(doc, "product", out var product) || product != Product ||
            !Str(doc, "kind", out var kind) || kind != expectedKind)
        {
            throw new CatalogException(CatalogFailure.Format, "That is not the right kind of CamFinder list file.");
        }

        // Only format version 1 is accepted; a missing or different v is reported as needing a
        // newer app rather than as damage.
        if (!Int(doc, "v", out var version) || version != 1)
        {
            throw new CatalogException(CatalogFailure.NeedsNewerApp, "This list uses a newer format. Update CamFinder to use it.");
        }

        // The human-readable version is optional; when missing, the label stays empty.
        Str(doc, "version", out var humanVersion);

        // The sequence must be positive because updaters decide "newer" by comparing it with the
        // local sequence.
        if (!Int(doc, "sequence", out var seq) || seq <= 0)
        {
            throw new CatalogException(CatalogFailure.Format, "The list information is incomplete.");
        }

        // Timestamps without an offset are taken as UTC, and every parsed value is normalized to
        // UTC.
        if (!Str(doc, "generated_utc", out var genText) ||
            !DateTimeOffset.TryParse(genText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var generated))
        {
            throw new CatalogException(CatalogFailure.Format, "The list information is incomplete.");
        }

        // Capping camera_count at MaxCameras keeps the later int cast from overflowing; the
        // content hash must be 64 hex characters, the length of a SHA-256 digest.
        if (!Int(doc, "camera_count", out var cameraCount) || cameraCount < 0 || cameraCount > MaxCameras ||
            !Str(doc, "content_sha256", out var contentHash) || contentHash.Length != 64 ||
            !Int(doc, "content_bytes", out var contentBytes) || contentBytes <= 0 || contentBytes > MaxContentBytes)
        {
            throw new CatalogException(CatalogFailure.Format, "The list information is incomplete.");
        }

        // source_counts is optional; entries that are not 32-bit integers are dropped, and names
        // match case-insensitively.
        var sources = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (doc.TryGetProperty("source_counts", out var sc) && sc.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in sc.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var n))
                {
                    sources[p.Name] = n;
                }
            }
        }

        // If either min_app_version or the running app version fails to parse, the requirement is
        // ignored. For example, requiring 2.1 while 2.0.5 runs throws NeedsNewerApp.
        Str(doc, "min_app_version", out var minApp);
        if (minApp.Length > 0 && Version.TryParse(minApp, out var needed) &&
            Version.TryParse(AppInfo.Version, out var current) && needed > current)
        {
            throw new CatalogException(CatalogFailure.NeedsNewerApp, "This list needs CamFinder " + minApp + " or newer.");
        }

        // file, size and sha256 describe the package download and matter only in a manifest; when
        // absent they stay empty or zero.
        Str(doc, "file", out var file);
        Int(doc, "size", out var size);
        Str(doc, "sha256", out var sha);

        // Hashes are lower-cased so they compare directly with the lower-case hex digests computed
        // elsewhere.
        return new CatalogInfo(humanVersion, seq, generated, (int)cameraCount, sources, contentHash.ToLowerInvariant(), contentBytes, minApp, file, size, sha.ToLowerInvariant());
    }

    /// <summary>
    /// Returns false for a missing or non-string property and never leaves value null, so unchecked
    /// calls yield an empty string.
    /// </summary>
    private static bool Str(JsonElement e, string name, out string value)
    {
        value = "";
        if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
        {
            value = v.GetString() ?? "";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in a long; fractions, strings or missing properties give
    /// false and 0.
    /// </summary>
    private static bool Int(JsonElement e, string name, out long value)
    {
        value = 0;
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out value);
    }

    /// <summary>
    /// Reads in 80 KiB chunks and checks the running total before each write, so a tiny gzip that
    /// expands enormously is stopped at the limit.
    /// </summary>
    private static byte[] Decompress(byte[] gz, long limit)
    {
        using var input = new MemoryStream(gz);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[81_920];
        int n;
        while ((n = gzip.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (output.Length + n > limit)
            {
                throw new CatalogException(CatalogFailure.TooLarge, "The camera list is larger than expected, so it was not used.");
            }

            output.Write(buffer, 0, n);
        }

        return output.ToArray();
    }

    private static (List<Camera> Cameras, Dictionary<string, string> Meta) ParseBody(ReadOnlyMemory<byte> body, CatalogInfo info)
    {
        try
        {
            // Other exceptions in this block, such as a missing fields or rows property, are
            // turned into a Format failure by the final catch.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var fieldEls = root.GetProperty("fields").EnumerateArray().ToArray();
            var fields = fieldEls.Select(f => f.GetString() ?? "").ToArray();
            // Maps each column name to its position; if a name repeats, the later position wins.
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < fields.Length; i++)
            {
                index[fields[i]] = i;
            }

            foreach (var req in RequiredFields)
            {
                if (!index.ContainsKey(req))
                {
                    throw new CatalogException(CatalogFailure.Format, "The camera list is missing a required column.");
                }
            }

            // Initial capacity comes from the signed count, which ReadSigned already capped at
            // MaxCameras.
            var cameras = new List<Camera>(info.CameraCount);
            // Ids are compared case-insensitively, so ids differing only in case count as repeats.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in root.GetProperty("rows").EnumerateArray())
            {
                // Each row must be an array with exactly one cell per declared column, which keeps
                // the cell lookups below in range.
                if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != fields.Length)
                {
                    throw new CatalogException(CatalogFailure.Format, "The camera list has a damaged row.");
                }

                var cells = row.EnumerateArray().ToArray();

                // These helpers read a cell by column name; an absent column or a wrongly typed
                // cell gives an empty string, NaN or false, and B treats true or any non-zero
                // number as true.
                string S(string name) => index.TryGetValue(name, out var i) && cells[i].ValueKind == JsonValueKind.String ? cells[i].GetString() ?? "" : "";
                double D(string name) => index.TryGetValue(name, out var i) && cells[i].ValueKind == JsonValueKind.Number ? cells[i].GetDouble() : double.NaN;
                bool B(string name) => index.TryGetValue(name, out var i) && cells[i].ValueKind is JsonValueKind.True or JsonValueKind.Number && (cells[i].ValueKind == JsonValueKind.True || cells[i].GetDouble() != 0);

                // Category falls back to Traffic when the cell is empty or missing.
                var camera = new Camera
                {
                    Id = S("id"),
                    Name = S("name"),
                    Roadway = S("roadway"),
                    Location = S("location"),
                    Category = string.IsNullOrEmpty(S("category")) ? "Traffic" : S("category"),
                    Direction = S("direction"),
                    Latitude = D("lat"),
                    Longitude = D("lon"),
                    County = S("county"),
                    City = S("city"),
                    Region = S("region"),
                    State = S("state"),
                    Source = S("source"),
                    ViewerUrl = S("viewer_url"),
                    SnapshotUrl = S("snapshot_url"),
                    VideoAvailable = B("video_available"),
                    Verification = S("verification"),
                    Notes = S("notes"),
                    SourceId = S("source_id"),
                    AreaId = S("area_id"),
                    DotDistrict = S("dot_district")
                };

                // Id and name are required, and HashSet.Add returning false marks a repeated id.
                if (camera.Id.Length == 0 || camera.Name.Length == 0 || !seen.Add(camera.Id))
                {
                    throw new CatalogException(CatalogFailure.Format, "The camera list has a missing or repeated camera id.");
                }

                // Non-numeric coordinates read as NaN, so they fail here along with out-of-range
                // values.
                if (double.IsNaN(camera.Latitude) || double.IsNaN(camera.Longitude) ||
                    camera.Latitude is < -90 or > 90 || camera.Longitude is < -180 or > 180)
                {
                    throw new CatalogException(CatalogFailure.Format, "The camera list has a camera with a bad location.");
                }

                // Only absolute http or https links pass; the viewer link is required, while an
                // empty snapshot link is allowed.
                if (!IsWebUrl(camera.ViewerUrl) || (camera.SnapshotUrl.Length > 0 && !IsWebUrl(camera.SnapshotUrl)))
                {
                    throw new CatalogException(CatalogFailure.Format, "The camera list has a camera with a non-web link.");
                }

                cameras.Add(camera);
            }

            // Rows parsed must equal the signed camera_count, so a body with missing rows is
            // rejected even when its structure is valid.
            if (cameras.Count != info.CameraCount)
            {
                throw new CatalogException(CatalogFailure.Integrity, "The camera list is incomplete (camera count does not match).");
            }

            // Only string-valued meta entries are kept, with keys matched case-insensitively.
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("meta", out var metaEl) && metaEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in metaEl.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.String)
                    {
                        meta[p.Name] = p.Value.GetString() ?? "";
                    }
                }
            }

            return (cameras, meta);
        }
        catch (CatalogException)
        {
            // Rethrown unchanged so specific reasons such as Integrity are not reduced to a
            // generic Format failure.
            throw;
        }
        catch (Exception ex)
        {
            throw new CatalogException(CatalogFailure.Format, "The camera list could not be read.", ex);
        }
    }

    /// <summary>
    /// Uri reports schemes in lower case, so comparing against the lower-case constants matches any
    /// capitalization in the input.
    /// </summary>
    private static bool IsWebUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
