using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

public static class StarCounts
{
    // GitHub's unauthenticated limit is 60 requests an hour. A day's cache keeps far under it.
    static readonly TimeSpan Fresh = TimeSpan.FromHours(24);

    // Hard ceiling on the whole refresh. Each GET is also capped at five seconds;
    // without this, many misses at five seconds each would stall everything behind it.
    static readonly TimeSpan Budget = TimeSpan.FromSeconds(4);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    sealed class Entry { public int N { get; set; } public long At { get; set; } }

    static string CachePath => Path.Combine(PathService.LocalRoot, "cache", "stars.json");

    static Dictionary<string, Entry> Load()
    {
        try
        {
            if (!File.Exists(CachePath)) return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            // A file holding JSON null gives an empty cache. A corrupt file lands in the catch.
            // Copied into a dictionary that ignores case, as the empty ones here do.
            return new Dictionary<string, Entry>(JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(CachePath),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new Dictionary<string, Entry>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase); }
    }

    static void Save(Dictionary<string, Entry> cache)
    {
        // Failures are swallowed, so the counts are simply fetched again next run.
        try { PathService.EnsureLocal(); Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!); File.WriteAllText(CachePath, JsonSerializer.Serialize(cache)); }
        catch { }
    }

    // Reduces a repo entry, a github.com address or a "/github/" mirror path to owner/name
    // for the API; anything shorter yields an empty string.
    static string ApiRepo(string repo)
    {
        var r = repo.Trim();
        var web = r.IndexOf("github.com/", StringComparison.OrdinalIgnoreCase);
        if (web >= 0) r = r[(web + "github.com/".Length)..];
        else
        {
            var tag = r.IndexOf("/github/", StringComparison.OrdinalIgnoreCase);
            // E.g. "x/github/owner--name" becomes "owner/name".
            if (tag >= 0) r = r[(tag + "/github/".Length)..].Replace("--", "/");
        }
        r = r.Trim('/', ' ');
        if (r.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) r = r[..^4];
        var seg = r.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return seg.Length < 2 ? "" : $"{seg[0]}/{seg[1]}";
    }

    public static async Task ApplyAsync(IEnumerable<Effort> efforts, CancellationToken ct = default)
    {
        // Efforts whose repo reduces to nothing are dropped, and the whole call ends if none
        // remain.
        var pairs = efforts.Select(e => (e, repo: ApiRepo(e.Repo))).Where(p => p.repo.Length > 0).ToList();
        if (pairs.Count == 0) return;

        var cache = Load();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var misses = new List<string>();

        foreach (var (e, repo) in pairs)
        {
            if (cache.TryGetValue(repo, out var hit))
            {
                // A cached number is shown at once; an old one is fetched again.
                if (hit.N > 0) e.Stars = hit.N;
                // Older than 86400 seconds means refetch, e.g. an entry stored 90000 seconds ago.
                if (now - hit.At > Fresh.TotalSeconds) misses.Add(repo);
            }
            else misses.Add(repo);
        }

        if (misses.Count == 0) return;

        var clock = Stopwatch.StartNew();
        var changed = false;

        // Several efforts may share a repo, so each repo is fetched once and fanned out below.
        foreach (var repo in misses.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The budget is checked only before each GET. One started at 3.9 seconds can still run
            // to its own timeout.
            if (clock.Elapsed > Budget || ct.IsCancellationRequested) break;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"https://api.github.com/repos/{repo}");
                req.Headers.UserAgent.ParseAdd("ViceLauncher/1.2 (+desktop launcher)");
                req.Headers.Accept.ParseAdd("application/vnd.github+json");
                using var res = await Http.SendAsync(req, ct);
                // Rate-limited responses stop the whole loop, since further calls would fail too.
                if (res.StatusCode == HttpStatusCode.Forbidden || res.StatusCode == HttpStatusCode.TooManyRequests) break;
                if (!res.IsSuccessStatusCode) continue;

                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
                if (!doc.RootElement.TryGetProperty("stargazers_count", out var sc) || !sc.TryGetInt32(out var n)) continue;

                // At holds the start time of the refresh, not when this reply arrived.
                cache[repo] = new Entry { N = n, At = now };
                changed = true;
                foreach (var (e, r) in pairs.Where(p => string.Equals(p.repo, repo, StringComparison.OrdinalIgnoreCase)))
                    e.Stars = n;
            }
            catch { /* offline, DNS, a hung socket: the registry numbers stay on screen */ }
        }

        // The cache is written only when a count was actually fetched.
        if (changed) Save(cache);
    }
}
