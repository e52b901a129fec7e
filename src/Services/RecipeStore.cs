using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// The instructions attached to a port's id. A port without a recipe still launches
/// with a generic one.
/// </summary>
public static class RecipeStore
{
    /// <summary>
    /// Recipe files are read from the Recipes folder beside the executable, not from user data.
    /// </summary>
    private static string Dir => Path.Combine(AppContext.BaseDirectory, "Recipes");

    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Whether a port has a recipe, either built in or shipped as a file.
    /// </summary>
    public static bool HasRecipe(string id) =>
        RunnerCatalog.Has(id) || ShippedExists(id);

    /// <summary>Whether a recipe is shipped for this port id.</summary>
    public static bool ShippedExists(string id) => File.Exists(Path.Combine(Dir, id + ".json"));

    /// <summary>
    /// The VRAM a port's recipe is tuned to, or zero when the recipe cannot be loaded.
    /// </summary>
    public static int TunedVram(string id)
    {
        // Any load or parse failure reads as 0.
        try { return Load(id).Vram; } catch { return 0; }
    }

    private static Dictionary<string, string>? _byRepo;
    private static Dictionary<string, List<string>>? _byBuildWatch;

    /// <summary>
    /// Every port whose shipped recipe declares the given build-watch name. A recipe
    /// that fails to load is skipped rather than failing the whole lookup.
    /// </summary>
    public static List<string> IdsForBuildWatch(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new List<string>();
        // The map is built on first call and kept for the process lifetime, so recipe files added
        // later are not seen.
        _byBuildWatch ??= Build();
        // The name is trimmed and matched ignoring case. An unknown name gets a fresh empty list.
        return _byBuildWatch.TryGetValue(name.Trim(), out var ids) ? ids : new List<string>();

        static Dictionary<string, List<string>> Build()
        {
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ShippedIds())
            {
                try
                {
                    var r = Load(id);
                    if (string.IsNullOrWhiteSpace(r.BuildWatch)) continue;
                    if (!map.TryGetValue(r.BuildWatch, out var l)) map[r.BuildWatch] = l = new List<string>();
                    l.Add(id);
                }
                catch { }
            }
            return map;
        }
    }

    /// <summary>
    /// The ids of the shipped recipe files, skipping those whose name starts with an underscore.
    /// </summary>
    private static IEnumerable<string> ShippedIds()
    {
        // Underscore-prefixed files such as _generic.json are templates, not port ids.
        if (!Directory.Exists(Dir)) yield break;
        foreach (var f in Directory.EnumerateFiles(Dir, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            if (!name.StartsWith("_")) yield return name;
        }
    }

    /// <summary>
    /// The port id a project repository belongs to, or null when no recipe claims it,
    /// keyed on what each recipe declares.
    /// </summary>
    public static string? IdForRepo(string repo)
    {
        if (string.IsNullOrWhiteSpace(repo)) return null;
        // Keys are trimmed and lowercased, so "Owner/Name " and "owner/name" find the same port.
        // The map is built once, like the build-watch map.
        _byRepo ??= BuildRepoMap();
        return _byRepo.TryGetValue(repo.Trim().ToLowerInvariant(), out var id) ? id : null;
    }

    private static Dictionary<string, string> BuildRepoMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var e in RunnerCatalog.All())
            {
                var repo = e.Recipe.Repo;
                if (!string.IsNullOrWhiteSpace(repo)) map[repo.Trim().ToLowerInvariant()] = e.Id;
            }
        }
        catch { }

        // Shipped files are read after built-ins, so a shipped recipe declaring the same repo
        // replaces the built-in mapping.
        try
        {
            if (!Directory.Exists(Dir)) return map;
            foreach (var f in Directory.EnumerateFiles(Dir, "*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(f);
                if (name.StartsWith("_")) continue;
                try
                {
                    var r = Read(f);
                    var repo = r.Repo;
                    if (!string.IsNullOrWhiteSpace(repo))
                        map[repo.Trim().ToLowerInvariant()] = r.Id.Length > 0 ? r.Id : name;
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    public static Recipe Load(string id)
    {
        // Built-in recipes (RunnerCatalog) take precedence.
        var embedded = RunnerCatalog.TryRecipe(id);
        if (embedded is not null) return embedded;

        var path = Path.Combine(Dir, id + ".json");
        if (!File.Exists(path))
        {
            // Fall back to a generic recipe: the port runs, nothing more is claimed about it.
            var generic = Path.Combine(Dir, "_generic.json");
            if (File.Exists(generic))
            {
                var g = Read(generic);
                // The template's own id is replaced so the result answers to the requested port.
                g.Id = id;
                return g;
            }
            // Without even the template, a bare manual recipe is returned. Load throws only when a
            // file exists but cannot be read or parsed.
            return new Recipe { Id = id, Source = { Type = "manual" } };
        }
        return Read(path);
    }

    private static Recipe Read(string path)
    {
        var r = JsonSerializer.Deserialize<Recipe>(File.ReadAllText(path), Opts) ?? new Recipe();
        // A flag starts checked when its default says so.
        foreach (var f in r.Flags)
        {
            // Only "1" or "true" (any case) checks a flag. A default such as "yes" leaves it
            // unchecked.
            f.IsChecked = string.Equals(f.Default, "1", StringComparison.Ordinal)
                          || string.Equals(f.Default, "true", StringComparison.OrdinalIgnoreCase);
            // A switch carries no value.
            f.Value = f.Kind == FlagKind.Switch ? null : f.Default;
            // Env flags with any non-blank default are checked regardless. A default of "0" gives
            // a checked flag that exports "0".
            if (f.Kind == FlagKind.Env && !string.IsNullOrWhiteSpace(f.Default)) f.IsChecked = true;
        }
        return r;
    }
}
