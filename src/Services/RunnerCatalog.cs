using System.Text.Json;
using System.Text.Json.Serialization;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Runner entries: RunnerEntry JSON files in the Runners folder beside the executable (built in)
/// and in the per-user runners folder (the user's own). A user entry with the same id replaces a
/// built-in one. Readers see one snapshot; a reload swaps in a new one.
/// </summary>
public static class RunnerCatalog
{
    private static string BuiltInDir => Path.Combine(AppContext.BaseDirectory, "Runners");
    private static string UserDir => Path.Combine(PathService.LocalRoot, "runners");

    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true,
    };

    private sealed record Snapshot(Dictionary<string, RunnerEntry> Entries, HashSet<string> User);

    private static volatile Snapshot _current = new(new(StringComparer.OrdinalIgnoreCase), new(StringComparer.OrdinalIgnoreCase));

    /// <summary>Reads both folders now.</summary>
    public static void Load() => _current = Read();

    /// <summary>
    /// Reads both folders off the calling thread. When the token fires first, the entries already
    /// loaded stay.
    /// </summary>
    public static async Task RefreshAsync(CancellationToken ct)
    {
        try { _current = await Task.Run(Read, ct).WaitAsync(ct); }
        catch (OperationCanceledException) { }
    }

    public static bool Has(string id) => _current.Entries.ContainsKey(id);

    public static IEnumerable<RunnerEntry> All() => _current.Entries.Values.ToList();

    public static RunnerEntry? Find(string id) => _current.Entries.TryGetValue(id, out var e) ? e : null;

    /// <summary>Only entries from the per-user folder count; those can be edited and removed.</summary>
    public static bool IsUserEntry(string id) => _current.User.Contains(id);

    /// <summary>
    /// A copy of the entry's recipe, so a caller that changes it (a repo override) leaves the
    /// catalog as it was.
    /// </summary>
    public static Recipe? TryRecipe(string id)
    {
        var e = Find(id);
        if (e is null) return null;
        return JsonSerializer.Deserialize<Recipe>(JsonSerializer.Serialize(e.Recipe, Opts), Opts);
    }

    /// <summary>Writes (or overwrites) a user entry as runners/&lt;id&gt;.json and reloads.</summary>
    public static void Save(RunnerEntry entry)
    {
        if (!TrackerClient.IsSafeId(entry.Id)) throw new ArgumentException("A runner id must be a plain file name: " + entry.Id);
        Directory.CreateDirectory(UserDir);
        File.WriteAllText(Path.Combine(UserDir, entry.Id + ".json"), JsonSerializer.Serialize(entry, Opts));
        Load();
    }

    /// <summary>Deletes a user entry and reloads. A built-in entry of the same id shows again.</summary>
    public static void Remove(string id)
    {
        if (!TrackerClient.IsSafeId(id)) return;
        var path = Path.Combine(UserDir, id + ".json");
        if (File.Exists(path)) File.Delete(path);
        Load();
    }

    private static Snapshot Read()
    {
        var entries = new Dictionary<string, RunnerEntry>(StringComparer.OrdinalIgnoreCase);
        var user = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Built-ins first, so a user entry with the same id replaces one.
        foreach (var (dir, mine) in new[] { (BuiltInDir, false), (UserDir, true) })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
            {
                try
                {
                    var e = JsonSerializer.Deserialize<RunnerEntry>(File.ReadAllText(file), Opts);
                    if (e is null) continue;
                    // The file name is the id when the entry names none.
                    if (string.IsNullOrWhiteSpace(e.Id)) e.Id = Path.GetFileNameWithoutExtension(file);
                    if (!TrackerClient.IsSafeId(e.Id)) continue;
                    e.Recipe.Id = e.Id;
                    if (string.IsNullOrWhiteSpace(e.Recipe.Repo))
                    {
                        e.Recipe.Repo = e.Repo;
                        e.Recipe.Branch = e.Branch;
                    }
                    entries[e.Id] = e;
                    if (mine) user.Add(e.Id);
                }
                catch (Exception ex) { DebugLog.Write("app", "runner " + Path.GetFileName(file) + " unreadable: " + ex.Message); }
            }
        }
        return new Snapshot(entries, user);
    }
}
