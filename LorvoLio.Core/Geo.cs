using System.Globalization;
using System.Text.RegularExpressions;

namespace LorvoLio.Core;

/// <summary>Distances, coordinates, ZIP and state text.</summary>
public static class Geo
{
    /// <summary>Mean Earth radius in statute miles.</summary>
    private const double EarthRadiusMiles = 3958.7613;

    /// <summary>WKT as FL511 writes it: longitude first, e.g. "POINT (-81.6557 30.3322)".</summary>
    private static readonly Regex WktPoint = new(
        @"^\s*POINT\s*\(\s*([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Dictionary<string, string> StateCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alabama"] = "AL", ["Alaska"] = "AK", ["Arizona"] = "AZ", ["Arkansas"] = "AR", ["California"] = "CA",
        ["Colorado"] = "CO", ["Connecticut"] = "CT", ["Delaware"] = "DE", ["District of Columbia"] = "DC",
        ["Florida"] = "FL", ["Georgia"] = "GA", ["Hawaii"] = "HI", ["Idaho"] = "ID", ["Illinois"] = "IL",
        ["Indiana"] = "IN", ["Iowa"] = "IA", ["Kansas"] = "KS", ["Kentucky"] = "KY", ["Louisiana"] = "LA",
        ["Maine"] = "ME", ["Maryland"] = "MD", ["Massachusetts"] = "MA", ["Michigan"] = "MI", ["Minnesota"] = "MN",
        ["Mississippi"] = "MS", ["Missouri"] = "MO", ["Montana"] = "MT", ["Nebraska"] = "NE", ["Nevada"] = "NV",
        ["New Hampshire"] = "NH", ["New Jersey"] = "NJ", ["New Mexico"] = "NM", ["New York"] = "NY",
        ["North Carolina"] = "NC", ["North Dakota"] = "ND", ["Ohio"] = "OH", ["Oklahoma"] = "OK", ["Oregon"] = "OR",
        ["Pennsylvania"] = "PA", ["Puerto Rico"] = "PR", ["Rhode Island"] = "RI", ["South Carolina"] = "SC",
        ["South Dakota"] = "SD", ["Tennessee"] = "TN", ["Texas"] = "TX", ["Utah"] = "UT", ["Vermont"] = "VT",
        ["Virginia"] = "VA", ["Washington"] = "WA", ["West Virginia"] = "WV", ["Wisconsin"] = "WI", ["Wyoming"] = "WY",
    };

    /// <summary>Great-circle distance in statute miles.</summary>
    public static double HaversineMiles(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double deg) => deg * Math.PI / 180.0;
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthRadiusMiles * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    /// <summary>Typed ZIP text as a ZIP 5: trimmed, and a ZIP+4 suffix dropped ("10001-1234" gives "10001").</summary>
    public static string NormalizeZip(string? zip)
    {
        var z = (zip ?? "").Trim();
        var dash = z.IndexOf('-');
        return dash >= 0 ? z[..dash].Trim() : z;
    }

    /// <summary>Reads "POINT (lon lat)"; false for any other text or an out-of-range point.</summary>
    public static bool TryParseWktPoint(string? wkt, out double lat, out double lon)
    {
        lat = lon = 0;
        var m = WktPoint.Match(wkt ?? "");
        if (!m.Success
            || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            || !IsValidLatLon(y, x))
            return false;
        lat = y;
        lon = x;
        return true;
    }

    /// <summary>A state name or code as its two-letter upper-case code; unknown text comes back trimmed.</summary>
    public static string NormalizeUsState(string? state)
    {
        var s = (state ?? "").Trim();
        if (StateCodes.TryGetValue(s, out var code)) return code;
        return s.Length == 2 && StateCodes.ContainsValue(s.ToUpperInvariant()) ? s.ToUpperInvariant() : s;
    }

    /// <summary>Both finite and in range. 0,0 (a missing pair) is not a camera location.</summary>
    public static bool IsValidLatLon(double lat, double lon) =>
        !double.IsNaN(lat) && !double.IsNaN(lon) && !double.IsInfinity(lat) && !double.IsInfinity(lon)
        && lat is >= -90 and <= 90 && lon is >= -180 and <= 180
        && !(lat == 0 && lon == 0);

    /// <summary>A number typed into a box, read with the invariant culture.</summary>
    public static bool TryParseNumber(string? text, out double value) =>
        double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>The map page for a point.</summary>
    public static string GoogleMapsUrl(double lat, double lon) =>
        "https://www.google.com/maps/search/?api=1&query="
        + lat.ToString("0.######", CultureInfo.InvariantCulture) + ","
        + lon.ToString("0.######", CultureInfo.InvariantCulture);
}
