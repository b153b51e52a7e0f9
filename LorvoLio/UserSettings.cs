/*
 * Persists per-user state as indented JSON files in an application-data folder. UserSettings holds
 * form values as strings and flags. UserData resolves paths and loads and saves settings,
 * favorites and hidden ids. Each load returns defaults or an empty case-insensitive set when its
 * file is missing or unreadable, and each save swallows failures. It also lists where the camera
 * database may live: the user cache, an older cache file name, then a copy shipped beside the
 * executable.
 */
namespace LorvoLio;

using System.Text.Json;
using LorvoLio.Core;

// ZIP, view mode, category/region filters, search text. Stored separately from sources.json keys.
internal sealed class UserSettings
{
    /// <summary>
    /// Numbers are stored as text, so Lat, Lon and Radius default to empty strings, and Limit holds
    /// AppInfo.DefaultLimit as text.
    /// </summary>
    public string Zip { get; set; } = AppInfo.DefaultZip;
    public string Lat { get; set; } = "";
    public string Lon { get; set; } = "";
    public string Radius { get; set; } = "";
    public string Limit { get; set; } = AppInfo.DefaultLimit.ToString();
    public bool UseCoordinates { get; set; }
    public bool FavoritesOnly { get; set; }
    public string Category { get; set; } = "All";
    public string Region { get; set; } = "All";
    public string Search { get; set; } = "";
    public bool CheckListUpdatesAtStartup { get; set; }
}

internal static class UserData
{
    /// <summary>
    /// Property names match regardless of case when reading. Files are written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Recomputed on every read, and it creates the folder each time. Any path property below
    /// therefore ensures the folder exists.
    /// </summary>
    public static string Root
    {
        get
        {
            // Active config folder is CamFinder.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Soltania Wellavel",
                "CamFinder");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string SettingsPath => Path.Combine(Root, "settings.json");
    public static string FavoritesPath => Path.Combine(Root, "favorites.json");
    public static string HiddenPath => Path.Combine(Root, "unavailable.json");

    // Local SQLite cache copy, named camfinder.sqlite.
    public static string CacheSqlitePath
    {
        // Reading this property creates the cache subfolder. LegacyCacheSqlitePath does not.
        get
        {
            var dir = Path.Combine(Root, "cache");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "camfinder.sqlite");
        }
    }

    public static string LegacyCacheSqlitePath => Path.Combine(Root, "cache", "lorvolio.sqlite");

    public static UserSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file holding JSON null yields defaults. Properties absent from the file keep
                // their initializer values.
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath), JsonOpts)
                       ?? new UserSettings();
            }
        }
        catch
        {
            // Corrupt settings fall back to defaults.
        }

        return new UserSettings();
    }

    public static void SaveSettings(UserSettings settings)
    {
        try
        {
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOpts));
        }
        catch
        {
            // Non-fatal: settings stay in memory for this session.
        }
    }

    public static HashSet<string> LoadFavorites()
    {
        try
        {
            if (File.Exists(FavoritesPath))
            {
                var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FavoritesPath), JsonOpts)
                           ?? new List<string>();
                // Ids differing only in case collapse, so ["A1","a1"] loads as one entry.
                return new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // Corrupt favorites fall through to empty set.
        }

        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static void SaveFavorites(HashSet<string> ids)
    {
        try
        {
            // Sorting gives a stable file order between saves. The whole file is replaced each
            // time.
            File.WriteAllText(FavoritesPath, JsonSerializer.Serialize(ids.OrderBy(x => x).ToList(), JsonOpts));
        }
        catch
        {
            // Non-fatal: favorites stay in memory.
        }
    }

    // Where the camera database may live, preferred first.
    public static IEnumerable<string> ZipSources()
    {
        // Paths are yielded lazily whether or not the files exist, so callers must check.
        // Enumerating this first item creates the cache folder.
        yield return CacheSqlitePath;
        // Back-compat: an installed lorvolio.sqlite keeps resolving.
        yield return LegacyCacheSqlitePath;
        // BundledSqlite runs only if enumeration reaches this third item.
        yield return BundledSqlite();
    }

    // Bundled prebuilt database; falls back to the legacy lorvolio.sqlite name.
    public static string BundledSqlite()
    {
        var current = Path.Combine(AppContext.BaseDirectory, "data", "camfinder.sqlite");
        if (File.Exists(current))
        {
            return current;
        }

        // This fallback path is returned without checking that the file exists.
        return Path.Combine(AppContext.BaseDirectory, "data", "lorvolio.sqlite");
    }

    // JSON fallback bundled with the installed app.
    public static string BundledJson()
    {
        return Path.Combine(AppContext.BaseDirectory, "data", "cameras.json");
    }

    // The best data file we currently hold.
    public static string PreferSqlitePath()
    {
        // Checks the same candidates in the same order as ZipSources, returning the first cache
        // file that exists. The bundled path comes back unchecked.
        if (File.Exists(CacheSqlitePath))
        {
            return CacheSqlitePath;
        }

        if (File.Exists(LegacyCacheSqlitePath))
        {
            return LegacyCacheSqlitePath;
        }

        return BundledSqlite();
    }

    public static HashSet<string> LoadHidden()
    {
        try
        {
            if (File.Exists(HiddenPath))
            {
                var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(HiddenPath), JsonOpts)
                           ?? new List<string>();
                // As with favorites, ids differing only in case collapse into one entry.
                return new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // Corrupt hidden list falls through to empty set.
        }

        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static void SaveHidden(HashSet<string> ids)
    {
        try
        {
            // Written sorted and as a whole, like favorites.
            File.WriteAllText(HiddenPath, JsonSerializer.Serialize(ids.OrderBy(x => x).ToList(), JsonOpts));
        }
        catch
        {
            // Non-fatal: hidden cameras revert next session.
        }
    }
}
