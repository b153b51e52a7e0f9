/*
 * Turns WSDOT highway camera JSON into Camera objects. Parse accepts a bare array or an object
 * that wraps one under "cameras" or "d". It passes each element to ParseOne and drops elements
 * that yield null. ParseOne needs a non-blank CameraID and coordinates that pass
 * Geo.IsValidLatLon. It reads fields through Str and TryNum, so missing or mistyped properties
 * become empty or zero. Secret query parameters are scrubbed from every URL it keeps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LorvoLio.Core;

/// <summary>
/// WSDOT Highway Cameras feed parser.
/// Never hardcode keys; never surface them in UI URLs.
/// </summary>
public static class WsdotClient
{
    public const string ApiUrl =
        "https://wsdot.wa.gov/Traffic/api/HighwayCameras/HighwayCamerasREST.svc/GetCamerasAsJson";
    public const string PublicCamerasPage = "https://wsdot.com/travel/real-time/cameras";

    public static List<Camera> Parse(string json)
    {
        // Blank input becomes an empty array. Any other malformed JSON throws out of Parse to the
        // caller.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
        var root = doc.RootElement;
        JsonElement arr = root;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // Any other object shape yields an empty list rather than an error.
            if (root.TryGetProperty("cameras", out var c) && c.ValueKind == JsonValueKind.Array) arr = c;
            else if (root.TryGetProperty("d", out var d) && d.ValueKind == JsonValueKind.Array) arr = d;
            else return new List<Camera>();
        }
        if (arr.ValueKind != JsonValueKind.Array) return new List<Camera>();

        var list = new List<Camera>();
        foreach (var el in arr.EnumerateArray())
        {
            var cam = ParseOne(el);
            if (cam is not null) list.Add(cam);
        }
        return list;
    }

    private static Camera? ParseOne(JsonElement el)
    {
        // ToString handles numeric and string IDs alike: 9 becomes "9", and the Camera Id becomes
        // "wsdot-9".
        var id = el.TryGetProperty("CameraID", out var cid) ? cid.ToString() : "";
        if (string.IsNullOrWhiteSpace(id)) return null;

        JsonElement loc = default;
        var hasLoc = el.TryGetProperty("CameraLocation", out loc) && loc.ValueKind == JsonValueKind.Object;

        double lat = 0, lon = 0;
        // Top-level display coordinates win, and the nested location values are the fallback. If
        // neither is present the value stays 0, and the pair is then checked by Geo.IsValidLatLon.
        if (!TryNum(el, "DisplayLatitude", out lat) && hasLoc) TryNum(loc, "Latitude", out lat);
        if (!TryNum(el, "DisplayLongitude", out lon) && hasLoc) TryNum(loc, "Longitude", out lon);
        if (!Geo.IsValidLatLon(lat, lon)) return null;

        var title = Str(el, "Title");
        var desc = Str(el, "Description");
        if (string.IsNullOrEmpty(desc) && hasLoc) desc = Str(loc, "Description");
        var roadway = hasLoc ? Str(loc, "RoadName") : "";
        var direction = hasLoc ? Str(loc, "Direction") : "";
        var region = Str(el, "Region");
        // Both URLs are scrubbed before use, so neither the viewer link nor SnapshotUrl keeps a
        // key value.
        var snapshot = UrlPrivacy.Scrub(Str(el, "ImageURL"));
        var ownerUrl = UrlPrivacy.Scrub(Str(el, "OwnerURL"));

        // Viewer URL: prefer OwnerURL when it is a WSDOT page; otherwise the snapshot URL, then the public cameras page.
        var viewer = PublicCamerasPage;
        // Scrub keeps the parameter name with an empty value. A URL that had AccessCode=xyz
        // therefore still matches ContainsSecretQuery here and is never picked as the viewer.
        if (ownerUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            && ownerUrl.Contains("wsdot", StringComparison.OrdinalIgnoreCase)
            && !UrlPrivacy.ContainsSecretQuery(ownerUrl))
            viewer = ownerUrl;
        else if (snapshot.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                 && !UrlPrivacy.ContainsSecretQuery(snapshot))
            viewer = snapshot;

        // The label falls back from title, to description, to road plus direction, to the ID. With
        // no title or description, road "I-5" and direction "NB" give "I-5 NB". The road is
        // appended in parentheses only when the label does not already mention it, so that example
        // is left unchanged.
        var label = title.Length > 0 ? title : desc.Length > 0 ? desc : (roadway + " " + direction).Trim();
        if (string.IsNullOrWhiteSpace(label)) label = "WSDOT camera " + id;
        if (roadway.Length > 0 && label.IndexOf(roadway, StringComparison.OrdinalIgnoreCase) < 0)
            label = label + " (" + roadway + ")";

        var active = true;
        // Only an explicit JSON false clears VideoAvailable. A missing, null, numeric or string
        // value keeps it true.
        if (el.TryGetProperty("IsActive", out var ia) && ia.ValueKind == JsonValueKind.False) active = false;

        // Region defaults to "Washington", while DotDistrict keeps the raw value, which may be
        // empty. SnapshotUrl is kept only when it starts with http.
        return new Camera
        {
            Id = "wsdot-" + id,
            Name = label,
            Roadway = roadway,
            Location = desc.Length > 0 ? desc : label,
            Category = "Traffic",
            Direction = direction,
            Latitude = lat,
            Longitude = lon,
            Region = string.IsNullOrEmpty(region) ? "Washington" : region,
            State = "WA",
            Source = "WSDOT",
            ViewerUrl = viewer,
            SnapshotUrl = snapshot.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? snapshot : "",
            VideoAvailable = active,
            SourceId = id,
            DotDistrict = region,
            Verification = "listing-only",
            Notes = "Official WSDOT highway camera. A local AccessCode is only needed to refresh this source.",
        };
    }

    private static string Str(JsonElement el, string name)
    {
        // Non-string values, including numbers, read as empty.
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    private static bool TryNum(JsonElement el, string name, out double value)
    {
        value = 0;
        if (!el.TryGetProperty(name, out var v)) return false;
        // Both JSON numbers and numeric strings are accepted. Strings are parsed with the
        // invariant culture, so "47.6" works in any locale. On failure the value is 0.
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetDouble(out value);
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
