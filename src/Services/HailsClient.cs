using System.Globalization;
using System.Text.RegularExpressions;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

// The ranking site. It publishes its ranking as a markdown table, one port a row:
// | rank | [name](https://github.com/owner/repo) | 72% | 15 of 25 | ... |
// We fetch it, cache it, and read it; we never send anything back.
public static class HailsClient
{
    const string Url = "https://portboard.example/ranking.md";
    const int MaxPorts = 15;
    static readonly TimeSpan Fresh = TimeSpan.FromHours(1);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static string CachePath => Path.Combine(PathService.LocalRoot, "cache", "hails.md");

    /// <summary>Shown on every row that comes from the ranking site.</summary>
    public const string Warning =
        "Listed by the ranking site from players' reports. Not tested with this launcher, and it has no recipe here yet.";

    public static async Task<HailsResult> LoadAsync(bool force, CancellationToken ct)
    {
        PathService.EnsureLocal();
        var cache = CachePath;

        // Force skips a fresh cache, and a fresh cache that parses to nothing falls through to the
        // network.
        if (!force && File.Exists(cache) && File.GetLastWriteTimeUtc(cache) > DateTime.UtcNow - Fresh)
        {
            var cached = ParseSafe(File.ReadAllText(cache));
            if (cached.Count > 0) return new HailsResult(cached, null, false);
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url);
            req.Headers.UserAgent.ParseAdd("ViceLauncher/1.5 (+desktop launcher)");
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            res.EnsureSuccessStatusCode();
            var body = await res.Content.ReadAsStringAsync(ct);

            var ports = Parse(body);
            // An empty table never overwrites a usable cache.
            if (ports.Count == 0)
                throw new InvalidOperationException("the ranking carried no ports with a repository");

            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            await File.WriteAllTextAsync(cache, body, ct);
            return new HailsResult(ports, null, false);
        }
        catch (Exception ex)
        {
            // Offline, cancelled or rate limited: the last copy, at any age, still beats nothing.
            var stale = ParseSafe(File.Exists(cache) ? File.ReadAllText(cache) : "");
            return new HailsResult(stale, ex.Message, true);
        }
    }

    static List<Effort> ParseSafe(string text)
    {
        try { return Parse(text); } catch { return new List<Effort>(); }
    }

    static readonly Regex Link = new(@"\[([^\]]*)\]\(([^)]*)\)", RegexOptions.Compiled);
    static readonly Regex Share = new(@"^(\d+(?:\.\d+)?)\s*%$", RegexOptions.Compiled);
    static readonly Regex Milestones = new(@"^(\d+)\s+of\s+25$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The table's rows in their order. A row whose link names no GitHub repository is dropped,
    /// and at most fifteen ports come back.
    /// </summary>
    public static List<Effort> Parse(string markdown)
    {
        var ports = new List<Effort>();
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith('|')) continue;
            var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
            // The header and the |---| line have no link and fall out here.
            var link = cells.Select(c => Link.Match(c)).FirstOrDefault(m => m.Success);
            if (link is null) continue;
            var repo = BuildWatchClient.RepoOf(link.Groups[2].Value.Trim());
            if (repo.Length == 0) continue;

            var percent = cells.Select(c => Share.Match(c)).FirstOrDefault(m => m.Success);
            var milestoneMatch = cells.Select(c => Milestones.Match(c)).FirstOrDefault(m => m.Success);
            int milestonesMet = milestoneMatch is null ? 0 : int.Parse(milestoneMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            var name = link.Groups[1].Value.Trim();
            var rank = cells.Length > 0 && int.TryParse(cells[0], out var n) ? n : ports.Count + 1;

            ports.Add(new Effort
            {
                Id = BuildWatchClient.Slug(repo.Split('/')[1]),
                Name = name.Length > 0 ? name : repo,
                Repo = repo,
                FromHails = true,
                Percent = percent is null ? 0 : double.Parse(percent.Groups[1].Value, CultureInfo.InvariantCulture),
                // The share of the site's 25 milestones met.
                Render = Math.Clamp(milestonesMet / 25.0, 0, 1),
                Summary = $"Number {rank} on the ranking site, meeting {milestonesMet} of its 25 milestones.",
            });
            if (ports.Count == MaxPorts) break;
        }
        return ports;
    }

    /// <summary>
    /// One key for a repository however it is written: owner/name, a github.com address, with or
    /// without ".git" or a trailing slash, in any case. Empty for an empty repo.
    /// </summary>
    public static string RepoKey(string repo)
    {
        var r = Regex.Replace((repo ?? "").Trim(), @"^(?:https?://)?(?:www\.)?github\.com/", "", RegexOptions.IgnoreCase)
            .TrimEnd('/');
        if (r.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) r = r[..^4];
        return r.Trim('/').ToLowerInvariant();
    }
}
