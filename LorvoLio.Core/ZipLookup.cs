/*
 * Looks up US ZIP centroids in a read-only SQLite file, opening a new connection for each query.
 * Count caches the row total after its first query. A missing file makes Count return 0 and Find
 * return null without touching the database.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace LorvoLio.Core;

/// <summary>
/// Offline US ZIP 5 lookup backed by a local read-only SQLite file.
/// </summary>
public sealed class ZipLookup
{
    private readonly string _sqlitePath;
    /// <summary>
    /// Stays null until Count queries the database. The 0 returned for a missing file is not
    /// cached, so a file that appears later is counted.
    /// </summary>
    private int? _count;

    public ZipLookup(string sqlitePath)
    {
        _sqlitePath = sqlitePath;
    }

    public bool IsAvailable => File.Exists(_sqlitePath);

    public int Count
    {
        get
        {
            if (_count.HasValue) return _count.Value;
            if (!IsAvailable) return 0;
            using var cn = Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM zips";
            _count = Convert.ToInt32(cmd.ExecuteScalar());
            return _count.Value;
        }
    }

    public ZipCentroid? Find(string zip)
    {
        var z = Geo.NormalizeZip(zip);
        // Input that Geo.NormalizeZip does not reduce to five characters is rejected before any
        // query runs.
        if (z.Length != 5 || !IsAvailable) return null;
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The ZIP is bound as a parameter rather than concatenated. Null text columns map to empty
        // strings and a null accuracy maps to 0, while lat and lon are read directly.
        cmd.CommandText = "SELECT zip,place,state,county,lat,lon,accuracy FROM zips WHERE zip = $z LIMIT 1";
        cmd.Parameters.AddWithValue("$z", z);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new ZipCentroid
        {
            Zip = r.GetString(0),
            Place = r.IsDBNull(1) ? "" : r.GetString(1),
            State = r.IsDBNull(2) ? "" : r.GetString(2),
            County = r.IsDBNull(3) ? "" : r.GetString(3),
            Latitude = r.GetDouble(4),
            Longitude = r.GetDouble(5),
            Accuracy = r.IsDBNull(6) ? 0 : r.GetInt32(6),
        };
    }

    private SqliteConnection Open()
    {
        // Read-only mode opens an existing file without writing to it. Callers check IsAvailable
        // before calling this.
        var cs = new SqliteConnectionStringBuilder { DataSource = _sqlitePath, Mode = SqliteOpenMode.ReadOnly }.ToString();
        var cn = new SqliteConnection(cs);
        cn.Open();
        return cn;
    }
}
