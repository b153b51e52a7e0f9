/*
 * Collects per-source API keys and the disabled-source list for the camera layer, and defines the
 * status and result shapes that a refresh reports. Load applies three layers in order: the JSON
 * file, then the env-style file, then environment variables. Each later layer overwrites keys set
 * by an earlier one. Disabled entries come only from the JSON file. FromKeys builds a config
 * directly from supplied pairs. Only names in KnownKeyNames are stored as keys, and all lookups
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LorvoLio.Core;

/// <summary>
/// Local authority / API keys for the multi-source camera layer.
/// Stored under %APPDATA%\Soltania Wellavel\CamFinder\ (sources.json + sources.env).
/// </summary>
public sealed class SourceConfig
{
    /// <summary>
    /// IsKnown checks names against this list. Any other name in a file, an environment variable or
    /// FromKeys input is dropped.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownKeyNames =
    [
        "WSDOT_ACCESS_CODE",
        "OHGO_API_KEY",
        "COTRIP_API_KEY",
    ];

    /// <summary>
    /// Both collections compare case-insensitively, so "ohgo_api_key" and "OHGO_API_KEY" refer to
    /// the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _keys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _disabled = new(StringComparer.OrdinalIgnoreCase);

    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Soltania Wellavel", "CamFinder");
    public static string JsonPath(string? directory = null) => Path.Combine(directory ?? DefaultDirectory(), "sources.json");
    public static string EnvPath(string? directory = null) => Path.Combine(directory ?? DefaultDirectory(), "sources.env");

    /// <summary>
    /// Yields the stored key values that are not empty.
    /// </summary>
    public IEnumerable<string> SecretValues => _keys.Values.Where(v => !string.IsNullOrEmpty(v));

    public static SourceConfig FromKeys(IEnumerable<KeyValuePair<string, string>> keys, IEnumerable<string>? disabled = null)
    {
        var cfg = new SourceConfig();
        foreach (var kv in keys)
        {
            // Unknown names and blank values are skipped. Name and value are both trimmed, so "
            // WSDOT_ACCESS_CODE " is stored under the trimmed name.
            if (!IsKnown(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
            cfg._keys[kv.Key.Trim()] = kv.Value.Trim();
        }
        if (disabled is not null)
            foreach (var d in disabled)
            {
                // Source IDs are trimmed and blank ones ignored. Duplicates collapse in the set.
                if (!string.IsNullOrWhiteSpace(d)) cfg._disabled.Add(d.Trim());
            }
        return cfg;
    }

    public static SourceConfig Load(string? directory = null, IReadOnlyDictionary<string, string>? environ = null)
    {
        var cfg = new SourceConfig();
        var dir = directory ?? DefaultDirectory();

        // 1) JSON file (preferred).
        try
        {
            var jp = JsonPath(dir);
            // If reading or parsing fails, the config gets no JSON values, but the env file and
            // the environment are still applied.
            if (File.Exists(jp)) cfg.ApplyJson(File.ReadAllText(jp));
        }
        catch { /* bad file = no config; app still runs */ }

        // 2) Legacy env-style file.
        try
        {
            var ep = EnvPath(dir);
            // Runs after the JSON step, so a key present in both files takes the env-file value.
            if (File.Exists(ep)) cfg.ApplyEnvFile(File.ReadAllText(ep));
        }
        catch { }

        // 3) Environment variables override both.
        var environment = environ ?? EnvironmentSnapshot();
        // Only known names are read. A blank variable leaves the file value in place rather than
        // clearing it.
        foreach (var name in KnownKeyNames)
            if (environment.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                cfg._keys[name] = value.Trim();

        return cfg;
    }

    /// <summary>
    /// Reads only the known names from the process environment, skipping variables that are unset
    /// or blank.
    /// </summary>
    private static Dictionary<string, string> EnvironmentSnapshot()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in KnownKeyNames)
        {
            var v = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(v)) map[name] = v;
        }
        return map;
    }

    private void ApplyJson(string json)
    {
        // Blank text is treated as an empty object. Non-blank invalid JSON throws, and Load
        // catches it.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var root = doc.RootElement;
        // Only string values under "keys" count. Numbers, nulls and strings that are blank after
        // trimming are ignored.
        if (root.TryGetProperty("keys", out var keysEl) && keysEl.ValueKind == JsonValueKind.Object)
            foreach (var prop in keysEl.EnumerateObject())
            {
                if (!IsKnown(prop.Name)) continue;
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    var v = (prop.Value.GetString() ?? "").Trim();
                    if (v.Length > 0) _keys[prop.Name] = v;
                }
            }
        // The "disabled_sources" array wins. The "disabledSources" array is read only when the
        // first is absent or not an array.
        if (root.TryGetProperty("disabled_sources", out var disEl) && disEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in disEl.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    _disabled.Add(item.GetString()!.Trim());
        }
        else if (root.TryGetProperty("disabledSources", out disEl) && disEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in disEl.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    _disabled.Add(item.GetString()!.Trim());
        }
    }

    private void ApplyEnvFile(string text)
    {
        // Splitting on both CR and LF handles either line ending. The empty pieces left between CR
        // and LF are dropped by the length check.
        foreach (var raw in text.Split('\r', '\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || !line.Contains('=')) continue;
            var eq = line.IndexOf('=');
            // Splits at the first '=', so a value may itself contain '='. For example,
            // OHGO_API_KEY="ab=c" yields ab=c once the surrounding double quotes are trimmed.
            // Double quotes are trimmed before single quotes.
            var name = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim().Trim('"').Trim('\'');
            if (IsKnown(name) && value.Length > 0) _keys[name] = value;
        }
    }

    public static bool IsKnown(string name)
        => !string.IsNullOrWhiteSpace(name) && KnownKeyNames.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null or blank name returns false. GetKey returns an empty string in the same case and when
    /// the key is absent.
    /// </summary>
    public bool HasKey(string name)
        => !string.IsNullOrWhiteSpace(name) && _keys.TryGetValue(name, out var v) && v.Length > 0;

    public string GetKey(string name)
        => !string.IsNullOrWhiteSpace(name) && _keys.TryGetValue(name, out var v) ? v : "";

    /// <summary>
    /// The ID is matched as given, untrimmed, against the trimmed stored entries, ignoring case.
    /// </summary>
    public bool IsDisabled(string sourceId) => !string.IsNullOrWhiteSpace(sourceId) && _disabled.Contains(sourceId);
}

public sealed class SourceStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A new status starts as Bundled until something sets it otherwise.
    /// </summary>
    public SourceHealth Health { get; set; } = SourceHealth.Bundled;
    public string Message { get; set; } = "";
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public int CameraCount { get; set; }
    public bool RequiresKey { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }

    /// <summary>
    /// Enum values not listed fall back to the member name.
    /// </summary>
    public string HealthLabel => Health switch
    {
        SourceHealth.Ok => "OK",
        SourceHealth.Failed => "Failed",
        SourceHealth.Stale => "Stale",
        SourceHealth.SkippedNoKey => "Skipped (no key)",
        SourceHealth.SkippedDisabled => "Skipped",
        SourceHealth.Bundled => "Bundled",
        SourceHealth.Catalog => "List update",
        _ => Health.ToString(),
    };
}

public sealed class RefreshResult
{
    public required IReadOnlyList<Camera> Cameras { get; init; }
    public required IReadOnlyList<SourceStatus> Statuses { get; init; }
    public bool Canceled { get; init; }
}
