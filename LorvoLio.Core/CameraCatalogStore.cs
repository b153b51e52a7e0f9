/*
 * Loads a camera catalog from a read-only SQLite file or a JSON fallback, overlays a cached SQLite
 * copy onto a bundled baseline, filters and sorts cameras for display, and writes catalogs and ZIP
 * centroids back to SQLite. Query builds a lazy LINQ chain of filters, then computes a Haversine
 * distance for each remaining camera, cuts by a clamped radius, orders by distance and name, and
 * materializes the list. The loaders share ReadCamera and CameraFromJson to build Camera objects.
 * When a source has no stored statuses, the loaders and the writer synthesize them with
 * CameraSources.BundledStatuses. WriteSqlite recreates the file with the schema that LoadSqlite,
 * LoadAllZips and LoadSourceStatuses read back.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LorvoLio.Core;

/// <summary>
/// Holds no fields; each method works only from its arguments and the files they name, and each
/// public method opens and closes its own connection.
/// </summary>
public static class CameraCatalogStore
{
    /// <summary>Filter and sort cameras (favorites, hidden, category, state, region, search, radius).</summary>
    public static IEnumerable<CameraMatch> Query(IEnumerable<Camera> cameras, CameraQuery q)
    {
        // A null search becomes empty, and trimming means an all-whitespace search turns text
        // matching off entirely.
        var search = (q.Search ?? "").Trim();
        IEnumerable<Camera> set = cameras;

        // FavoritesOnly with a null or empty favorites set yields no cameras rather than ignoring
        // the flag; the later filters then run over an empty sequence.
        if (q.FavoritesOnly && q.FavoriteIds != null && q.FavoriteIds.Count > 0)
            set = set.Where(c => q.FavoriteIds.Contains(c.Id));
        else if (q.FavoritesOnly)
            set = Array.Empty<Camera>();

        // Hidden ids are dropped unless IncludeHidden is set; a null or empty HiddenIds skips this
        // step.
        if (!q.IncludeHidden && q.HiddenIds != null && q.HiddenIds.Count > 0)
            set = set.Where(c => !q.HiddenIds.Contains(c.Id));

        // "All", in any letter case, means no category filter; real values compare
        // case-insensitively, so "traffic" matches "Traffic".
        if (!string.IsNullOrEmpty(q.Category) && !q.Category.Equals("All", StringComparison.OrdinalIgnoreCase))
            set = set.Where(c => string.Equals(c.Category, q.Category, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(q.State) && !q.State.Equals("All", StringComparison.OrdinalIgnoreCase))
            set = set.Where(c => string.Equals(c.State, q.State, StringComparison.OrdinalIgnoreCase));

        // Both "All" and "All Florida" mean no region filter; any other value goes through
        // RegionMatches, which gives the webcam labels their own rule.
        if (!string.IsNullOrEmpty(q.Region) && !q.Region.Equals("All", StringComparison.OrdinalIgnoreCase)
            && !q.Region.Equals("All Florida", StringComparison.OrdinalIgnoreCase))
            set = set.Where(c => RegionMatches(c, q.Region));

        if (search.Length > 0)
        {
            // A camera passes if the search is a case-insensitive substring of any of nine fields,
            // so "i-4" matches a Roadway of "I-4 EB"; empty fields never match.
            set = set.Where(c =>
                Contains(c.Name, search) || Contains(c.Roadway, search) || Contains(c.Location, search) ||
                Contains(c.County, search) || Contains(c.City, search) || Contains(c.Direction, search) ||
                Contains(c.Source, search) || Contains(c.Id, search) || Contains(c.Region, search));
        }

        // Distance is computed once per filtered camera, and the radius cut and the sort both use
        // that same Miles value. IsFavorite is set from FavoriteIds even when FavoritesOnly is
        // off.
        var rows = set.Select(c => new CameraMatch
        {
            Camera = c,
            Miles = Geo.HaversineMiles(q.OriginLat, q.OriginLon, c.Latitude, c.Longitude),
            IsFavorite = q.FavoriteIds != null && q.FavoriteIds.Contains(c.Id)
        });

        // A null, zero or negative RadiusMiles falls back to AppInfo.DefaultRadiusMiles. Anything
        // above AppInfo.MaxRadiusMiles is clamped, so a request of -5 gets the default and an
        // oversized one gets the maximum.
        double radius = q.RadiusMiles is { } r && r > 0 ? r : AppInfo.DefaultRadiusMiles;
        if (radius > AppInfo.MaxRadiusMiles) radius = AppInfo.MaxRadiusMiles;

        // Equal distances are ordered by name, ignoring case. OrderBy is stable, so cameras with
        // the same distance and name keep their input order.
        rows = rows.Where(m => m.Miles <= radius)
            .OrderBy(m => m.Miles)
            .ThenBy(m => m.Camera.Name, StringComparer.OrdinalIgnoreCase);

        // A null or non-positive Limit means no cap; Take runs after sorting, so a limit keeps the
        // nearest cameras.
        if (q.Limit is > 0)
            rows = rows.Take(q.Limit.Value);

        // ToList runs the whole lazy chain here, once, so the filter lambdas read q's sets only
        // during this call.
        return rows.ToList();
    }

    private static bool RegionMatches(Camera c, string region)
    {
        // For the webcam labels, the match ignores the camera's Region field and accepts any
        // camera whose id does not start with "fl511-".
        if (region.Equals("Curated / Webcams", StringComparison.OrdinalIgnoreCase)
            || region.Equals("Webcams", StringComparison.OrdinalIgnoreCase))
            return !c.Id.StartsWith("fl511-", StringComparison.OrdinalIgnoreCase);
        // Every other region must equal the camera's Region field, ignoring case.
        return string.Equals(c.Region, region, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or empty fields never match, so cameras missing a field are not excluded by an
    /// exception.
    /// </summary>
    private static bool Contains(string hay, string needle) =>
        !string.IsNullOrEmpty(hay) && hay.Contains(needle, StringComparison.OrdinalIgnoreCase);

    // ---------- Load ----------
    public static CameraCatalog Load(string sqlitePath, string? jsonFallbackPath = null)
    {
        // The SQLite file wins whenever it exists. An error while reading it propagates rather
        // than falling back to JSON, unlike TryLoad.
        if (File.Exists(sqlitePath))
            return LoadSqlite(sqlitePath);
        if (!string.IsNullOrEmpty(jsonFallbackPath) && File.Exists(jsonFallbackPath))
            return LoadJson(jsonFallbackPath);
        // Reached only when neither file exists; the exception names the SQLite path.
        throw new FileNotFoundException("No camera database found.", sqlitePath);
    }

    public static CameraCatalog LoadSqlite(string path)
    {
        // ReadOnly mode refuses to create a missing file, so opening fails rather than producing
        // an empty database.
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly };
        using var con = new SqliteConnection(csb.ToString());
        con.Open();

        var meta = new DatabaseMeta();
        using (var cmd = con.CreateCommand())
        {
            // A later row with the same key overwrites an earlier one in Values, and a NULL value
            // is stored as an empty string.
            cmd.CommandText = "SELECT key, value FROM meta";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                meta.Values[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
        }

        var cameras = new List<Camera>();
        using (var cmd = con.CreateCommand())
        {
            // The column order here must match the ordinals in ReadCamera; adding or moving a
            // column means changing both.
            cmd.CommandText = @"SELECT id,name,roadway,location,category,direction,lat,lon,county,city,region,state,source,
       viewer_url,snapshot_url,video_available,verification,notes,source_id,area_id,dot_district
FROM cameras";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cameras.Add(ReadCamera(r));
        }

        // The stored camera_count is replaced with the real row count only when rows exist; an
        // empty table keeps whatever count meta held.
        if (cameras.Count > 0)
            meta.Values["camera_count"] = cameras.Count.ToString(CultureInfo.InvariantCulture);

        // Statuses come from the source_status table when it has rows. Otherwise they are
        // synthesized from the cameras, with the build stamp parsed from meta, which is null when
        // absent or unparsable.
        var statuses = LoadSourceStatuses(con);
        if (statuses.Count == 0)
            statuses = [.. CameraSources.BundledStatuses(cameras, ParseStamp(meta.BuiltUtc))];

        return new CameraCatalog { Cameras = cameras, Meta = meta, SourcePath = path, SourceStatuses = statuses };
    }

    public static CameraCatalog LoadJson(string path)
    {
        using var fs = File.OpenRead(path);
        // The whole file is parsed into memory; malformed JSON throws, which LoadResilient's
        // TryLoad catches.
        using var doc = JsonDocument.Parse(fs);
        var root = doc.RootElement;
        var meta = new DatabaseMeta();
        if (root.TryGetProperty("meta", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in m.EnumerateObject())
                meta.Values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
        }
        var list = new List<Camera>();
        // A missing or non-array "cameras" property yields an empty catalog rather than an error.
        if (root.TryGetProperty("cameras", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                list.Add(CameraFromJson(el));
        }
        // Unlike LoadSqlite, the count is always overwritten, even to "0" for an empty list.
        meta.Values["camera_count"] = list.Count.ToString(CultureInfo.InvariantCulture);
        // JSON carries no status table, so statuses are always synthesized from the cameras.
        var statuses = CameraSources.BundledStatuses(list, ParseStamp(meta.BuiltUtc));
        return new CameraCatalog { Cameras = list, Meta = meta, SourcePath = path, SourceStatuses = statuses };
    }

    /// <summary>Bundled baseline, overlaid with the live cache when present.</summary>
    public static CameraCatalog LoadResilient(string cacheSqlite, string bundledSqlite, string bundledJson)
    {
        // Bundled data comes from TryLoad, which swallows errors. The cache is read only as
        // SQLite, and any failure there sets it to null, so an unreadable cache leaves the bundled
        // catalog in effect.
        var bundled = TryLoad(bundledSqlite, bundledJson);
        CameraCatalog? user = null;
        if (!string.IsNullOrEmpty(cacheSqlite) && File.Exists(cacheSqlite))
        {
            try { user = LoadSqlite(cacheSqlite); } catch { user = null; }
        }

        // With nothing loadable, an empty catalog is returned instead of throwing, so callers
        // always get a non-null catalog.
        if (bundled == null && user == null)
        {
            return new CameraCatalog
            {
                Cameras = Array.Empty<Camera>(),
                Meta = new DatabaseMeta(),
                SourcePath = "",
                SourceStatuses = Array.Empty<SourceStatus>()
            };
        }
        if (user == null) return bundled!;
        if (bundled == null) return user;
        // When both exist, the cache is the overlay and wins per source partition.
        return MergeCatalogs(bundled, user);
    }

    private static CameraCatalog? TryLoad(string sqlite, string json)
    {
        // SQLite is tried first. Unlike Load, a failing SQLite file falls through to the JSON
        // file, and a failure of both returns null.
        if (!string.IsNullOrEmpty(sqlite) && File.Exists(sqlite))
        {
            try { return LoadSqlite(sqlite); } catch { }
        }
        if (!string.IsNullOrEmpty(json) && File.Exists(json))
        {
            try { return LoadJson(json); } catch { }
        }
        return null;
    }

    /// <summary>Overlay wins per source partition; other partitions keep the baseline.</summary>
    public static CameraCatalog MergeCatalogs(CameraCatalog baseline, CameraCatalog overlay)
    {
        // Overlay cameras are grouped by source key into a case-insensitive dictionary, the form
        // MergeLastKnownGood takes for the overlay side.
        var overlaySources = CameraSources.Partition(overlay.Cameras).ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<Camera>)kv.Value,
            StringComparer.OrdinalIgnoreCase);

        var merged = CameraSources.MergeLastKnownGood(baseline.Cameras, overlaySources);

        // Statuses are keyed by Id, ignoring case; overlay entries are written second, so they
        // replace baseline entries with the same id.
        var statusById = new Dictionary<string, SourceStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in baseline.SourceStatuses) statusById[s.Id] = s;
        foreach (var s in overlay.SourceStatuses) statusById[s.Id] = s;
        // Only when neither input carries statuses are they synthesized for the merged list, using
        // the overlay's build stamp or else the baseline's.
        if (statusById.Count == 0)
        {
            foreach (var s in CameraSources.BundledStatuses(merged, ParseStamp(overlay.Meta.BuiltUtc) ?? ParseStamp(baseline.Meta.BuiltUtc)))
                statusById[s.Id] = s;
        }

        // Meta is merged key by key with overlay values winning, then camera_count is replaced by
        // the merged total, since neither input's count describes the merge.
        var meta = new DatabaseMeta();
        foreach (var kv in baseline.Meta.Values) meta.Values[kv.Key] = kv.Value;
        foreach (var kv in overlay.Meta.Values) meta.Values[kv.Key] = kv.Value;
        meta.Values["camera_count"] = merged.Count.ToString(CultureInfo.InvariantCulture);

        // The overlay's path is reported unless it is empty.
        var path = string.IsNullOrEmpty(overlay.SourcePath) ? baseline.SourcePath : overlay.SourcePath;
        return new CameraCatalog
        {
            Cameras = merged,
            Meta = meta,
            SourcePath = path,
            SourceStatuses = statusById.Values.ToList()
        };
    }

    // ---------- Writers ----------
    public static void WriteSqlite(string path, IEnumerable<Camera> cameras, DatabaseMeta meta,
        IEnumerable<ZipCentroid>? zips = null, IEnumerable<SourceStatus>? statuses = null)
    {
        // Materialized once because the cameras are enumerated for the inserts and possibly again
        // for BundledStatuses.
        var list = cameras.ToList();
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName is empty for a bare file name, in which case no directory is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The CREATE TABLE statements have no IF NOT EXISTS, so the file must be gone first; the
        // write replaces all prior contents. Pooled connections still hold the old file open
        // (which blocks the delete, or keeps serving the deleted file), so they are closed first.
        SqliteConnection.ClearAllPools();
        if (File.Exists(path)) File.Delete(path);

        // Without a Mode, the connection uses the default read-write-create mode, so a new file is
        // created in place of the deleted one.
        var csb = new SqliteConnectionStringBuilder { DataSource = path };
        using var con = new SqliteConnection(csb.ToString());
        con.Open();

        using (var cmd = con.CreateCommand())
        {
            // All four tables are created in one multi-statement command, outside the transaction
            // that follows.
            cmd.CommandText = @"CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE cameras (
    id TEXT PRIMARY KEY, name TEXT NOT NULL, roadway TEXT, location TEXT,
    category TEXT NOT NULL, direction TEXT, lat REAL NOT NULL, lon REAL NOT NULL,
    county TEXT, city TEXT, region TEXT, state TEXT, source TEXT NOT NULL,
    viewer_url TEXT NOT NULL, snapshot_url TEXT, video_available INTEGER NOT NULL DEFAULT 0,
    verification TEXT, notes TEXT, source_id TEXT, area_id TEXT, dot_district TEXT);
CREATE TABLE zips (
    zip TEXT PRIMARY KEY, place TEXT, state TEXT, county TEXT,
    lat REAL NOT NULL, lon REAL NOT NULL, accuracy INTEGER);
CREATE TABLE source_status (
    id TEXT PRIMARY KEY, name TEXT, health TEXT, message TEXT,
    last_success_utc TEXT, camera_count INTEGER, requires_key INTEGER,
    updated_utc TEXT);";
            cmd.ExecuteNonQuery();
        }

        // All inserts share one transaction. If any insert throws, for example on a duplicate
        // camera id against the PRIMARY KEY, Commit is skipped, the rows roll back, and the file
        // keeps only the empty tables.
        var tx = con.BeginTransaction();
        try
        {
            foreach (var kv in meta.Values)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO meta (key,value) VALUES ($k,$v)";
                cmd.Parameters.AddWithValue("$k", kv.Key);
                // A null meta value is stored as an empty string because the value column is NOT
                // NULL.
                cmd.Parameters.AddWithValue("$v", kv.Value ?? "");
                cmd.ExecuteNonQuery();
            }
            foreach (var c in list)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO cameras (id,name,roadway,location,category,direction,lat,lon,county,city,region,state,source,viewer_url,snapshot_url,video_available,verification,notes,source_id,area_id,dot_district)
VALUES ($id,$name,$roadway,$location,$category,$direction,$lat,$lon,$county,$city,$region,$state,$source,$viewer,$snap,$video,$ver,$notes,$sid,$aid,$dot)";
                cmd.Parameters.AddWithValue("$id", c.Id);
                cmd.Parameters.AddWithValue("$name", c.Name);
                cmd.Parameters.AddWithValue("$roadway", c.Roadway);
                cmd.Parameters.AddWithValue("$location", c.Location);
                cmd.Parameters.AddWithValue("$category", c.Category);
                cmd.Parameters.AddWithValue("$direction", c.Direction);
                cmd.Parameters.AddWithValue("$lat", c.Latitude);
                cmd.Parameters.AddWithValue("$lon", c.Longitude);
                cmd.Parameters.AddWithValue("$county", c.County);
                cmd.Parameters.AddWithValue("$city", c.City);
                cmd.Parameters.AddWithValue("$region", c.Region);
                cmd.Parameters.AddWithValue("$state", c.State);
                cmd.Parameters.AddWithValue("$source", c.Source);
                // URLs are stored only after UrlPrivacy.Scrub, so the file holds the scrubbed form
                // rather than the Camera's own value.
                cmd.Parameters.AddWithValue("$viewer", UrlPrivacy.Scrub(c.ViewerUrl));
                cmd.Parameters.AddWithValue("$snap", UrlPrivacy.Scrub(c.SnapshotUrl));
                // Stored as 0 or 1; ReadCamera reads any nonzero value back as true.
                cmd.Parameters.AddWithValue("$video", c.VideoAvailable ? 1 : 0);
                cmd.Parameters.AddWithValue("$ver", c.Verification);
                cmd.Parameters.AddWithValue("$notes", c.Notes);
                cmd.Parameters.AddWithValue("$sid", c.SourceId);
                cmd.Parameters.AddWithValue("$aid", c.AreaId);
                cmd.Parameters.AddWithValue("$dot", c.DotDistrict);
                cmd.ExecuteNonQuery();
            }
            // With no zips supplied, the zips table stays empty; CopyZips can fill it afterwards.
            if (zips != null)
            {
                foreach (var z in zips)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO zips (zip,place,state,county,lat,lon,accuracy) VALUES ($z,$p,$s,$c,$lat,$lon,$a)";
                    cmd.Parameters.AddWithValue("$z", z.Zip);
                    cmd.Parameters.AddWithValue("$p", z.Place);
                    cmd.Parameters.AddWithValue("$s", z.State);
                    cmd.Parameters.AddWithValue("$c", z.County);
                    cmd.Parameters.AddWithValue("$lat", z.Latitude);
                    cmd.Parameters.AddWithValue("$lon", z.Longitude);
                    cmd.Parameters.AddWithValue("$a", z.Accuracy);
                    cmd.ExecuteNonQuery();
                }
            }
            // With no statuses supplied, they are synthesized from the written cameras and meta's
            // build stamp, as LoadSqlite does on read.
            var statusList = (statuses ?? Array.Empty<SourceStatus>()).ToList();
            if (statusList.Count == 0)
                statusList = [.. CameraSources.BundledStatuses(list, ParseStamp(meta.BuiltUtc))];
            foreach (var st in statusList)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO source_status (id,name,health,message,last_success_utc,camera_count,requires_key,updated_utc)
VALUES ($id,$name,$health,$message,$last,$count,$key,$updated)";
                cmd.Parameters.AddWithValue("$id", st.Id);
                cmd.Parameters.AddWithValue("$name", st.Name);
                // Health is stored by its enum name, which LoadSourceStatuses parses back ignoring
                // case.
                cmd.Parameters.AddWithValue("$health", st.Health.ToString());
                cmd.Parameters.AddWithValue("$message", UrlPrivacy.Scrub(st.Message));
                // Timestamps use the round-trip "o" format so ParseStamp can read them back; a
                // null becomes SQL NULL, which reads back as null.
                cmd.Parameters.AddWithValue("$last", st.LastSuccessUtc?.ToString("o") ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$count", st.CameraCount);
                cmd.Parameters.AddWithValue("$key", st.RequiresKey ? 1 : 0);
                cmd.Parameters.AddWithValue("$updated", st.UpdatedUtc?.ToString("o") ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back.
            tx?.Dispose();
        }
    }

    /// <summary>Read all ZIP centroids from an existing SQLite database.</summary>
    public static List<ZipCentroid> LoadAllZips(string sqlitePath)
    {
        // ReadOnly mode, as in LoadSqlite; a file without a zips table makes the query throw.
        var csb = new SqliteConnectionStringBuilder { DataSource = sqlitePath, Mode = SqliteOpenMode.ReadOnly };
        using var con = new SqliteConnection(csb.ToString());
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT zip,place,state,county,lat,lon,accuracy FROM zips";
        var list = new List<ZipCentroid>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ZipCentroid
            {
                Zip = r.GetString(0),
                Place = r.IsDBNull(1) ? "" : r.GetString(1),
                State = r.IsDBNull(2) ? "" : r.GetString(2),
                County = r.IsDBNull(3) ? "" : r.GetString(3),
                Latitude = r.GetDouble(4),
                Longitude = r.GetDouble(5),
                Accuracy = r.IsDBNull(6) ? 0 : r.GetInt32(6)
            });
        }
        return list;
    }

    /// <summary>Copy zips table from one sqlite to another (replaces dest zips).</summary>
    public static void CopyZips(string fromSqlite, string toSqlite)
    {
        // All source rows are read before the destination is opened. The destination must already
        // have a zips table, such as the one WriteSqlite creates.
        var zips = LoadAllZips(fromSqlite);
        var csb = new SqliteConnectionStringBuilder { DataSource = toSqlite };
        using var con = new SqliteConnection(csb.ToString());
        con.Open();
        // The delete and the inserts share one transaction, so if an insert throws, disposal rolls
        // back and the destination keeps its previous zips.
        using var tx = con.BeginTransaction();
        using (var del = con.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM zips";
            del.ExecuteNonQuery();
        }
        foreach (var z in zips)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO zips (zip,place,state,county,lat,lon,accuracy) VALUES ($z,$p,$s,$c,$lat,$lon,$a)";
            cmd.Parameters.AddWithValue("$z", z.Zip);
            cmd.Parameters.AddWithValue("$p", z.Place);
            cmd.Parameters.AddWithValue("$s", z.State);
            cmd.Parameters.AddWithValue("$c", z.County);
            cmd.Parameters.AddWithValue("$lat", z.Latitude);
            cmd.Parameters.AddWithValue("$lon", z.Longitude);
            cmd.Parameters.AddWithValue("$a", z.Accuracy);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
    private static List<SourceStatus> LoadSourceStatuses(SqliteConnection con)
    {
        var list = new List<SourceStatus>();
        using (var check = con.CreateCommand())
        {
            // The table is looked up in sqlite_master first, so a file without source_status
            // returns an empty list instead of raising a SQL error.
            check.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='source_status' LIMIT 1";
            if (check.ExecuteScalar() == null) return list;
        }

        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id,name,health,message,last_success_utc,camera_count,requires_key,updated_utc FROM source_status";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A NULL health column keeps Bundled. An unparsable string does not, because a failed
            // TryParse sets health to the enum's default zero value. A numeric string such as "3"
            // parses to that number even if no member has it.
            var health = SourceHealth.Bundled;
            if (!r.IsDBNull(2))
                Enum.TryParse(r.GetString(2), ignoreCase: true, out health);

            list.Add(new SourceStatus
            {
                Id = r.IsDBNull(0) ? "" : r.GetString(0),
                Name = r.IsDBNull(1) ? "" : r.GetString(1),
                Health = health,
                Message = r.IsDBNull(3) ? "" : r.GetString(3),
                LastSuccessUtc = r.IsDBNull(4) ? null : ParseStamp(r.GetString(4)),
                CameraCount = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                RequiresKey = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                UpdatedUtc = r.IsDBNull(7) ? null : ParseStamp(r.GetString(7))
            });
        }
        return list;
    }

    /// <summary>
    /// Blank input gives null. Text without an offset is taken as UTC, and text with an offset such
    /// as +02:00 is shifted two hours to a UTC result; unparsable text also gives null.
    /// </summary>
    internal static DateTimeOffset? ParseStamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Ordinals follow the SELECT in LoadSqlite. Id, name, category, lat, lon, source and
    /// viewer_url are read without NULL checks, matching the NOT NULL or key columns in
    /// WriteSqlite's schema; the other text columns turn NULL into "".
    /// </summary>
    private static Camera ReadCamera(SqliteDataReader r) => new()
    {
        Id = r.GetString(0),
        Name = r.GetString(1),
        Roadway = r.IsDBNull(2) ? "" : r.GetString(2),
        Location = r.IsDBNull(3) ? "" : r.GetString(3),
        Category = r.GetString(4),
        Direction = r.IsDBNull(5) ? "" : r.GetString(5),
        Latitude = r.GetDouble(6),
        Longitude = r.GetDouble(7),
        County = r.IsDBNull(8) ? "" : r.GetString(8),
        City = r.IsDBNull(9) ? "" : r.GetString(9),
        Region = r.IsDBNull(10) ? "" : r.GetString(10),
        State = r.IsDBNull(11) ? "" : r.GetString(11),
        Source = r.GetString(12),
        ViewerUrl = r.GetString(13),
        SnapshotUrl = r.IsDBNull(14) ? "" : r.GetString(14),
        VideoAvailable = !r.IsDBNull(15) && r.GetInt32(15) != 0,
        Verification = r.IsDBNull(16) ? "" : r.GetString(16),
        Notes = r.IsDBNull(17) ? "" : r.GetString(17),
        SourceId = r.IsDBNull(18) ? "" : r.GetString(18),
        AreaId = r.IsDBNull(19) ? "" : r.GetString(19),
        DotDistrict = r.IsDBNull(20) ? "" : r.GetString(20),
    };

    /// <summary>
    /// Missing, null or non-string properties become "", and an empty or missing category becomes
    /// "Traffic".
    /// </summary>
    internal static Camera CameraFromJson(JsonElement el)
    {
        // Only JSON strings count; a number under a text key also yields "".
        string S(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        // Only JSON true or false count, so a string "true" or a number 1 yields false.
        bool B(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p)
            && (p.ValueKind is JsonValueKind.True or JsonValueKind.False)
            && p.GetBoolean();

        return new Camera
        {
            Id = S(el, "id"),
            Name = S(el, "name"),
            Roadway = S(el, "roadway"),
            Location = S(el, "location"),
            Category = string.IsNullOrEmpty(S(el, "category")) ? "Traffic" : S(el, "category"),
            Direction = S(el, "direction"),
            Latitude = Num(el, "lat", "latitude"),
            Longitude = Num(el, "lon", "lng", "longitude"),
            County = S(el, "county"),
            City = S(el, "city"),
            Region = S(el, "region"),
            State = S(el, "state"),
            Source = S(el, "source"),
            ViewerUrl = S(el, "viewer_url"),
            SnapshotUrl = S(el, "snapshot_url"),
            VideoAvailable = B(el, "video_available"),
            Verification = S(el, "verification"),
            Notes = S(el, "notes"),
            SourceId = S(el, "source_id"),
            AreaId = S(el, "area_id"),
            DotDistrict = S(el, "dot_district"),
        };
    }

    /// <summary>
    /// Returns the first listed property that is a JSON number fitting a double. For
    /// {"lat":"27.9","latitude":27.9}, the string under "lat" is skipped and 27.9 comes from
    /// "latitude". With no match it returns 0, so such a camera sits at 0,0 for Query's distance.
    /// </summary>
    internal static double Num(JsonElement e, params string[] names)
    {
        foreach (var n in names)
        {
            if (e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d))
                return d;
        }
        return 0;
    }
}
