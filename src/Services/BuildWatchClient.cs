using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

// The crowd board. buildwatch.online serves its board as a small script,
// builds.js, with the board's JSON inside it. We fetch it, cache it, and
// read it; we never send anything back.
public static class BuildWatchClient
{
    const string Url = "https://buildwatch.online/builds.js";
    const string Source = "https://buildwatch.online/";
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static string CachePath => Path.Combine(PathService.LocalRoot, "cache", "buildwatch.js");

    public static async Task<BuildWatchResult> LoadAsync(bool force, CancellationToken ct = default)
    {
        PathService.EnsureLocal();
        var cache = CachePath;

        // A fresh cache skips the network entirely, so the page can be drawn
        // the moment the catalogue lands.
        bool cacheFresh = File.Exists(cache) &&
                          File.GetLastWriteTimeUtc(cache) > DateTime.UtcNow - Fresh;
        // Force skips a fresh cache, and a fresh cache that parses to nothing falls through to the
        // network.
        if (!force && cacheFresh)
        {
            var cached = ParseSafe(File.ReadAllText(cache));
            if (cached.Count > 0)
                return new BuildWatchResult(cached, File.GetLastWriteTimeUtc(cache), false, null);
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url);
            req.Headers.UserAgent.ParseAdd("ViceLauncher/1.2 (+desktop launcher)");
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            // Non-success statuses, timeouts and cancellation all land in the catch below rather
            // than reaching the caller.
            res.EnsureSuccessStatusCode();
            var body = await res.Content.ReadAsStringAsync(ct);

            var cards = Parse(body);
            // Throwing here sends an empty download to the fallback, so it never overwrites a
            // usable cache.
            if (cards.Count == 0)
                throw new InvalidOperationException("the list carried no usable builds");

            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            // The cache is written only after a successful parse; its write time is the ten-minute
            // freshness clock.
            await File.WriteAllTextAsync(cache, body, ct);
            return new BuildWatchResult(cards, DateTime.UtcNow, false, null);
        }
        catch (Exception ex)
        {
            // Offline or rate limited: whatever we could see on an earlier run
            // still beats a blank page, and the caller is told it is local.
            var stale = ParseSafe(File.Exists(cache) ? File.ReadAllText(cache) : "");
            // Offline is true only when neither the network nor the cache gave any ports.
            return new BuildWatchResult(stale, null, stale.Count == 0, ex.Message);
        }
    }

    static List<Effort> ParseSafe(string text)
    {
        // Malformed JSON or an unreadable script gives an empty list, not an exception.
        try { return Parse(text); } catch { return new List<Effort>(); }
    }

    // The file is a script around one JSON object holding the projects.
    // We cut out the JSON between the first brace and the last and read that.
    // No eval and no browser.
    public static List<Effort> Parse(string text)
    {
        // For "var b = {...};" this keeps the braces and everything between them.
        int open = text.IndexOf('{');
        int close = text.LastIndexOf('}');
        if (open < 0 || close <= open)
            return new List<Effort>();

        using var doc = JsonDocument.Parse(text[open..(close + 1)]);
        if (!doc.RootElement.TryGetProperty("projects", out var projects) ||
            projects.ValueKind != JsonValueKind.Array)
            return new List<Effort>();

        var ports = new List<Effort>();
        foreach (var p in projects.EnumerateArray())
        {
            var name = Str(p, "name");
            // A card without a name is dropped, since the name feeds both display and Id.
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var repo = RepoOf(Str(p, "url"));
            // Vendors other than amd or nvidia, in any case, give an empty Gpu list.
            var vendor = Str(p, "vendor").ToLowerInvariant();
            var score = Num(p, "score");

            var e = new Effort
            {
                Id = Slug(name),
                Name = name,
                Repo = repo,
                Summary = Str(p, "desc"),
                Approach = Str(p, "status"),
                Gpu = vendor switch { "amd" => new[] { "AMD" }, "nvidia" => new[] { "NVIDIA" }, _ => Array.Empty<string>() },

                FromBuildWatch = true,
                Verified = p.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True,

                // buildwatch's own figures, kept verbatim.
                ManualScore = score > 0 ? score : null,
                Percent = score,
                Loads = 1, Boots = 1, Menu = 1, World = 1, Playable = 1,
            };

            if (p.TryGetProperty("metrics", out var m) && m.ValueKind == JsonValueKind.Object)
            {
                e.Fps = ParseNumber(Str(m, "fps"));
                // Fraction("97.3%") and Fraction("0.973") are both stored as 0.973; Fps stays unscaled.
                e.Story = Fraction(Str(m, "story"));
                e.Render = Fraction(Str(m, "graphics"));
                e.Stability = Fraction(Str(m, "stability"));
            }

            // Pros and cons are the contributor's own words, so they are tidied.
            e.Highlights = Strings(p, "pros");
            e.Blockers = Strings(p, "cons");

            // A board card with no score still belongs in the list: where it
            // sits is the catalogue's own fallback, never a number invented here.
            if (e.Percent <= 0) e.Percent = Score.Percent(e);

            ports.Add(e);
        }

        // Highest score first.
        ports.Sort((a, b) => b.Percent.CompareTo(a.Percent));
        return ports;
    }

    // A repo link points at github.com/owner/repo; anything else has no repo.
    internal static string RepoOf(string url)
    {
        const string gh = "https://github.com/";
        if (!url.StartsWith(gh, StringComparison.OrdinalIgnoreCase))
            return "";
        var tail = url[gh.Length..].Trim('/', ' ').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return tail.Length < 2 ? "" : tail[0] + "/" + tail[1];
    }

    public static string Slug(string name)
    {
        // "Half-Life 2: Ep. One" becomes "half-life-2-ep-one"; names differing only in punctuation
        // share an Id.
        var s = new string(name.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        var collapsed = string.Join('-', s.Split('-', StringSplitOptions.RemoveEmptyEntries));
        // A name made only of punctuation gets this fixed Id.
        return collapsed.Length > 0 ? collapsed : "buildwatch-port";
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;

    // The board writes measurements as "97.3%" or "0.412", or leaves them empty.
    static double ParseNumber(string text)
    {
        // Only digits and dots survive, so "97.3%" gives 97.3 and "1.2.3" fails to parse, giving
        // 0.
        var digits = new string(text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    // A percentage is scaled to a fraction; a plain fraction is kept as it is.
    static double Fraction(string text) => text.Contains('%') ? ParseNumber(text) / 100.0 : ParseNumber(text);

    static string[] Strings(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return v.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => Tidy(x.GetString() ?? ""))
                .Where(x => x.Length > 0)
                .ToArray();
    }

    /// <summary>
    /// Word boundaries keep "scrap" and "damnation" untouched; the fuck and bitch patterns take any
    /// suffix.
    /// </summary>
    static readonly Regex Swearing = new(@"\b(?:bull)?shit\b|\bfuck\w*|\bcrap\b|\bdamn\b|\bbitch\w*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Soften the odd word with a hard edge so nothing shouts from inside this app.
    static string Tidy(string line)
    {
        // Matches are lowercased before the switch, so "Crap" and "CRAP" both become "rubbish";
        // shit and bitch forms become "poor".
        return Swearing.Replace(line, m => m.Value.ToLowerInvariant() switch
        {
            "bullshit" => "nonsense",
            var w when w.StartsWith("fuck", StringComparison.Ordinal) => "mess",
            "crap" => "rubbish",
            "damn" => "very",
            _ => "poor",
        });
    }
}
