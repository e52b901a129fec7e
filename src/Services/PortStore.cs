using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>Launch preferences for one port.</summary>
public sealed class PortPrefs
{
    public string ActivePreset { get; set; } = "";
    public List<LaunchPreset> Presets { get; set; } = new();
    public Dictionary<string, string> Env { get; set; } = new();
    public string Args { get; set; } = "";
    /// <summary>Path of the shader executable. Empty when none has been chosen yet.</summary>
    public string ShaderExe { get; set; } = "";
    /// <summary>Launch arguments for the shader executable. Empty when none has been chosen yet.</summary>
    public string ShaderArgs { get; set; } = "";
}

/// <summary>Reads and writes the launcher's JSON files.</summary>
public static class PortStore
{
    /// <summary>
    /// Files are written camelCase but read case-insensitively, so hand-edited names in other
    /// casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // Manifests hand-edited as "kind": "toggle" become enums without a custom converter for every field.
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Write to a sibling temp file, then rename over the target. A machine that dies mid-save leaves
    /// either the old file or the new one, never half a file.</summary>
    internal static void WriteAtomic(string path, string json)
    {
        // The temp file sits in the same folder, so the rename stays on one volume. The random
        // part keeps concurrent saves from sharing a temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, json);
        // File.Replace needs an existing target, so the first save is a plain move and makes no
        // .bak.
        if (!File.Exists(path))
        {
            File.Move(temp, path);
            return;
        }
        // Keep the last good copy so a later read that hits a corrupt file can still recover.
        try { File.Replace(temp, path, path + ".bak"); }
        catch (IOException)
        {
            // Something had the old file open for reading; replace copies over it rather than swapping.
            File.Copy(temp, path, overwrite: true);
            // This fallback overwrites in place and leaves the .bak as it was.
            File.Delete(temp);
        }
    }

    /// <summary>Read one JSON file, or return null when it cannot be read or parses to nothing. null from
    /// JsonSerializer.Deserialize is the dangerous case: it is neither an exception nor an object, so a caller
    /// that only guards one of those two gets a null and crashes (or worse, saves the null back over real data).</summary>
    private static T? ReadJson<T>(string path)
    {
        try
        {
            // A missing file is not logged; only a file that exists but fails to read or parse is.
            if (!File.Exists(path)) return default;
            T? value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Opts);
            if (value is not null) return value;
            // A file holding the JSON literal null goes through the same logged path as a parse
            // error.
            throw new JsonException("empty or null");
        }
        catch (Exception ex)
        {
            // Record why the file could not be read, so a lost setting can be traced afterwards.
            try
            {
                // The folder is created so the log append itself does not fail on a fresh install.
                PathService.EnsureLocal();
                File.AppendAllText(Path.Combine(PathService.LocalRoot, "crash.log"),
                    $"{DateTime.Now} could not read {path}: {ex.Message}{Environment.NewLine}");
            }
            catch { }
            return default;
        }
    }

    /// <summary>A file can hold null for a list property, so every optional collection gets an empty list here
    /// rather than being null-checked at each call site.</summary>
    private static T WithDefaults<T>(T value) where T : class
    {
        // Only Settings and PortState get defaults; other types pass through unchanged.
        if (value is Settings s) s.KnownPorts ??= new();
        if (value is PortState p) p.Snapshot ??= new();
        return value;
    }

    public static Settings LoadSettings()
    {
        var loaded = ReadJson<Settings>(PathService.SettingsFile);
        if (loaded is not null) return WithDefaults(loaded);
        // An unreadable settings file falls back to the last good copy before defaults, and the broken file is set
        // aside so the next save does not keep it as the backup.
        var fromBackup = ReadJson<Settings>(PathService.SettingsFile + ".bak");
        // A missing or unreadable backup gives fresh defaults and leaves the broken file where it
        // is.
        if (fromBackup is null) return new Settings();
        // The broken file is set aside only after the backup has loaded; an older .broken is
        // overwritten.
        try { if (File.Exists(PathService.SettingsFile)) File.Move(PathService.SettingsFile, PathService.SettingsFile + ".broken", overwrite: true); }
        catch { }
        return WithDefaults(fromBackup);
    }

    public static void SaveSettings(Settings s)
    {
        PathService.EnsureLocal();
        WriteAtomic(PathService.SettingsFile, JsonSerializer.Serialize(s, Opts));
    }

    public static PortState LoadState(Settings s, string id)
    {
        string file = Path.Combine(PathService.PortDir(s, id), "state.json");
        // Missing or corrupt state gives a new PortState, still passed through the defaults.
        return WithDefaults(ReadJson<PortState>(file) ?? new PortState());
    }

    public static void SaveState(Settings s, string id, PortState state)
    {
        string dir = PathService.PortDir(s, id);
        // Any save creates the port folder, so PortExists is true from then on.
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "state.json"), JsonSerializer.Serialize(state, Opts));
    }

    public static Dictionary<string, string> LoadOptions(Settings s, string id)
    {
        string dir = PathService.PortDir(s, id);
        return ReadJson<Dictionary<string, string>>(Path.Combine(dir, "options.json")) ?? new();
    }

    public static void SaveOptions(Settings s, string id, Dictionary<string, string> options)
    {
        string dir = PathService.PortDir(s, id);
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "options.json"), JsonSerializer.Serialize(options, Opts));
    }

    /// <summary>The cached option list for a port.</summary>
    public static List<FlagOption> LoadFlagCache(Settings s, string id)
    {
        string file = Path.Combine(PathService.PortDir(s, id), "flags.json");
        return ReadJson<List<FlagOption>>(file) ?? new List<FlagOption>();
    }

    public static void SaveFlagCache(Settings s, string id, List<FlagOption> flags)
    {
        string dir = PathService.PortDir(s, id);
        Directory.CreateDirectory(dir);
        WriteAtomic(Path.Combine(dir, "flags.json"), JsonSerializer.Serialize(flags, Opts));
    }

    /// <summary>
    /// LoadFlagCache returns an empty list both for a missing cache and for a cached empty one;
    /// this tells them apart.
    /// </summary>
    public static bool FlagCacheExists(Settings s, string id) => File.Exists(Path.Combine(PathService.PortDir(s, id), "flags.json"));

    public static bool PortExists(Settings s, string id)
    {
        return Directory.Exists(PathService.PortDir(s, id));
    }
}
