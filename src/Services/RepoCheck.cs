using System.IO;
using System.Net.Http;
using System.Text.Json;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Keeps a shortlist entry from rotting in the launcher after the project
/// behind it is gone.
/// </summary>
/// <remarks>
/// Results are cached for a day, so reopening does not probe every entry again.
/// </remarks>
public static class RepoCheck
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Seconds, i.e. 24 hours, compared against Unix-second timestamps.
    /// </summary>
    private const long Ttl = 86_400;
    private static readonly object Gate = new();
    private static Dictionary<string, Entry>? _cache;

    private sealed class Entry
    {
        public long At { get; set; }
        public bool Gone { get; set; }
    }

    private static string CacheFile => Path.Combine(PathService.LocalRoot, "cache", "repos.json");

    /// <summary>
    /// Resolve what each entry's link actually is, probe whatever is not
    /// cached, and report anything newly found gone. Best effort throughout:
    /// offline, it does nothing.
    /// </summary>
    public static async Task CheckAsync(IEnumerable<Effort> efforts, Action<Effort> changed, CancellationToken ct = default)
    {
        var store = Load();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var pending = new List<(Effort e, string url)>();

        foreach (var e in efforts)
        {
            var url = RepoUrl(e.Repo);
            if (url is null) continue;
            // The cache is keyed by the raw Repo string, not the resolved URL, so "owner/name" and
            // its full URL are cached separately.
            if (store.TryGetValue(e.Repo, out var hit) && now - hit.At < Ttl)
            {
                // Entries are only ever marked gone, never cleared back, and changed fires only on
                // that transition.
                if (hit.Gone && !e.RepoGone) { e.RepoGone = true; changed(e); }
                continue;
            }
            pending.Add((e, url));
        }

        foreach (var (effort, url) in pending)
        {
            // Stops between probes. Results gathered so far are still saved below.
            if (ct.IsCancellationRequested) break;
            var gone = await ProbeAsync(url, ct);
            // Inconclusive probes are not cached, so they are retried next time instead of waiting
            // out the TTL.
            if (gone is null) continue;          // network trouble is not evidence
            store[effort.Repo] = new Entry { At = now, Gone = gone.Value };
            if (gone.Value && !effort.RepoGone) { effort.RepoGone = true; changed(effort); }
        }
        Save(store);
    }

    /// <summary>
    /// The URL to probe for an entry, whether its <see cref="Effort.Repo"/> is
    /// an owner/name slug or a full URL. Null for anything that is neither.
    /// </summary>
    private static string? RepoUrl(string repo)
    {
        repo = (repo ?? "").Trim();
        if (repo.Length == 0) return null;
        if (repo.Contains("://")) return repo;
        // Exactly one slash is required: "owner/name" maps to GitHub, while "a/b/c" or "name" is
        // not probed.
        if (repo.Count(c => c == '/') != 1) return null;
        return "https://github.com/" + repo;
    }

    /// <returns>true gone, false present, null could not tell.</returns>
    private static async Task<bool?> ProbeAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            var code = (int)res.StatusCode;
            // 404, 410 and 451 mean gone, and 2xx or 3xx mean present. Anything else, such as 403,
            // 429, 5xx or a timeout after 10 s, is unknown.
            if (code == 404 || code == 410 || code == 451) return true;
            if (code >= 200 && code < 400) return false;
            return null;
        }
        catch { return null; }
    }

    private static Dictionary<string, Entry> Load()
    {
        lock (Gate)
        {
            if (_cache is not null) return _cache;
            try
            {
                if (File.Exists(CacheFile))
                    _cache = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(CacheFile));
            }
            catch { }
            // A missing or unreadable cache file starts an empty cache instead of failing.
            return _cache ?? (_cache = new(StringComparer.OrdinalIgnoreCase));
        }
    }

    private static void Save(Dictionary<string, Entry> store)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            lock (Gate) { File.WriteAllText(CacheFile, JsonSerializer.Serialize(store)); }
        }
        catch { }
    }
}
